using ADODB;
using MqCenCore;
using MqRulesNET;
using RecordImporter.Models;

namespace RecordImporter
{
    /// <summary>
    /// Class SCCMSoftwareInstallation.
    /// </summary>
    public class SCCMSoftwareInstallation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SCCMSoftwareInstallation"/> class.
        /// </summary>
        public SCCMSoftwareInstallation()
        {
        }
    }
}
