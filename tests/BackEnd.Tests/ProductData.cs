using System;
using System.IO;
using System.Text;
using CyneZo;
using MqCenCore;
using Xunit;

// The tests change the working folder, where the services find their logon file (PelsaVik\Service)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// Builds a product installation for a test in a new working folder: the service logon file
    /// PelsaVik\Service/CenService.xml, the system database System.db beside it, and the databases of the
    /// Settings, data import settings and Inventory projects, each built from the shipped schema.
    /// </summary>
    internal class ProductData
    {
        /// <summary>
        /// Each instance gets a new folder, and the constructor makes it the process's working
        /// folder. That is why test parallelization is disabled for the assembly.
        /// </summary>
        public readonly string Root = TestData.NewFolder();
        public readonly string ServiceFolder;
        public readonly VNDataStore System;

        public ProductData()
        {
            Directory.SetCurrentDirectory(Root);
            // The services name the folder PelsaVik\Service: on Linux a link to PelsaVik/Service
            ServiceFolder = Path.Combine(Root, "PelsaVik", "Service");
            Directory.CreateDirectory(ServiceFolder);
            // A backslash is an ordinary file-name character on Linux, so this link lets the
            // backslash path reach the same folder. The link must exist before the logon file is
            // written next, hence WaitForExit.
            global::System.Diagnostics.Process.Start("ln", "-s PelsaVik/Service \"PelsaVik\\Service\"").WaitForExit();
            // The user and the session file are stored as uppercase hex of their UTF-8 bytes, e.g.
            // "service" becomes "73657276696365". The password is empty.
            File.WriteAllText(VNLogonInfoFile.GetServiceLogonInfoFile(), "<xml xmlns:z='#RowsetSchema'><z:row tUser='" + Hex("service")
                + "' tPsw='' tSessionInfo='" + Hex(Path.Combine(ServiceFolder, "System.db")) + "'/></xml>");
            // The system database must exist before AddProject, which registers each project in
            // its tables.
            System = TestData.NewStore(ServiceFolder, "System", VNDataStore.DataStoreType.cenSystemDB, Schema("MqCenCore", "System.sql"));
            AddProject(3, "Settings", VNProject.ProjTemplate.Settings, Schema("MqCenCore", "Settings.sql"));
            AddProject(4, "ImportSettings", VNProject.ProjTemplate.vnrpATADataImportSettings2, Schema("MqCenCore", "ImportSettings.sql"));
            AddProject(1, "Inventory", VNProject.ProjTemplate.ptInventory, Schema("MqCenCore", "Inventory.sql"));
        }

        /// <summary>The trusted session that the services open with the installation's logon file</summary>
        public static MqCensusSessionCore OpenSession()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            return session;
        }

        public static string Schema(string part, string file)
        {
            return TestData.RepoFile(part, "Schema", file);
        }

        private static string Hex(string text)
        {
            // BitConverter gives "41-42" for "AB", and removing the dashes leaves "4142".
            return BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");
        }

        /// <summary>A project whose definitions and records are in its own database, built from the schema scripts</summary>
        public VNDataStore AddProject(int id, string name, VNProject.ProjTemplate template, params string[] scripts)
        {
            // The shared CyneZo schema always runs first, then the project's own scripts in the
            // order given.
            string[] all = new string[scripts.Length + 1];
            all[0] = Schema("006_CyneZo", "CyneZo.sql");
            scripts.CopyTo(all, 1);
            VNDataStore ds = TestData.NewStore(ServiceFolder, name, VNDataStore.DataStoreType.cenDat, all);
            System.ExecuteNonQuery("INSERT INTO [tblProjects] VALUES (" + id + ", '" + name + "', " + (int)template + ")");
            // Each project is registered twice, as cenDat and as cenDef, both under its own name.
            foreach (VNDataStore.DataStoreType type in new[] { VNDataStore.DataStoreType.cenDat, VNDataStore.DataStoreType.cenDef })
                System.ExecuteNonQuery("INSERT INTO [tblDataStores] VALUES (" + id + ", " + (int)type + ", '" + name + "', '.', 0, '', '', 0)");
            return ds;
        }

        public VNDataStore Store(string name)
        {
            return new VNDataStore(TestData.DataStoreRow(ServiceFolder, name, VNDataStore.DataStoreType.cenDat));
        }

        /// <summary>Adds a configuration item of the Settings project</summary>
        public void ConfigurationItem(ConfigurationItemManager.ConfigurationItemType type, int itemID, string value, int interval = 0, string lastRun = null, int useLocalConnector = 0)
        {
            VNDataStore settings = Store("Settings");
            // The next nID is the row count plus one, which stays unique only while rows are
            // numbered 1..n with none deleted.
            int id = (int)settings.ExecuteScalar("SELECT COUNT(*) FROM [ConfigurationItems]") + 1;
            settings.ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [ItemValue], [Interval], [LastRun], [UseLocalConnector]) VALUES ("
                + id + ", " + (int)type + ", " + itemID + ", '" + value + "', " + interval + ", " + (lastRun == null ? "NULL" : "'" + lastRun + "'") + ", " + useLocalConnector + ")");
        }
    }
}
