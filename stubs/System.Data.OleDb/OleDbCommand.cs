// Stand-in for System.Data.OleDb's OLE DB provider over SQL Server (Mono: "OleDb is not implemented"),
// executing on SQLite through Mono.Data.Sqlite. T-SQL is translated with small regexes, string literals masked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Runs each command on SQLite instead of through an OLE DB provider, rewriting a few T-SQL
    /// forms with regular expressions; any other T-SQL reaches SQLite unchanged and may be rejected
    /// there.
    /// </summary>
    public class OleDbCommand
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private const string Name = @"(\[(?:[^\]]|\]\])+\]|\w+)";
        private const string Literal = "\u0001(\\d+)\u0001";
        private const string SqlTypes = "int|bigint|smallint|tinyint|bit|n?varchar|n?char|n?text|datetime2?|smalldatetime|date|time|money|smallmoney|decimal|numeric|float|real|uniqueidentifier|varbinary|binary|image";

        private readonly string _commandText;
        private readonly OleDbConnection _connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                return command == null ? -1 : command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                object value = command == null ? null : command.ExecuteScalar();
                if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                {
                    // Any whole-number result that fits in Int32 comes back as int, so a BIGINT
                    // value such as COUNT_BIG gives int here, where the real provider keeps the
                    // column's own type.
                    return (int)(long)value;
                }
                return value;
            }
        }

        /// <summary>The translated command, or null when the statement was fully handled here (CREATE/ALTER DATABASE).</summary>
        internal SqliteCommand CreateSqliteCommand()
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("The command has no connection.");
            }
            string sql = Translate(_commandText ?? "");
            return sql == null ? null : new SqliteCommand(sql, _connection.Sqlite);
        }

        private string Translate(string sql)
        {
            // Mask string literals so the rules only see SQL text; literals come back at the end.
            var literals = new List<string>();
            string text = Regex.Replace(sql, @"\[(?:[^\]]|\]\])*\]|'(?:[^']|'')*'", m => m.Value[0] == '[' ? m.Value : Mask(literals, m.Value));
            text = Regex.Replace(text, @"(?<!\w)N(?=" + Literal + ")", "", Options);

            // Server-level statements: a server is a folder of <database>.db files.
            Match match = Regex.Match(text, @"^\s*CREATE\s+DATABASE\s+" + Name + @"\s*;?\s*$", Options);
            if (match.Success)
            {
                string file = _connection.FindDatabaseFile(Unbracket(match.Groups[1].Value));
                if (File.Exists(file))
                {
                    throw new InvalidOperationException("Database file " + file + " already exists.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                File.WriteAllBytes(file, new byte[0]);
                return null;
            }
            // ALTER DATABASE is accepted and ignored: no option it names takes effect.
            if (Regex.IsMatch(text, @"^\s*ALTER\s+DATABASE\s", Options))
            {
                return null;
            }
            text = Regex.Replace(text, @"\bsys\.databases\s+WHERE\s+name\s*=\s*" + Literal, m =>
                "(SELECT 1) WHERE " + (File.Exists(_connection.FindDatabaseFile(Unmask(literals, m.Groups[1].Value))) ? "1" : "0"), Options);
            text = Regex.Replace(text, @"\bsys\.views\s+WHERE\s+object_id\s*=\s*OBJECT_ID\s*\(\s*" + Literal + @"\s*\)", m =>
                "sqlite_master WHERE type = 'view' AND name = " + Mask(literals, "'" + ViewName(Unmask(literals, m.Groups[1].Value)).Replace("'", "''") + "'") + " COLLATE NOCASE", Options);
            text = Regex.Replace(text, @"\binformation_schema\.tables\b", "(SELECT name COLLATE NOCASE AS table_name FROM sqlite_master WHERE type IN ('table', 'view'))", Options);
            text = RemoveDoubleParentheses(text);

            // ODBC escapes, N'..' prefixes, INSERT without INTO.
            text = Regex.Replace(text, @"\{\s*(?:ts|d|t)\s*(" + Literal + @")\s*\}", "$1", Options);
            text = Regex.Replace(text, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", Options);

            // DDL: bracketed type names, (MAX) lengths, CLUSTERED, index options, filegroups.
            text = Regex.Replace(text, @"(?<=\]\s*)\[(" + SqlTypes + @")\]", "$1", Options);
            text = Regex.Replace(text, @"\b(N?VARCHAR|VARBINARY)\s*\(\s*MAX\s*\)", "$1", Options);
            text = Regex.Replace(text, @"\b(PRIMARY\s+KEY|UNIQUE)\s+(?:NON)?CLUSTERED\b", "$1", Options);
            text = Regex.Replace(text, @"\bWITH\s*\(\s*(?:PAD_INDEX|STATISTICS_NORECOMPUTE|IGNORE_DUP_KEY|ALLOW_ROW_LOCKS|ALLOW_PAGE_LOCKS|FILLFACTOR|OPTIMIZE_FOR_SEQUENTIAL_KEY|DATA_COMPRESSION)\b[^)]*\)", "", Options);
            text = Regex.Replace(text, @"\b(?:TEXTIMAGE_)?ON\s+\[PRIMARY\]", "", Options);

            // Schema prefixes: [db].[dbo].[t] -> [t] (own database) or attached [db].[t]; [dbo].[t] -> [t].
            text = Regex.Replace(text, Name + @"\s*\.\s*(?:(?:\[dbo\]|dbo)\s*)?\.\s*", m =>
            {
                string database = Unbracket(m.Groups[1].Value);
                if (_connection.IsOwnDatabase(database))
                {
                    return "";
                }
                _connection.EnsureAttached(database);
                return "[" + database.Replace("]", "]]") + "].";
            }, Options);
            text = Regex.Replace(text, @"(?<![\w\].])(?:\[dbo\]|dbo)\s*\.\s*", "", Options);

            // Paging: OFFSET/FETCH and TOP n become LIMIT.
            text = Regex.Replace(text, @"\bOFFSET\s+(\d+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\d+)\s+ROWS?\s+ONLY\b", "LIMIT $2 OFFSET $1", Options);
            text = TopToLimit(text);

            return Regex.Replace(text, Literal, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string Mask(List<string> literals, string literal)
        {
            literals.Add(literal);
            return "\u0001" + (literals.Count - 1) + "\u0001";
        }

        private static string Unmask(List<string> literals, string index)
        {
            string literal = literals[int.Parse(index)];
            return literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }

        private static string Unbracket(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        /// <summary>'[dbo].[v]' (the OBJECT_ID argument) -> 'v'.</summary>
        private static string ViewName(string objectName)
        {
            MatchCollection parts = Regex.Matches(objectName, Name);
            return parts.Count == 0 ? objectName : Unbracket(parts[parts.Count - 1].Value);
        }

        /// <summary>exists((select ...)) -> exists(select ...): SQLite wants the subquery directly.</summary>
        private static string RemoveDoubleParentheses(string text)
        {
            var exists = new Regex(@"\bexists\s*\(\s*(\()", Options);
            for (Match match = exists.Match(text); match.Success; match = exists.Match(text, match.Index + 1))
            {
                int open = match.Groups[1].Index;
                int close = MatchingParenthesis(text, open);
                if (close > 0 && Regex.IsMatch(text.Substring(close + 1), @"^\s*\)"))
                {
                    text = text.Remove(close, 1).Remove(open, 1);
                }
            }
            return text;
        }

        /// <summary>SELECT [DISTINCT] TOP n / TOP (n) ... -> SELECT [DISTINCT] ... LIMIT n, at the end of the enclosing (sub)query.</summary>
        private static string TopToLimit(string text)
        {
            var top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s*", Options);
            for (Match match = top.Match(text); match.Success; match = top.Match(text))
            {
                int open = match.Index - 1;
                for (int depth = 0; open >= 0; open--)
                {
                    depth += text[open] == ')' ? 1 : text[open] == '(' ? -1 : 0;
                    if (depth < 0)
                    {
                        break;
                    }
                }
                int end = open < 0 ? Regex.Match(text, @"\s*;?\s*$").Index : MatchingParenthesis(text, open);
                text = text.Insert(end < 0 ? text.Length : end, " LIMIT " + match.Groups[2].Value);
                text = text.Remove(match.Index, match.Length).Insert(match.Index, "SELECT " + match.Groups[1].Value);
            }
            return text;
        }

        private static int MatchingParenthesis(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
                if (depth == 0)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
