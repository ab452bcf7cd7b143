using System;
using System.IO;
using System.Net;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// VIZORInstallation: the folders of the product's installation, under PelsaVik in the common program files
    /// (on Mono, where that folder is empty, PelsaVik in the working folder, as a full path: Mono starts no program whose
    /// relative path holds a backslash, as DataExport\SCCM).
    /// </summary>
    public static partial class VIZORInstallation
    {
        private static string InstallationFolder()
        {
            return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "PelsaVik"));
        }

        public static string ServerFolder()
        {
            return Path.Combine(InstallationFolder(), "Server");
        }

        public static string ToolsFolder()
        {
            return Path.Combine(InstallationFolder(), "Tools");
        }

        public static string CommonFilesMQFolder()
        {
            return Path.Combine(InstallationFolder(), "MQ");
        }
    }

    /// <summary>
    /// ApplicationSetup: makes sure the installation has the folders that the services read and write.
    /// </summary>
    public partial class ApplicationSetup
    {
        public void Setup()
        {
            foreach (string folder in new[] { Path.Combine(VIZORInstallation.ServerFolder(), "Import", "ExternalData"), VIZORInstallation.ToolsFolder(), VIZORInstallation.CommonFilesMQFolder() })
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    MqEventLog.LogInformation("ApplicationSetup.Setup, Created the folder " + Path.GetFullPath(folder), MqEventLog.EventLogLevel.Verbose);
                }
            }
        }
    }

    /// <summary>
    /// VIZORWebAPIClient: calls the product's web app (ServiceCensusCore) at the base URL of the setting WebAPIURL.
    /// </summary>
    public partial class VIZORWebAPIClient
    {
        private readonly MqCensusSessionCore _session;

        public VIZORWebAPIClient(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>Has the web app write the Chrome OS devices of G Suite to their import file</summary>
        public void SyncGSuiteDevices()
        {
            string url = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.WebAPIURL).TrimEnd('/') + "/GSuite/ChomeOSDevicesToXML";
            using (WebClient client = new WebClient())
            {
                MqEventLog.LogInformation("VIZORWebAPIClient.SyncGSuiteDevices, " + url + ": " + client.DownloadString(url), MqEventLog.EventLogLevel.VNIntegration);
            }
        }
    }
}
