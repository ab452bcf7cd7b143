using System;
using RecordImporter;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    /// <summary>
    /// Runs one full pass of all integrations and scheduled tasks on a single session for each
    /// timer tick.
    /// </summary>
    class ServiceTasksExecuter
    {
        // Is this executer already running?
        private static bool _isRunning = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public ServiceTasksExecuter()
        {
        }

        /// <summary>
        /// This method will execute all the necessary scheduled integration tasks, reports, etc.
        /// </summary>
        public void ExecuteAll()
        {
            // Stays null until the session is created, so the catch below closes only a session
            // that exists.
            MqCensusSessionCore session = null;
            try
            {
                // The flag is static because a new executer is created on every tick. While a pass
                // is in progress, later calls only log and return.
                if (!_isRunning)
                {
                    _isRunning = true;
                    MqEventLog.LogInformation("Start RalmeVik.ExecuteAll", MqEventLog.EventLogLevel.Verbose);

                    // Check for application setup settings
                    RunSetupTasks();

                    // Opened after RunSetupTasks, whose failures are only logged, so the imports
                    // proceed even if setup failed.
                    session = new MqCensusSessionCore();
                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    // If the trusted session cannot be opened, every integration is skipped this
                    // pass, but the session is still closed and the flag cleared below.
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        // Azure Active Directory
                        ImportAzureADUsers(session);

                        //power school connector
                       ImportPowerSchoolUsers(session);

                        // SCCM
                        ImportSCCM(session);

                        // VAM
                        ImportVAM(session);

                        // SolarWinds
                        ImportSolarWinds(session);

                        // G Suite
                        ImportGSuite(session);

                        // Asset Maintenance
                        AssetsMaintenance(session);

                        // Cross project tasks
                        CrossProjectTasks(session);

                        // Scheduled tasks run only after all imports, each when the interval in
                        // its setting has elapsed according to ScheduledTask.
                        ScheduledTask task = new ScheduledTask(session.Projects.Get(VNProject.ProjTemplate.Settings));

                        task.ExecuteIfTime(ConfigurationItemManager.Setting.GoldenParachuteSyncInminutes, ExecuteSWDisc);
                        task.ExecuteIfTime(ConfigurationItemManager.Setting.SendEmailInMinutes, ExecuteActions);
                    }

                    // Runs whether or not the session opened. Both this call and the flag reset
                    // must stay outside the if, or the next tick could never run.
                    session.CloseSession();
                    _isRunning = false;

                    MqEventLog.LogInformation("End RalmeVik.ExecuteAll", MqEventLog.EventLogLevel.Verbose);
                }
                else
                    MqEventLog.LogInformation("RalmeVik - Not running this time since it's already running", MqEventLog.EventLogLevel.Verbose);
            }
            catch (Exception exp)
            {
                MqEventLog.LogError(exp);
                // Without resetting here, an exception would leave _isRunning true and block every
                // later pass until the service restarts.
                if (session != null)
                    session.CloseSession();
                _isRunning = false;
            }
        }

        private void RunSetupTasks()
        {
            try
            {
                ApplicationSetup appSetup = new MqCenCore.ApplicationSetup();
                appSetup.Setup();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import Azure Active Directory users
        /// </summary>
        /// <param name="session"></param>
        private void ImportAzureADUsers(MqCensusSessionCore session)
        {
            try
            {
                // Each import is wrapped in its own try/catch, so one failing source does not stop
                // the ones after it.
                new MSGraphImporter().GetUsers(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import power school users
        /// </summary>
        /// <param name="session"></param>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                PowerSchoolConnector importFromPowerSchool = new PowerSchoolConnector();
                importFromPowerSchool.ImportUsers(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import SCCM
        /// </summary>
        /// <param name="session"></param>
        private void ImportSCCM(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    SCCMConnector sccmConnect = new SCCMConnector(session);
                    // GetDataFromSource launches the exporter only when it is due, while Import
                    // runs on every pass in which the connector is enabled.
                    if (sccmConnect.IsEnabled)
                    {
                        sccmConnect.GetDataFromSource();
                        sccmConnect.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import VAM
        /// </summary>
        /// <param name="session"></param>
        private void ImportVAM(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    VAMConnector vamConnect = new VAMConnector(session);
                    // Same pattern as SCCM: the export is governed by its interval, and the import
                    // runs every enabled pass.
                    if (vamConnect.IsEnabled)
                    {
                        vamConnect.GetDataFromSource();
                        vamConnect.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import Solar Winds
        /// </summary>
        /// <param name="session"></param>
        private void ImportSolarWinds(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    SolarWindsConnector solarWindsConnector = new SolarWindsConnector(session);
                    if (solarWindsConnector.IsEnabled)
                    {
                        solarWindsConnector.GetDataFromSource();
                        solarWindsConnector.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Import G Suite
        /// </summary>
        /// <param name="session"></param>
        private void ImportGSuite(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    GSuiteConnector gsuiteConnect = new GSuiteConnector(session);
                    if (gsuiteConnect.IsEnabled)
                    {
                        // An exception from Sync skips Import for this pass and is logged below.
                        gsuiteConnect.Sync();
                        gsuiteConnect.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Tasks that cover records from different projects.
        /// </summary>
        /// <param name="session"></param>
        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            
            // CreateMoneyTransactions catches its own exceptions, so none escape into ExecuteAll
            // from here.
            CreateMoneyTransactions(session);

            
        }

        /// <summary>
        /// Create money transactions
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    MoneyTransactionMonitor moneyTransactionMonitor = new MoneyTransactionMonitor();
                    moneyTransactionMonitor.Process(session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void UpdateAssetsFromTickets(MqCensusSessionCore session)
        {
            try
            {
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method performs the maintenance tasks on Hardware and Software assets.
        /// - It manages Last Audit dates for assets
        /// - Update asset cost using asset type
        /// - Reconcile installed software and software instances assigned to installations.
        /// </summary>
        /// <param name="session"></param>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            try
            {
            // Performs asset operations.
            AssetMaintenance assMaintenance = new AssetMaintenance(session);
            // Cost is set before the audit date. An exception in either skips
            // ReconcileInstallations for this pass.
            assMaintenance.SetAssetTypeCost();
            assMaintenance.AutoSetLastAudit();

            // Reconcile the number of installations to manage and the number of installed including assigned automated instances.
            ReconcileInstallations(session);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method will call the function InstallationsCollection.ReconcileWithAssetInstances() in order to reomve any discrepancies between automated instances
        /// and installations to be managed so corresponding VIZOR sequence fields in installations and assets are updated. The function call depends on last time it ran.
        /// <see cref="InstallationsCollection.ReconcileWithAssetInstances(MqCensusSessionCore)"/>
        /// </summary>
        /// <param name="session"></param>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            try
            {
                ScheduledTask task = session.Settings.GetInternalTask(ConfigurationItemManager.ScheduledTaskSubType.reconcileInstallations);

                // If it is time the to run the task.
                if (task.IsTimeToRun())
                {
                    session.OpenProject(VNProject.ProjTemplate.Licensing);
                    // Limits reconciliation to installations that have an asset type.
                    string criteria = " [Asset_Type] IS NOT NULL ";

                    // 1) Select installations that allow instances in an installations collection.
                    InstallationsCollection allowedInstalls = new InstallationsCollection(session.Projects.Get(VNProject.ProjTemplate.Licensing), false, criteria);

                    // 2) Reconcile the number of installations to manage and the number of installed.                    
                    allowedInstalls.ReconcileWithAssetInstances(session);
                    // Reached only when reconciliation did not throw, so the last run below is
                    // stamped only after a completed reconcile.
                    MqEventLog.LogInformation("ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.", MqEventLog.EventLogLevel.VNIntegration);

                    // Update last time reconcile ran.
                    task.SetLastRun();
                }
                else
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.", MqEventLog.EventLogLevel.VNIntegration);

                // Also true when the task was not due. False only after an exception, in which
                // case the last run is left unchanged and the task stays due.
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// This method will execute the GP process using the exe file from the common files.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.", MqEventLog.EventLogLevel.VNIntegration);

            VNProcess vnProcess = new VNProcess();
            // Launches MqSWDisc.exe from the common files folder. Returns true whenever the launch
            // does not throw.
            vnProcess.RunCommand(System.IO.Path.Combine(VIZORInstallation.CommonFilesMQFolder(), "MqSWDisc.exe"), "", false, true);

            return true;
        }

        private bool ExecuteActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.", MqEventLog.EventLogLevel.VNIntegration);

            // Returns true whenever ExecuteActions does not throw.
            MqHRITActionExec.MqHRITActionExec auto = new MqHRITActionExec.MqHRITActionExec();
            auto.ExecuteActions(session);

            return true;
        }
    }
}
