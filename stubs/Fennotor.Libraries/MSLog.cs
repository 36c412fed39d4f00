// Stand-in for the maker's Fennotor.Common.Utils.MSLog library: the system log that every sync agent
// writes to the table t..MSLog.
using System;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Common.Utils.MSLog
{
    public enum MSLogType { Info, Informational, Activity, Detailed, Failure, Error }

    public enum LogActivityId { Unknown }

    public enum LogCategory { Communication }

    public class MSLogEntry
    {
        public string Description { get; set; }
    }

    public class MSLog
    {
        private readonly IUniClientConnection connection;
        private readonly int agentId;
        private readonly string version;

        public MSLog(IUniClientConnection connection, int agentId, string version)
        {
            this.connection = connection;
            this.agentId = agentId;
            this.version = version;
        }

        /// <summary>Adds one row to t..MSLog; a failed write throws only when throwOnError is set.</summary>
        public void Write(MSLogType type, int activityId, int category, string message, MSLogEntry entry = null, bool throwOnError = true)
        {
            try
            {
                connection.Execute("INSERT INTO t..MSLog (AgentID, Version, Workstation, Type, ActivityID, Category, Message, Description, Time) VALUES (@1, @2, @3, @4, @5, @6, @7, @8, @9)",
                    agentId, version, Environment.MachineName, type.ToString(), activityId, category, message, entry?.Description, DateTime.Now);
            }
            catch (Exception) when (!throwOnError)
            {
            }
        }
    }
}
