/*
 * Runs the SolarWinds integration for one service pass, following the same pattern as the other
 * exporter-based connectors. A positive hourly interval from settings enables it.
 * GetDataFromSource launches the SolarWinds data exporter when the local-connector flag is 1 and
 * the interval has elapsed. Import then runs the Windows and macOS system info rules.
 */
using System;
using MqCenCore;
using MqUtilsNET;
using System.IO;
using CyneZo;


namespace RalmeVik
{
    class SolarWindsConnector
    {
        // Configuration field for local Solar Winds connector
        const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
        // Data exporter folder and executable
        const string DATA_EXPORT_SOLARWINDS_FOLDER = @"DataExport\Solarwinds";
        const string EXPORTER_EXE = "MqDataExporter.exe";

        /// <summary>
        /// Interval in hours, read from the SolarWinds setting. A value of 0 or less disables the
        /// connector.
        /// </summary>
        private int _intervalHrs;
        private MqCensusSessionCore _session;

        public SolarWindsConnector(MqCensusSessionCore session)
        {
            _session = session;
            _intervalHrs = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SolarWindsIntegration));

            MqEventLog.LogInformation("SolarWindsConnector.IsEnabled SolarWinds Integration has an interval of (hrs):" + _intervalHrs, MqEventLog.EventLogLevel.VNIntegration);
        }

        public bool IsEnabled
        {
            get { return _intervalHrs > 0; }
        }

        public void GetDataFromSource()
        {
            try
            {
                DtsRecord dtsRec = _session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.Connector, (int)ConfigurationItemManager.Setting.SolarWindsIntegration);
                if (dtsRec != null)
                {
                    FieldCollection fields = _session.Projects.Get(VNProject.ProjTemplate.Settings).Fields;

                    Field useLocalConnectorFld = fields.GetFirstField(FLD_USE_LOCAL_CONNECTOR);

                    // A missing UseLocalConnector field, or any value other than 1, skips the
                    // export. Import still runs afterwards whenever the caller sees IsEnabled.
                    if (useLocalConnectorFld != null && MqCenUtils.IfNullL(dtsRec.GetFieldValue(useLocalConnectorFld)) == 1)
                    {
                        MqEventLog.LogInformation("SolarWindsConnector.GetDataFromSource. Using local connector to retrieve data from Solar Winds", MqEventLog.EventLogLevel.Verbose);

                        Field lastRunFld = fields.GetField(ConfigurationItem.DtsFields.LastRun);

                        // The hourly interval is converted to minutes for
                        // ScheduledTask.IsTimeToRun, so 6 hours becomes 360. LastRun is updated
                        // only when the export returns true.
                        if (ScheduledTask.IsTimeToRun(MqCenUtils.IfNullDate(dtsRec.GetFieldValue(lastRunFld)), (_intervalHrs * 60)))
                            if (ExportDataFromSolarWinds())
                                ScheduledTask.SetLastRun(dtsRec);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private bool ExportDataFromSolarWinds()
        {
            try
            {
                string executable = Path.Combine(VIZORInstallation.ToolsFolder(), DATA_EXPORT_SOLARWINDS_FOLDER, EXPORTER_EXE);
                VNProcess vnProcess = new VNProcess();
                // The third argument passed to RunCommand here is true, unlike in the SCCM and VAM
                // exporters.
                vnProcess.RunCommand(executable, "", true, true);

                // True means only that RunCommand did not throw.
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public void Import()
        {
            try
            {
                ImportManagerTool importManager = new ImportManagerTool();
                // Both rules share one try block, so an exception in the Windows rule skips the
                // macOS rule.
                importManager.Import(ImportManagerTool.ImportRuleID.SolarWindsWindowsComputerSysInfo);
                importManager.Import(ImportManagerTool.ImportRuleID.SolarWindsMacOSComputerSysInfo);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
