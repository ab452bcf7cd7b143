using System.IO;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class ConfigurationItemManager
    {
        // The properties of a project (tblProjectProperties of the system database)
        public enum Property
        {
            VerifyMailIntegrity = 1,        // "0": no mail integrity check for the project
            MailIntegrityBundleSize = 2     // mails read at a time by the mail integrity check
        }

        /// <summary>A manager of the properties of projects, which are reached through their own session</summary>
        public ConfigurationItemManager() { }

        /// <summary>The value of a property of the project; "" when it is not set</summary>
        public string GetPropertyValue(Property property, VNProject project)
        {
            return MqCenUtils.IfNull(project.Session.SystemDataStore.ExecuteScalar("SELECT [tValue] FROM [tblProjectProperties] WHERE [nProjectID] = " + project.ID + " AND [nPropertyID] = " + (int)property));
        }
    }
}

namespace MqCenX20
{
    public partial class CMqProject
    {
        private readonly VNProject _project;

        /// <summary>The folder of the project's data files: DataFiles/(project name) beside the project's database</summary>
        public string DataFilesLocation
        {
            get { return Path.Combine(_project.DataStore(VNDataStore.DataStoreType.cenDat).Server, "DataFiles", _project.Name); }
        }
    }
}
