// Stand-in for the maker's Fennotor.Sync library: the sync manager and handler base classes that the
// sync host drives. Only the members that the plug-in calls, plus Sync(type), the host's one call.
using System;
using System.Collections.Generic;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    public enum SyncHandlerStatus { none, Ok, Failed, Error }

    public interface ISyncSettingProvider
    {
        DateTime? GetLastChange(int type);
        void SetLastChange(int type, DateTime? lastChange);
    }

    public interface ISyncManager
    {
        IUniClientConnection Connection { get; }
        string ConnectionInfo { get; }
        MSLog MSLog { get; }
    }

    public interface ISyncHandler
    {
        int Type { get; }
        string Name { get; }
        string DisplayName { get; }
        event EventHandler<string> Message;
        event EventHandler<SyncProgressEventArgs> Progress;
        SyncRegisterResult Sync(SyncRegisterArgs args);
    }

    public interface IProjectSyncHandler : ISyncHandler { }
    public interface IEmployeeSyncHandler : ISyncHandler { }
    public interface IImportSyncHandler : ISyncHandler { }
    public interface ISetupSyncHandler : ISyncHandler { }

    public class SyncRegisterArgs
    {
        public DateTime? LastChange { get; set; }
    }

    public class SyncRecordResult
    {
        public object PK { get; set; }
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
    }

    public class SyncRegisterResult
    {
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public List<SyncRecordResult> RecordResults { get; set; }
        public DateTime? LastChange { get; set; }
    }

    public class SyncProgress
    {
        public SyncProgress(int step, int steps, int current, int total, string text)
        {
            Step = step; Steps = steps; Current = current; Total = total; Text = text;
        }

        public int Step { get; }
        public int Steps { get; }
        public int Current { get; }
        public int Total { get; }
        public string Text { get; }
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public SyncProgressEventArgs(SyncProgress progress) { Progress = progress; }
        public SyncProgress Progress { get; }
    }

    public class SyncHandlerTypeNotSupportedException : Exception { }

    public abstract class SyncHandler : ISyncHandler
    {
        protected SyncHandler(ISyncManager syncManager) { SyncManager = syncManager; }

        public ISyncManager SyncManager { get; }
        public abstract int Type { get; }
        public string Name { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }

        public event EventHandler<string> Message;
        public event EventHandler<SyncProgressEventArgs> Progress;

        public SyncRegisterResult Sync(SyncRegisterArgs args) { return DoSync(args); }

        protected abstract SyncRegisterResult DoSync(SyncRegisterArgs args);

        protected void OnMessage(string message) { Message?.Invoke(this, message); }

        protected void OnProgress(SyncProgressEventArgs e) { Progress?.Invoke(this, e); }
    }

    public abstract class SyncManager : ISyncManager
    {
        private readonly ISyncSettingProvider syncSettingProvider;

        protected SyncManager() { }

        protected SyncManager(ISyncSettingProvider syncSettingProvider, IUniClientConnection connection, string connectionInfo)
        {
            this.syncSettingProvider = syncSettingProvider;
            Connection = connection;
            ConnectionInfo = connectionInfo;
        }

        public IUniClientConnection Connection { get; protected set; }
        public string ConnectionInfo { get; protected set; }
        public MSLog MSLog { get; protected set; }

        /// <summary>What the handlers say with OnMessage and OnProgress, passed on to the host.</summary>
        public event EventHandler<string> Message;
        public event EventHandler<SyncProgressEventArgs> Progress;

        public abstract int[] GetSupportedSyncHandlerTypes();
        public abstract ISyncHandler GetSyncRegisterHandler(int type);

        protected virtual bool SyncStarting() { return true; }

        /// <summary>Runs one sync type: the handler gets the provider's LastChange and hands its own back.</summary>
        public SyncRegisterResult Sync(int type)
        {
            if (!SyncStarting())
                return null;
            ISyncHandler handler = GetSyncRegisterHandler(type);
            handler.Message += (sender, message) => Message?.Invoke(sender, message);
            handler.Progress += (sender, e) => Progress?.Invoke(sender, e);
            SyncRegisterResult result = handler.Sync(new SyncRegisterArgs { LastChange = syncSettingProvider.GetLastChange(type) });
            syncSettingProvider.SetLastChange(type, result.LastChange);
            return result;
        }
    }
}
