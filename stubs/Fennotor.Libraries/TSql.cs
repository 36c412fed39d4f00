// Part of the ERP database stand-in: turns the T-SQL forms that the project's given SQL uses into
// SQLite, and runs the hour import batch (declare, set, if ... begin ... end, exec of the ERP's import
// procedures, IF @@ERROR) statement by statement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Fennotor.Interop.UniV3.UserConnections
{
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Quoted = @"'(?:[^']|'')*'";

        private static readonly Regex Statement = new Regex(@"\G[\s;]*(?:" +
            @"(?<declare>declare\s+@(?<v>\w+)[^;]*)" +
            @"|(?<set>set\s+@(?<v>\w+)\s*=\s*(?<e>[^;\n]+))" +
            @"|(?<if>if\s*(?<c>\(select\b.*?\)\s*=\s*\d+)\s*begin\b(?<b>(?:" + Quoted + @"|(?!\bend\b)[^'])*)\bend\b)" +
            @"|(?<exec>exec\s+@(?<v>\w+)\s*=\s*spM_(?<t>\w+)_Update(?<a>(?:\s*,?\s*@\w+\s*=\s*(?:" + Quoted + @"|@\w+|[-\w.]+))*))" +
            @"|(?<error>if\s+@@error\s*=\s*0\b)" +
            @"|(?<sql>(?:" + Quoted + @"|[^;'])+))", Options);

        private static readonly Regex ExecArgument = new Regex(@"@(?<n>\w+)\s*=\s*(?<v>" + Quoted + @"|@\w+|[-\w.]+)", Options);

        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bset\s+dateformat\s+\w+\s*;?", "", Options);
            sql = Regex.Replace(sql, @"\b[cty]\.\.", "", Options);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", Options);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", Options);
            for (Match m = Regex.Match(sql, @"\bconvert\s*\(", Options); m.Success; m = Regex.Match(sql, @"\bconvert\s*\(", Options))
            {
                int end = ScopeEnd(sql, m.Index + m.Length);
                string[] parts = SplitArguments(sql.Substring(m.Index + m.Length, end - m.Index - m.Length));
                // Any convert style other than 104 drops both the target type and the style, so
                // the expression passes through unchanged. SQL Server would convert it to the
                // named type and format it by the style.
                string converted = parts[2].Trim() == "104" ? "strftime('%d.%m.%Y'," + parts[1] + ")" : "(" + parts[1] + ")";
                sql = sql.Substring(0, m.Index) + converted + sql.Substring(end + 1);
            }
            for (Match m = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", Options); m.Success; m = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s", Options))
            {
                sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length);
                int end = ScopeEnd(sql, m.Index + 7);
                sql = sql.Insert(end, " LIMIT " + m.Groups[1].Value + " ");
            }
            // UPDATE a SET a.c = b.c FROM a INNER JOIN b ON x WHERE y  ->  UPDATE a SET c = b.c FROM b WHERE (x) AND y
            return Regex.Replace(sql, @"^\s*UPDATE\s+(?<a>\w+)\s+SET\s+(?<set>.*?)\s+FROM\s+\k<a>\s+INNER\s+JOIN\s+(?<b>\w+)\s+ON\s+(?<on>.*?)\s+WHERE\s+(?<where>.*)$",
                m => "UPDATE " + m.Groups["a"].Value + " SET " + Regex.Replace(m.Groups["set"].Value, @"\b" + m.Groups["a"].Value + @"\.", "", Options) +
                     " FROM " + m.Groups["b"].Value + " WHERE (" + m.Groups["on"].Value + ") AND " + m.Groups["where"].Value, Options);
        }

        /// <summary>Runs a translated batch; run makes the command for one statement with the batch's variables bound.</summary>
        public static void RunBatch(string sql, string dateFormat, Dictionary<string, object> variables, Func<string, IDictionary<string, object>, SqliteCommand> run)
        {
            for (Match m = Statement.Match(sql); m.Success && m.Length > 0; m = Statement.Match(sql, m.Index + m.Length))
            {
                string name = m.Groups["v"].Value;
                if (m.Groups["declare"].Success)
                    variables[name] = null;
                else if (m.Groups["set"].Success)
                    variables[name] = run("SELECT " + m.Groups["e"].Value, variables).ExecuteScalar();
                else if (m.Groups["if"].Success)
                {
                    if ((long)run("SELECT " + m.Groups["c"].Value, variables).ExecuteScalar() == 1)
                        RunBatch(m.Groups["b"].Value, dateFormat, variables, run);
                }
                else if (m.Groups["exec"].Success)
                {
                    // The ERP's spM_<table>_Update procedures: insert a row into <table> from the named parameters, return its ID.
                    // Text for a date column is read in the batch's dateformat, as SQL Server converts it for the datetime parameter.
                    var values = ExecArgument.Matches(m.Groups["a"].Value).ToDictionary(a => a.Groups["n"].Value, a => Literal(a.Groups["v"].Value, variables));
                    foreach (string column in values.Keys.ToList())
                        if (values[column] is string text && Convert.ToString(run("SELECT type FROM pragma_table_info(@table) WHERE name = @column",
                                new Dictionary<string, object> { ["table"] = m.Groups["t"].Value, ["column"] = column }).ExecuteScalar()).Contains("date"))
                            values[column] = Date(text, dateFormat);
                    string insert = "INSERT INTO " + m.Groups["t"].Value + " (" + string.Join(", ", values.Keys) + ") VALUES (" +
                        string.Join(", ", values.Keys.Select(key => "@" + key)) + ") RETURNING rowid";
                    variables[name] = run(insert, values).ExecuteScalar();
                }
                else if (m.Groups["sql"].Success)
                    run(m.Groups["sql"].Value, variables).ExecuteNonQuery();
            }
        }

        public static object Value(object value)
        {
            return value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : value ?? DBNull.Value;
        }

        private static string Date(string text, string dateFormat)
        {
            Match d = Regex.Match(text, @"^(\d{1,2})[./-](\d{1,2})[./-](\d{4})(.*)$");
            if (d.Success)
            {
                bool monthFirst = dateFormat.Equals("mdy", StringComparison.OrdinalIgnoreCase);
                text = d.Groups[3].Value + "-" + d.Groups[monthFirst ? 1 : 2].Value + "-" + d.Groups[monthFirst ? 2 : 1].Value + d.Groups[4].Value;
            }
            return DateTime.Parse(text, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        private static object Literal(string text, IDictionary<string, object> variables)
        {
            if (text.StartsWith("'"))
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            if (text.StartsWith("@"))
                return variables[text.Substring(1)];
            return long.TryParse(text, out long number) ? number : text;
        }

        /// <summary>The index of the ')' or ';' that closes the scope that starts at from, or the end.</summary>
        private static int ScopeEnd(string sql, int from)
        {
            int depth = 0;
            for (int i = from; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    i = sql.IndexOf('\'', i + 1);
                else if (c == '(')
                    depth++;
                else if (c == ')' && depth-- == 0 || c == ';' && depth == 0)
                    return i;
            }
            return sql.Length;
        }

        private static string[] SplitArguments(string text)
        {
            var parts = new List<string>();
            for (int start = 0; start <= text.Length;)
            {
                int end = start;
                for (int depth = 0; end < text.Length && !(text[end] == ',' && depth == 0); end++)
                {
                    if (text[end] == '(') depth++;
                    if (text[end] == ')') depth--;
                    if (text[end] == '\'') end = text.IndexOf('\'', end + 1);
                }
                parts.Add(text.Substring(start, end - start));
                start = end + 1;
            }
            return parts.ToArray();
        }
    }
}
