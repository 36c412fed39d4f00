// The shortest program that does the maker's sync host's part for the Tidsbanken plug-in: it opens the
// ERP database, reads the stored ConnectionInfo XML and runs the sync types, keeping each type's
// LastChange between runs. Usage: SyncHost DATABASE CONNECTIONINFO.xml [TYPE ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.Tidsbanken;

namespace SyncHost
{
    /// <summary>Each sync type's LastChange, kept in a file as lines TYPE=yyyy-MM-dd HH:mm:ss.fff.</summary>
    public class FileSyncSettingProvider : ISyncSettingProvider
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss.fff";
        private readonly string file;

        public FileSyncSettingProvider(string file) { this.file = file; }

        public DateTime? GetLastChange(int type)
        {
            return Read().TryGetValue(type, out string value) ? DateTime.ParseExact(value, Format, CultureInfo.InvariantCulture) : (DateTime?)null;
        }

        public void SetLastChange(int type, DateTime? lastChange)
        {
            Dictionary<int, string> all = Read();
            all.Remove(type);
            if (lastChange.HasValue)
                all[type] = lastChange.Value.ToString(Format, CultureInfo.InvariantCulture);
            File.WriteAllLines(file, all.Select(pair => pair.Key + "=" + pair.Value));
        }

        private Dictionary<int, string> Read()
        {
            return !File.Exists(file) ? new Dictionary<int, string>()
                : File.ReadAllLines(file).Select(line => line.Split('=')).ToDictionary(pair => int.Parse(pair[0]), pair => pair[1]);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The plug-in writes the hours' dates in the culture of the ERP's Norwegian machines, which its 'set dateformat dmy' reads.
            CultureInfo.CurrentCulture = new CultureInfo("nb-NO");
            // The host signs in to the ERP as user 1.
            IUniClientConnection connection = ConnectionHelper.CreateUniClientConnectionFromUS(new UniSession(args[0], 1));
            var manager = new TidsbankenSyncManager(new FileSyncSettingProvider(args[0] + ".lastchange"), connection, File.ReadAllText(args[1]));
            manager.Message += (sender, message) => Console.WriteLine("  " + message);
            foreach (int type in args.Length > 2 ? args.Skip(2).Select(int.Parse) : manager.GetSupportedSyncHandlerTypes())
            {
                Console.WriteLine("Sync type " + type + ":");
                SyncRegisterResult result = manager.Sync(type);
                Console.WriteLine("  => " + result.Status + " " + result.StatusDescription + ", last change " + result.LastChange?.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                foreach (SyncRecordResult record in result.RecordResults ?? new List<SyncRecordResult>())
                    Console.WriteLine("     " + record.PK + ": " + record.Status + " " + record.StatusDescription);
            }
        }
    }
}
