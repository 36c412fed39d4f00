// Stand-in for Tidsbanken, the time-registration web service: the calls that RestServiceClient makes,
// on an HttpListener bound to a loopback address, with its data in one JSON file (read at start,
// written after each change). Usage: TidsbankenServer ADDRESS:PORT DATAFILE
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TidsbankenServer
{
    /// <summary>
    /// Answers requests one at a time on a background thread until the listener is closed, holding
    /// a lock on the data while each is handled. Konto paths check a user and password, taken from
    /// a form body starting with "=" on Post and from the query "passord" on Get, and Get returns
    /// that user's API key. Every other path needs a query "key" equal to some account's ApiKey, or
    /// gets 401. GETs read one employee or the hours matching a $filter of "field eq value" terms
    /// joined by "and". POSTs save one record found by its key fields: 404 when the path only
    /// updates and nothing is found, 409 when it only creates and one is, 400 for an unparsable
    /// body.
    /// </summary>
    public class TidsbankenServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;
        private readonly JObject data;

        public TidsbankenServer(string address, string dataFile)
        {
            this.dataFile = dataFile;
            data = JObject.Parse(File.ReadAllText(dataFile));
            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new TidsbankenServer(args[0], args[1]))
            {
                Console.WriteLine("Tidsbanken stand-in on http://" + args[0] + " with " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e) when (e is HttpListenerException || e is IOException)
                {
                    // The client went away before the answer was written.
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            int status;
            JToken reply;
            try
            {
                lock (data)
                    status = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.QueryString, body, out reply);
            }
            catch (JsonReaderException)
            {
                (status, reply) = (400, null);
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
            context.Response.StatusCode = status;
            if (reply != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private int Handle(string method, string path, NameValueCollection query, string body, out JToken reply)
        {
            reply = null;
            Match account = Regex.Match(path, "/Konto/(Post|Get)/([^/]+)$");
            if (account.Success)
            {
                JToken user = Table("Kontoer").FirstOrDefault(a => (string)a["Bruker"] == Uri.UnescapeDataString(account.Groups[2].Value));
                string password = account.Groups[1].Value == "Post" && body.StartsWith("=") ? WebUtility.UrlDecode(body.Substring(1)) : query["passord"];
                if (user == null || (string)user["Passord"] != password)
                    return 401;
                reply = account.Groups[1].Value == "Get" ? user["ApiKey"] : null;
                return 200;
            }
            if (!Table("Kontoer").Any(a => (string)a["ApiKey"] == query["key"]))
                return 401;

            Match employee = Regex.Match(path, "/Ansatte/Hent/([^/]+)$");
            if (method == "GET" && employee.Success)
            {
                reply = Find("Ansatte", new JObject { ["Ansattnummer"] = employee.Groups[1].Value }, "Ansattnummer");
                return reply == null ? 404 : 200;
            }
            if (method == "GET" && path.EndsWith("/Eksporter/Finn"))
            {
                var conditions = Regex.Split(query["$filter"] ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Select(c => Regex.Match(c.Trim(), @"^(\w+)\s+eq\s+('?)(.*)\2$")).ToList();
                if (conditions.Any(c => !c.Success))
                    return 400;
                reply = new JArray(Table("Timeregistreringer").Where(hour => conditions.All(c =>
                    string.Equals(hour[c.Groups[1].Value]?.ToString(), c.Groups[3].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase))));
                return 200;
            }
            if (method != "POST")
                return 404;

            // Each call saves a record of one table, found by its key fields: create, update, or either.
            string table;
            string[] keys;
            bool create = true, update = true;
            if (path.EndsWith("/Ansatte/Lagre") || path.EndsWith("/Ansatte/Oppdater"))
            {
                (table, keys) = ("Ansatte", new[] { "Ansattnummer" });
                create = path.EndsWith("/Lagre");
                update = !create;
            }
            else if (path.EndsWith("/Prosjekter/LagreEllerOppdater"))
                (table, keys) = ("Prosjekter", new[] { "OppgaveNr" });
            else if (path.EndsWith("/Prosjektlinjer/LagreEllerOppdaterFennotor"))
                (table, keys) = ("Prosjektlinjer", new[] { "OppgaveNr", "AvsnittsNr" });
            else if (path.EndsWith("/Eksporter/LagreEllerOppdater"))
            {
                (table, keys) = ("Timeregistreringer", new[] { "id" });
                create = false;
            }
            else
                return 404;

            JObject posted = JObject.Parse(body);
            JObject found = Find(table, posted, keys);
            if (found == null && !create)
                return 404;
            if (found != null && !update)
                return 409;
            if (found == null)
                Table(table).Add(posted);
            else
            {
                foreach (string key in keys)
                    posted.Remove(key);
                found.Merge(posted);
            }
            File.WriteAllText(dataFile, data.ToString());
            reply = found ?? posted;
            return 200;
        }

        private JArray Table(string name)
        {
            return (JArray)(data[name] ?? (data[name] = new JArray()));
        }

        /// <summary>The record of the table whose key fields hold the values that record has.</summary>
        private JObject Find(string table, JObject record, params string[] keys)
        {
            return Table(table).OfType<JObject>().FirstOrDefault(r => keys.All(key => r[key]?.ToString() == record[key]?.ToString()));
        }
    }
}
