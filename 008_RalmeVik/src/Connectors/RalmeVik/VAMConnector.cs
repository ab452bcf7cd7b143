/*
 * Runs the VAM integration for one service pass. The constructor reads an hourly interval from the
 * VAM setting, and IsEnabled requires it to be positive. GetDataFromSource runs the VAM data
 * exporter when the connector record's local-connector flag is 1 and the interval has elapsed.
 * Import then loads the VAM import rules.
 */
using System;
using MqCenCore;
using MqUtilsNET;
using System.IO;
using CyneZo;

namespace RalmeVik
{
    class VAMConnector
    {
        // Configuration field for local VAM connector
        const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
        const string DATA_EXPORT_VAM_FOLDER = @"DataExport\VAM";
        const string EXPORTER_EXE = "MqDataExporter.exe";

        /// <summary>
        /// Hours between exporter runs. A value of 0 or less disables the connector.
        /// </summary>
        private int _intervalHrs;
        private MqCensusSessionCore _session;

        public VAMConnector(MqCensusSessionCore session)
        {
            _session = session;
            _intervalHrs = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.VAMIntegration));

            MqEventLog.LogInformation("VAMConnector.IsEnabled VAM Integration has an interval of (hrs):" + _intervalHrs, MqEventLog.EventLogLevel.VNIntegration);
        }

        public bool IsEnabled
        {
            get { return _intervalHrs > 0; }
        }

        public void GetDataFromSource()
        {
            try
            {
                // When no connector record exists, nothing is exported and LastRun is not touched.
                DtsRecord dtsRec = _session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.Connector, (int)ConfigurationItemManager.Setting.VAMIntegration);
                if (dtsRec != null)
                {
                    FieldCollection fields = _session.Projects.Get(VNProject.ProjTemplate.Settings).Fields;

                    Field useLocalConnectorFld = fields.GetFirstField(FLD_USE_LOCAL_CONNECTOR);
                    // Only a UseLocalConnector value of exactly 1 triggers the exporter. A missing
                    // field or any other value skips it.
                    if (useLocalConnectorFld != null && MqCenUtils.IfNullL(dtsRec.GetFieldValue(useLocalConnectorFld)) == 1)
                    {
                        MqEventLog.LogInformation("VAMConnector.GetDataFromSource. Using local connector to retrieve data from VAM", MqEventLog.EventLogLevel.Verbose);

                        Field lastRunFld = fields.GetField(ConfigurationItem.DtsFields.LastRun);

                        // Hours become minutes for ScheduledTask.IsTimeToRun, so an interval of 12
                        // gives 720. LastRun is stamped only after ExportDataFromVAM returns true,
                        // so a failed launch is tried again on the next pass.
                        if (ScheduledTask.IsTimeToRun(MqCenUtils.IfNullDate(dtsRec.GetFieldValue(lastRunFld)), (_intervalHrs * 60)))
                            if (ExportDataFromVAM())
                                ScheduledTask.SetLastRun(dtsRec);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private bool ExportDataFromVAM()
        {
            try
            {
                string executable = Path.Combine(VIZORInstallation.ToolsFolder(), DATA_EXPORT_VAM_FOLDER, EXPORTER_EXE);
                VNProcess vnProcess = new VNProcess();
                vnProcess.RunCommand(executable, "", false, true);

                // True means only that RunCommand returned without throwing.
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
                // The rules run in this order inside one try block, so an exception in any rule
                // skips the ones listed after it.
                importManager.Import(ImportManagerTool.ImportRuleID.VAMWindowsComputerSysInfo);
                importManager.Import(ImportManagerTool.ImportRuleID.VAMInstallations);
                importManager.Import(ImportManagerTool.ImportRuleID.VAMMacOSApps);
                importManager.Import(ImportManagerTool.ImportRuleID.VAMMacOSComputerSysInfo);
                importManager.Import(ImportManagerTool.ImportRuleID.VAM_Apps);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
