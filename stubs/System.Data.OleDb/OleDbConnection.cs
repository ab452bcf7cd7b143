// Stand-in for System.Data.OleDb's OLE DB provider over SQL Server (Mono: "OleDb is not implemented"),
// executing on SQLite through Mono.Data.Sqlite. A "server" is a folder holding one SQLite file per database.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Opens SQLite instead of an OLE DB provider. The Provider keyword is ignored, and Data Source
    /// names either a folder of database files or one .db, .sqlite or .sqlite3 file. With no
    /// catalog, the connection is an empty in-memory database.
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        private readonly string _folder;
        private readonly string _catalog;
        private readonly string _databaseFile;
        private readonly HashSet<string> _attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private SqliteConnection _sqlite;

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            string source = Value(builder, "Data Source", "Server", "Address", "Addr");
            _catalog = Value(builder, "Initial Catalog", "Database");
            string extension = Path.GetExtension(source).ToLowerInvariant();
            if (extension == ".db" || extension == ".sqlite" || extension == ".sqlite3")
            {
                _databaseFile = Path.GetFullPath(source);
                _folder = Path.GetDirectoryName(_databaseFile);
                if (_catalog == "")
                {
                    _catalog = Path.GetFileNameWithoutExtension(_databaseFile);
                }
            }
            else
            {
                _folder = source == "" ? "." : source;
                _databaseFile = _catalog == "" ? null : FindDatabaseFile(_catalog);
            }
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                if (_sqlite == null)
                {
                    throw new InvalidOperationException("The connection is not open.");
                }
                return _sqlite;
            }
        }

        public void Open()
        {
            if (_sqlite != null)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            // A missing database file throws InvalidOperationException here, where the real
            // provider raises OleDbException on a database it cannot open.
            if (_databaseFile != null && !File.Exists(_databaseFile))
            {
                throw new InvalidOperationException("Cannot open database \"" + _catalog + "\": file " + _databaseFile + " does not exist.");
            }
            var builder = new SqliteConnectionStringBuilder();
            builder.DataSource = _databaseFile ?? ":memory:";
            builder.Enlist = false;     // the product uses no System.Transactions: an ambient one of the host (xsp4) must not roll writes back
            var sqlite = new SqliteConnection(builder.ConnectionString);
            sqlite.Open();
            _sqlite = sqlite;
        }

        public void Close()
        {
            if (_sqlite != null)
            {
                _sqlite.Dispose();
                _sqlite = null;
            }
            _attached.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>The SQLite file of database <paramref name="name"/> in the server folder (matched case-insensitively).</summary>
        internal string FindDatabaseFile(string name)
        {
            string path = Path.Combine(_folder, name + ".db");
            if (!File.Exists(path) && Directory.Exists(_folder))
            {
                foreach (string file in Directory.GetFiles(_folder, "*.db"))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return file;
                    }
                }
            }
            return path;
        }

        internal bool IsOwnDatabase(string name)
        {
            return string.Equals(name, _catalog, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Attaches database <paramref name="name"/> of the same server under its own name, once per connection.</summary>
        internal void EnsureAttached(string name)
        {
            if (_attached.Contains(name))
            {
                return;
            }
            string file = FindDatabaseFile(name);
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("Database \"" + name + "\" does not exist (no file " + file + ").");
            }
            using (var command = new SqliteCommand("ATTACH DATABASE @file AS [" + name.Replace("]", "]]") + "]", Sqlite))
            {
                command.Parameters.AddWithValue("@file", file);
                command.ExecuteNonQuery();
            }
            _attached.Add(name);
        }

        private static string Value(DbConnectionStringBuilder builder, params string[] keys)
        {
            object value;
            foreach (string key in keys)
            {
                if (builder.TryGetValue(key, out value) && value != null)
                {
                    return value.ToString().Trim();
                }
            }
            return "";
        }
    }
}
