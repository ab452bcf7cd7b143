/*
 * Drives the SCCM integration for one service pass. The constructor reads the integration interval
 * in hours from settings, and IsEnabled is true only for a positive interval. ServiceTasksExecuter
 * then calls GetDataFromSource and then Import. GetDataFromSource may run an external exporter
 * when the connector record asks for the local connector and the interval has elapsed. Import runs
 * the SCCM import rules in a fixed order. Each step logs and swallows its own exceptions.
 */
using System;
using MqCenCore;
using System.IO;
using CyneZo;
using MqUtilsNET;

namespace RalmeVik
{
    internal class SCCMConnector
    {
        private const string FLD_USE_LOCAL_CONNECTOR = "UseLocalConnector";
        const string DATA_EXPORT_SCCM_FOLDER = @"DataExport\SCCM";
        const string EXPORTER_EXE = "MqDataExporter.exe";

        /// <summary>
        /// Interval in hours. A value of 0 or less makes IsEnabled false.
        /// </summary>
        private int _interval;
        private MqCensusSessionCore _session;

        public SCCMConnector(MqCensusSessionCore session)
        {
            _session = session;
            _interval = MqCenUtils.IfNullL(_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SCCMIntegration));

            MqEventLog.LogInformation("SCCMConnector.IsEnabled SCCM Integration has an interval of (hrs):" + _interval, MqEventLog.EventLogLevel.VNIntegration);
        }

        public bool IsEnabled
        {
            get { return _interval > 0; }
        }

        public void GetDataFromSource()
        {
            try
            {
                DtsRecord dtsRec = _session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.Connector, (int)ConfigurationItemManager.Setting.SCCMIntegration);
                if (dtsRec != null)
                {
                    FieldCollection fields = _session.Projects.Get(VNProject.ProjTemplate.Settings).Fields;

                    Field useLocalConnectorFld = fields.GetFirstField(FLD_USE_LOCAL_CONNECTOR);
                    // The exporter runs only when the settings project has a UseLocalConnector
                    // field and this record's value in it is 1. Any other value, or a missing
                    // field, skips the export without touching LastRun.
                    if (useLocalConnectorFld != null && MqCenUtils.IfNullL(dtsRec.GetFieldValue(useLocalConnectorFld)) == 1)
                    {
                        MqEventLog.LogInformation("SCCMConnector.GetDataFromSource. Using local connector to retrieve data from SCCM", MqEventLog.EventLogLevel.Verbose);
                        
                        Field lastRunFld = fields.GetField(ConfigurationItem.DtsFields.LastRun);
                        DateTime lastRun = MqCenUtils.IfNullDate(dtsRec.GetFieldValue(lastRunFld));

                        // LastRun is stamped only after the export reports success, so a failed
                        // export is tried again on the next pass instead of waiting a full
                        // interval.
                        if (this.ShouldExecute(lastRun, _interval))
                            if (this.ExportDataFromSCCM())
                                this.SetLastRunData(lastRunFld, dtsRec);
                    }
                }

                ImportRuleCollection integrationsCol = new ImportRuleCollection();
               
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns true when the record has never run (LastRun equals DateTime.MinValue) or when
        /// more than intervalInHours * 60 minutes have passed. With an interval of 4 the threshold
        /// is 240 minutes, so a run 300 minutes ago qualifies and one exactly 240 minutes ago does
        /// not.
        /// </summary>
        private bool ShouldExecute(DateTime lastRun, int intervalInHours)
        {
            bool result = false;
            try
            {
                TimeSpan span = DateTime.Now - lastRun;
                double diff = span.TotalMinutes;

                MqEventLog.LogInformation("ShouldExecute, Now: " + DateTime.Now + ", Last Run: " + lastRun + ", Difference in Minutes: " + diff, MqEventLog.EventLogLevel.SCCM);

                if (lastRun == DateTime.MinValue)
                {
                    result = true;
                }

                if (diff > intervalInHours * 60)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // On an exception, result stays false, so the export is skipped for this pass.
                MqEventLog.LogError(ex);
            }
            return result;
        }

        private void SetLastRunData(Field lastRunFld, DtsRecord dtsRec)
        {
            string msg = string.Empty;
            try
            {
                if (_session != null)
                {
                    MqEventLog.LogInformation("SCCMConnector.SetLastRunData Start ", MqEventLog.EventLogLevel.Verbose);

                    VNProject projSetting = _session.Projects.Get(VNProject.ProjTemplate.Settings);                   

                    if (lastRunFld != null)
                    {
                        FieldValueCollection updFldValues = dtsRec.GetNewFieldValues();

                        MqEventLog.LogInformation("SCCMConnector.SetLastRunData To save:\n" + msg, MqEventLog.EventLogLevel.Verbose);

                        // Stores the current local time, which is the same clock ShouldExecute
                        // compares against.
                        updFldValues.Add(lastRunFld, DateTime.Now);
                        dtsRec.Update(updFldValues);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private bool ExportDataFromSCCM()
        {
            try
            {
                string executable = Path.Combine(VIZORInstallation.ToolsFolder(), DATA_EXPORT_SCCM_FOLDER, EXPORTER_EXE);
                VNProcess vnProcess = new VNProcess();
                vnProcess.RunCommand(executable, "", false, true);

                // Success here means only that RunCommand returned without throwing, and the
                // caller stamps LastRun on that basis.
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
                // All rules share one try block, so an exception in one rule skips every rule
                // after it in this list.
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinComputerSysInfo);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinProcessors);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinPrinters);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinUSBDevices);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinGraphics);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinMonitors);
                importManager.Import(ImportManagerTool.ImportRuleID.SCCM_WinApps);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
