using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyneZo;
using MqDBTools404;

namespace BackEnd.Tests
{
    /// <summary>
    /// Builds the tests' input: a folder standing for a database server, whose SQLite files are its databases.
    /// </summary>
    internal static class TestData
    {
        public static string NewFolder()
        {
            // Each call gets a fresh folder ("N" gives 32 hex digits with no hyphens), so tests
            // never share databases.
            string folder = Path.Combine(Path.GetTempPath(), "BackEndTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The log's text, read as a log viewer does, without keeping the running threads from writing to it</summary>
        public static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets the open succeed while the engine still holds the log open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public static string RepoFile(params string[] parts)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding BackEnd.slnx. With none above,
            // it reaches the root, where GetDirectoryName gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "BackEnd.slnx")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, Path.Combine(parts));
        }

        /// <summary>The address of a port of this machine that no one listens on: http://127.0.0.1:PORT/</summary>
        public static string FreeUrl()
        {
            // Port 0 has the system choose an unused port. The listener is stopped at once, so
            // nothing answers there.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            return url;
        }

        /// <summary>A row of a data-store list (MqExportDS.xml, the system database's data stores)</summary>
        public static DataRow DataStoreRow(string server, string database, VNDataStore.DataStoreType type)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "tName", "tLocation", "nDSType", "nProviderType", "tSecurityAccess", "tAltConnString", "nAltConnStringOperation" })
                table.Columns.Add(column);
            // Values follow the column order above; the security access is "sa:" followed by the
            // Base64 of the UTF-8 password.
            return table.Rows.Add(database, server, (int)type, 0, "sa:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")), "", 0);
        }

        /// <summary>A new empty database in the server folder, with the given SQL scripts run on it</summary>
        public static VNDataStore NewStore(string server, string database, VNDataStore.DataStoreType type, params string[] scripts)
        {
            // A zero-byte file is an empty SQLite database, so the store opens an existing file.
            File.WriteAllBytes(Path.Combine(server, database + ".db"), new byte[0]);
            VNDataStore ds = new VNDataStore(DataStoreRow(server, database, type));
            foreach (string script in scripts)
                foreach (string statement in File.ReadAllText(script).Split(';'))
                    if (statement.Trim().Length > 0)
                        ds.ExecuteNonQuery(statement);
            return ds;
        }

        public static VNDataStoreCollection Collection(params VNDataStore[] stores)
        {
            CMqDataStoreCollection coll = new CMqDataStoreCollection();
            foreach (VNDataStore ds in stores)
                coll.Add(ds.ID, ds.MQDataStore);
            return new VNDataStoreCollection(coll);
        }
    }
}
