// Stand-in for the maker's Fennotor.Interop.UniV3.UserConnections library: the connection to the ERP's
// SQL Server databases c, t and y, here one SQLite file that takes the project's T-SQL (see TSql.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public interface IUniClientConnection
    {
        object US { get; }
        int UniUserID { get; }
        IList<T> GetList<T>(string sql, params object[] args);
        IDictionary<string, object> GetDict(string sql, params object[] args);
        T GetSQL<T>(string sql, params object[] args);
        T GetSQLDefault<T>(string sql, T defaultValue, params object[] args);
        /// <summary>Rows affected by the whole batch, or -1 when it failed.</summary>
        int Execute(string sql, params object[] args);
        /// <summary>As Execute, but a failure throws.</summary>
        int ExecuteEx(string sql, params object[] args);
        DataTable ExecuteDataTable(string sql, params object[] args);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    /// <summary>The ERP's session object (us), which it hands its tabs and the sync host.</summary>
    public class UniSession
    {
        public UniSession(string databaseFile, int uniUserID)
        {
            DatabaseFile = databaseFile;
            UniUserID = uniUserID;
        }

        public string DatabaseFile { get; }
        public int UniUserID { get; }
    }

    public static class ConnectionHelper
    {
        public static IUniClientConnection CreateUniClientConnectionFromUS(object us)
        {
            return new SqliteUniClientConnection((UniSession)us);
        }

        /// <summary>
        /// The ERP's sign-in is not rebuilt: this opens the client's database file, CLIENT.db, in the
        /// folder that the environment variable UNI_CLIENT_FOLDER names, and throws when there is none.
        /// </summary>
        public static IUniClientConnection CreateUniClientConnectionFromUniLogin(int clientNo, int year, int product, int userId, string userName, string password, object owner)
        {
            string folder = Environment.GetEnvironmentVariable("UNI_CLIENT_FOLDER");
            string file = Path.Combine(folder ?? throw new InvalidOperationException("UNI_CLIENT_FOLDER is not set"), clientNo + ".db");
            if (!File.Exists(file))
                throw new FileNotFoundException("No database for client " + clientNo, file);
            return CreateUniClientConnectionFromUS(new UniSession(file, userId));
        }
    }

    internal class SqliteUniClientConnection : IUniClientConnection
    {
        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;

        public SqliteUniClientConnection(UniSession session)
        {
            US = session;
            UniUserID = session.UniUserID;
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = session.DatabaseFile, Mode = SqliteOpenMode.ReadWrite }.ToString());
            connection.Open();
        }

        public object US { get; }
        public int UniUserID { get; }

        public IList<T> GetList<T>(string sql, params object[] args)
        {
            return ExecuteDataTable(sql, args).Rows.Cast<DataRow>().Select(row => To<T>(row[0])).ToList();
        }

        public IDictionary<string, object> GetDict(string sql, params object[] args)
        {
            DataTable table = ExecuteDataTable(sql, args);
            if (table.Rows.Count == 0)
                return null;
            return table.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => table.Rows[0][column]);
        }

        public T GetSQL<T>(string sql, params object[] args)
        {
            return GetSQLDefault(sql, default(T), args);
        }

        public T GetSQLDefault<T>(string sql, T defaultValue, params object[] args)
        {
            DataTable table = ExecuteDataTable(sql, args);
            return table.Rows.Count == 0 || table.Rows[0][0] == DBNull.Value ? defaultValue : To<T>(table.Rows[0][0]);
        }

        public int Execute(string sql, params object[] args)
        {
            try
            {
                return ExecuteEx(sql, args);
            }
            catch (SqliteException)
            {
                return -1;
            }
        }

        public int ExecuteEx(string sql, params object[] args)
        {
            long Changes() => (long)Command("SELECT total_changes()", new object[0], null).ExecuteScalar();
            long before = Changes();
            string dateFormat = Regex.Match(sql, @"\bset\s+dateformat\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            TSql.RunBatch(TSql.Translate(sql), dateFormat, new Dictionary<string, object>(), (statement, variables) => Command(statement, args, variables));
            return (int)(Changes() - before);
        }

        public DataTable ExecuteDataTable(string sql, params object[] args)
        {
            var table = new DataTable();
            using (SqliteDataReader reader = Command(TSql.Translate(sql), args, null).ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                    {
                        object value = reader.GetValue(i);
                        // SQLite keeps every integer as 64 bits, so a value in int range comes
                        // back as int here. SQL Server would return a bigint column as long
                        // whatever its value.
                        values[i] = value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
                    }
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            transaction = null;
        }

        public void RollbackTransaction()
        {
            transaction.Rollback();
            transaction = null;
        }

        private SqliteCommand Command(string sql, object[] args, IDictionary<string, object> variables)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@" + (i + 1), TSql.Value(args[i]));
            foreach (KeyValuePair<string, object> variable in variables ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue("@" + variable.Key, TSql.Value(variable.Value));
            return command;
        }

        private static T To<T>(object value)
        {
            if (value == DBNull.Value)
                return default(T);
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions
{
    public static class UniClientConnectionExtensions
    {
        /// <summary>Updates the row whose key column holds key, else inserts it; returns its rowid, -1 when nothing was written.</summary>
        public static int UpdateOrInsert(this IUniClientConnection connection, string table, string keyColumn, object key, IDictionary<string, object> values)
        {
            List<string> columns = values.Keys.ToList();
            object[] args = values.Values.Append(key).ToArray();
            string set = string.Join(", ", columns.Select((column, i) => column + " = @" + (i + 1)));
            int id = connection.GetSQLDefault("UPDATE " + table + " SET " + set + " WHERE " + keyColumn + " = @" + args.Length + " RETURNING rowid", -1, args);
            if (id != -1)
                return id;
            columns.Add(keyColumn);
            return connection.GetSQLDefault("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select((column, i) => "@" + (i + 1))) + ") RETURNING rowid", -1, args);
        }
    }
}
