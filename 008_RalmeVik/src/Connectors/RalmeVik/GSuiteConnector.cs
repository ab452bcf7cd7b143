/*
 * Wraps the G Suite device import rule for one service pass. The constructor looks up the first
 * matching import rule and copies its Enabled flag. ServiceTasksExecuter calls Sync and then
 * Import only when IsEnabled is true.
 */
using MqCenCore;
using MqUtilsNET;
using System;

namespace RalmeVik
{
    class GSuiteConnector
    {
        private bool _enabled;
        private MqCensusSessionCore _session;
        private ImportRule _gSuiteIntegr;

        public GSuiteConnector(MqCensusSessionCore session)
        {
            _session = session;
            _gSuiteIntegr = ImportRuleCollection.GetFirst<ImportRule>(ImportRule.ImportEntityType.Device, ImportRule.SourceSystemType.GSuite, session);
            // With no matching rule, _enabled keeps its default of false, so Sync, which
            // dereferences _gSuiteIntegr, is only reached when the rule exists.
            if (_gSuiteIntegr != null) _enabled = _gSuiteIntegr.Enabled;

            MqEventLog.LogInformation("GSuiteConnector.IsEnabled: " + _enabled, MqEventLog.EventLogLevel.VNIntegration);
        }

        public bool IsEnabled
        {
            get { return _enabled; }
        }

        public void Import()
        {
            try
            {
                new ImportManagerTool().Import(ImportManagerTool.ImportRuleID.GoogleChromebooks);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the later integrations in the same pass
                // still run.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Will synch devices from G Suite to DTSRecords only if needed based on its schedule.
        /// </summary>
        public void Sync()
        {
            ScheduledTask task = _gSuiteIntegr.GetScheduledTask();
            if (task != null)
            {
                if (task.IsTimeToRun())
                {
                    new VIZORWebAPIClient(_session).SyncGSuiteDevices();
                    task.SetLastRun();
                }
            }
        }
    }
}
