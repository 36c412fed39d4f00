/*
 * Builds everything one test needs and removes it on Dispose: a SQLite database in a new temporary
 * folder, filled from the schema, the Tidsbanken_Order script and the sample rows; a copy of the
 * server's sample data file; the server on a free loopback port; and the sample settings with
 * their URL pointed at that server. Sync serializes the current Settings into a new manager on
 * each call. The site is also the manager's store of last-change times, so runs within one test
 * build on each other, and it collects the manager's messages. Record reads the server's data file
 * back to check what was sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.Tidsbanken;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tidsbanken.Tests
{
    /// <summary>
    /// One ERP database made from the schema and the sample rows, the Tidsbanken stand-in on a free
    /// loopback port with its sample data, and the sample ConnectionInfo pointed at it.
    /// </summary>
    public sealed class TestSite : IDisposable, ISyncSettingProvider
    {
        /// <summary>
        /// Found by walking up from the test binary's folder to the one holding Tidsbanken.sln;
        /// every script and sample path is relative to it.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public const string ApiKey = "4f1c2a9e-5b7d-4e3a-9c21-7d8e6f0a1b2c";

        /// <summary>
        /// A new folder for each TestSite, so tests running side by side never share a database or
        /// a data file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tidsbanken-test-" + Guid.NewGuid().ToString("N"));
        private readonly TidsbankenServer.TidsbankenServer server;
        /// <summary>
        /// Held in memory only: each TestSite starts with no last change for any type.
        /// </summary>
        private readonly Dictionary<int, DateTime?> lastChanges = new Dictionary<int, DateTime?>();

        public TestSite()
        {
            // The sync host runs the plug-in in the culture of the ERP's Norwegian machines.
            CultureInfo.CurrentCulture = new CultureInfo("nb-NO");
            Directory.CreateDirectory(folder);
            string database = Path.Combine(folder, "uni.db");
            using (var db = new SqliteConnection("Data Source=" + database))
            {
                db.Open();
                SqliteCommand command = db.CreateCommand();
                // The three scripts run as one command in this order, schema first, so the later
                // ones find their tables.
                command.CommandText = string.Concat(new[] { "stubs/uni-schema.sql", "src/Fennotor.Sync.Tidsbanken/sql/Tidsbanken_Order.sql", "examples/SyncHost/sample-data.sql" }
                    .Select(file => File.ReadAllText(Path.Combine(Root, file))));
                command.ExecuteNonQuery();
            }
            DataFile = Path.Combine(folder, "tidsbanken.json");
            // A copy, because the server writes every change back to its data file.
            File.Copy(Path.Combine(Root, "stubs/TidsbankenServer/sample-data.json"), DataFile);
            // Port 0 lets the system pick a free port; the probe is stopped so the server can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ApiURL = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server adds the scheme and the trailing slash itself, so it gets only the
            // address and port.
            server = new TidsbankenServer.TidsbankenServer(ApiURL.Substring("http://".Length), DataFile);
            Connection = ConnectionHelper.CreateUniClientConnectionFromUS(new UniSession(database, 1));
            Settings = SerializeUtils.FromXmlString<TidsbankenSyncConnectionInfo>(File.ReadAllText(Path.Combine(Root, "examples/SyncHost/connectioninfo.xml")));
            Settings.ApiURL = ApiURL;
        }

        public string ApiURL { get; }
        public string DataFile { get; }
        public IUniClientConnection Connection { get; }
        public TidsbankenSyncConnectionInfo Settings { get; }
        public List<string> Messages { get; } = new List<string>();

        /// <summary>Runs the sync types as the sync host does, on one manager made from the stored ConnectionInfo; returns the last result.</summary>
        public SyncRegisterResult Sync(params int[] types)
        {
            // Serialized afresh on each call, so settings a test changed take effect; the manager
            // is new each time, but lastChanges on this site carries over.
            var manager = new TidsbankenSyncManager(this, Connection, SerializeUtils.ToXmlString(Settings));
            manager.Message += (sender, message) => Messages.Add(message);
            // Stays null when no type is given.
            SyncRegisterResult result = null;
            foreach (int type in types)
                result = manager.Sync(type);
            return result;
        }

        public DataTable Query(string sql, params object[] args)
        {
            return Connection.ExecuteDataTable(sql, args);
        }

        /// <summary>The record in the Tidsbanken stand-in's data file whose key fields hold the given values.</summary>
        public JToken Record(string table, params (string Key, object Value)[] keys)
        {
            // DateParseHandling.None keeps dates as the strings in the file; values are compared
            // as strings, so 1 also matches a stored "1", and SingleOrDefault throws if two
            // records match.
            var json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(DataFile), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return json[table].SingleOrDefault(r => keys.All(k => r[k.Key]?.ToString() == k.Value.ToString()));
        }

        public DateTime? GetLastChange(int type)
        {
            return lastChanges.TryGetValue(type, out DateTime? value) ? value : null;
        }

        public void SetLastChange(int type, DateTime? lastChange)
        {
            lastChanges[type] = lastChange;
        }

        public void Dispose()
        {
            server.Dispose();
            // Pooled SQLite connections keep the database file open; clearing them lets the folder
            // be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private static string FindRoot(string directory)
        {
            // TrimEnd drops a trailing separator, so GetDirectoryName gives the parent rather than
            // the same folder.
            return File.Exists(Path.Combine(directory, "Tidsbanken.sln")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/', '\\')));
        }
    }
}
