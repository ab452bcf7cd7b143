using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Threading;

using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using MqCenX20;

namespace EvroTo
{
    /// <summary>
    /// Runs SLA evaluation on its own thread. It does one pass over every project, then waits one
    /// frequency period.
    /// </summary>
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public class MqEvaluatorEngine : IMqServiceThread
    {
        #region Class Fields

        private IMqServiceControl service;
        private Thread evaluatorThread;
        private bool evaluatorThreadRunning;
        private TimeSpan _evaluatorFrequency;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Constructor sets the default evaluator frequency
        /// </summary>
        public MqEvaluatorEngine()
        {
            // TimeSpan(hours, minutes, seconds), so the default of 1 gives a 60-second wait until
            // the first pass reads the setting.
            _evaluatorFrequency = new TimeSpan(0, Constants.DefaultFrequency, 0);
        }

        #endregion

        #region IMqServiceThread Implementation

        bool IMqServiceThread.Running { get { return evaluatorThreadRunning; } }

        /// <summary>
        /// OnStart: Starts the worker thread running the SLA evaluator loop
        /// </summary>
        /// <param name="service"></param>
        public void OnStart(IMqServiceControl service)
        {
            this.service = service;

            // Spin off the evaluator loop in a separate thread               
            evaluatorThread = new Thread(StartEvaluator);
            // The flag is set before Start so that the loop condition is already true when the
            // thread first checks it.
            evaluatorThreadRunning = true;

            evaluatorThread.Start();
        }

        /// <summary>
        /// OnStop: Stops the worker thread
        /// </summary>
        public void OnStop()
        {
            // Flag the server thread as stopped and wait for it to be done
            evaluatorThreadRunning = false;
            // Blocks until the thread reaches a flag check. This can take as long as the step in
            // progress plus up to MaxSleepTime in the wait loop.
            evaluatorThread.Join();
        }

        #endregion

        #region SLA Evaluation

        /// <summary>
        /// StartEvaluator: Entry point to start SLA calculations.
        /// </summary>
        private void StartEvaluator()
        {
            // Declared outside the try so the catch can close a session left open by a failure.
            MqCensusSessionCore session = null;
            try
            {
                MqEventLog.LogInformation("MqEvaluatorEngine.StartEvaluator Starting", MqEventLog.EventLogLevel.DEBUG);

                while (true == evaluatorThreadRunning)
                {
                    Profiler profiler = new Profiler();
                    
                    // Retrieve session info 
                    profiler.Start("InitializeCensus");
                    // A new session is opened on every pass, so a changed frequency setting takes
                    // effect from the wait that follows that pass.
                    session = new MqCensusSessionCore();

                    VNLogonInfoFile logonParams = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    MqEventLog.LogInformation("MqEvaluatorEngine.StartEvaluator Opening trusted session.", MqEventLog.EventLogLevel.DEBUG);
                    // Initialize the Census session
                    if (session.OpenTrustedSession(logonParams.User, logonParams.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                    {
                        int frequency = Constants.DefaultFrequency;

                        try
                        {
                            // The setting is in minutes, so 15 gives a 900-second wait. If reading
                            // it throws, the default frequency is kept.
                            frequency = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SLA_EVALUATOR_FREQUENCY));
                        }
                        catch {} 
                        
                        // A value of zero or less skips the wait entirely, and the next pass
                        // starts at once.
                        _evaluatorFrequency = new TimeSpan(0, frequency, 0);
                        MqEventLog.LogInformation("MqEvaluatorEngine.StartEvaluator Setting SLA evaluator frequency to [s]:" + _evaluatorFrequency.TotalSeconds, MqEventLog.EventLogLevel.DEBUG);

                        profiler.Stop();
                     
                        // Loop for each project
                        foreach (VNProject project in session.Projects)
                        {
                            // Open project before processing it
                            project.Open();

                            // Process project if it supports SLA
                            if (true == project.SupportsFeature(VNProject.ProjectFeature.SLA))
                            {
                                MqEventLog.LogInformation("MqEvaluatorEngine.StartEvaluator Starting to process SLA for project:" + project.Name, MqEventLog.EventLogLevel.DEBUG);
                                profiler.Message("Project: " + project.Name);
                                // Execute the post save update
                                profiler.Start("PostSaveUpdate");
                                // Order matters. EvaluateSLA pushes actions that ExecuteActions
                                // then consumes, and breaking out between steps skips
                                // project.Close for this project.
                                DoPostSaveUpdate(project);
                                profiler.Stop();

                                // Exit thread loop if required
                                if (false == evaluatorThreadRunning)
                                    break;

                                // Calculate SLA
                                profiler.Start("EvaluateSLA");
                                EvaluateSLA(session, project);
                                profiler.Stop();

                                // Exit thread loop if required
                                if (false == evaluatorThreadRunning)
                                    break;

                                // Execute actions
                                profiler.Start("ExecuteActions");
                                ExecuteActions(project.MqProject, session);
                                profiler.Stop();

                                ExecuteRegularProjectServiceTasks(project.MqProject);

                                // Close completes post save updates
                                profiler.Start("CloseProject");
                                project.Close();
                                profiler.Stop();
                            }
                        }

                        profiler.Start("UnInitializeCensus");
                        profiler.Stop();
                    }

                    profiler.Start("GC.Collect");
                    // Runs on every pass, including when OpenTrustedSession returned false.
                    session.CloseSession();
                    GC.Collect();
                    profiler.Stop();
                    profiler.Finish();

                    // The wait is measured from the end of the pass. The time between pass starts
                    // is therefore the pass duration plus the frequency.
                    DateTime lastRun = DateTime.Now;
                    TimeSpan time = new TimeSpan(0);

                    // Check for exit
                    while (time < _evaluatorFrequency)
                    {
                        // Sleep for MaxSleepTime (miliseconds) if the TimeSpan is higher, else wait less
                        // until frequency time has been reached.
                        double difference = _evaluatorFrequency.Subtract(time).TotalMilliseconds;
                        // Sleeps the remainder when it fits in one slice. For example, 7000 ms
                        // left gives a 5000 ms sleep, then a 2000 ms sleep.
                        if (difference <= Constants.MaxSleepTime)
                            Thread.Sleep((int)difference);
                        else
                            Thread.Sleep(Constants.MaxSleepTime);

                        // If close, exit
                        if (false == evaluatorThreadRunning)
                            break;

                        // Elapsed time comes from the clock rather than from summing sleeps, so
                        // oversleeping does not accumulate.
                        time = DateTime.Now.Subtract(lastRun);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a pass ends the loop for good and stops the whole
                // service. This includes those rethrown by DoPostSaveUpdate and ExecuteActions.
                MqEventLog.LogError(ex);
                if (session != null)
                    session.CloseSession();

                // If an exception occurs, stop the service
                service.StopService();
            }
        }

        // Evalutates the census SLAs actions with SLA and pushes the actions to the queue
        private void EvaluateSLA(MqCensusSessionCore session, VNProject project)
        {
            try
            {
                // A null project is skipped without logging.
                if (project != null)
                {
                    // Failures while loading or escalating are logged and not rethrown, so the
                    // pass still runs ExecuteActions for this project.
                    try
                    {
                        Profiler profiler = new Profiler();
                        profiler.Message(">>> SLA EVALUATION <<<\n");

                        MqSLACol SLACol = new MqSLACol(session, project);
                        SLACol.Load();

                        Array key_array = (Array)SLACol.Keys();
                        for (int i = 0; i < key_array.GetLength(0); i++)
                        {
                            // Checked between SLAs so that a stop does not wait for every
                            // escalation in the project.
                            if (false == evaluatorThreadRunning)
                                break;

                            MqSLA SLA = SLACol.Get((int)key_array.GetValue(i));
                            if (SLA != null)
                                SLA.SetEvaluatorEngine(this);
                            if ((SLA != null) && (SLA.IsActive() == true))
                            {
                                profiler.Start("DoEscalation (Project: " + project.Name + ", SLA:  " + SLA.Name + ")");

                                // Pushes any resulting actions onto the queue that ExecuteActions
                                // processes.
                                SLA.DoEscalation(session, project);

                                profiler.Stop();
                            }
                            else if (SLA != null)
                            {
                                profiler.Message(String.Format("SLA ({0}) is not active and won't be evaluated.", SLA.Name));
                            }

                        }

                        profiler.Finish();
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        // Process actions of type CEN_ACTION_SLA or CEN_ACTION_SLAREPORT closed with cenActionFlagRefresh.
        // Actions are pushed in the actions queue by the SLA.DoEscalation method.
        private void ExecuteActions(MqCenX20.CMqProject project, MqCensusSessionCore session)
        {
            try
            {
                MqActionsQueue queue;

                // CEN-34623
                queue = new MqActionsQueue(session.CenSessionApp);
                // A new queue is bound to the session application on each call.
                queue.ExecuteActions(project);

            }
            catch (Exception ex)
            {
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /********************************************************************
        * DoPostSaveUpdate
        *
        * Description:
        * Execute Post Save Updates.
        * This code was copied from MqDoPostSaveUpdate.ExecutePostSaveUpdate(). This
        * method doesn't take in a parameter for a MqControlCoreBase, so this was copied
        * out to work in the service environment where this won't be able to be passed in.
        *
        * Return Value:
        * None
        *
        *********************************************************************/
        private void DoPostSaveUpdate(VNProject project)
        {
            try
            {
                MqPostSaveUpdate update = new MqPostSaveUpdate(project.Session, project);
                // Refresh-only updates; project.Close completes them later.
                update.DoPostSaveUpdate(MqPostSaveUpdate.cenPostSaveUpdateType.POST_SAVE_UPDATE_TYPE_REFRESH_ONLY);                
            }
            catch (Exception ex)
            {
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// GetCensusSessionInfo: Retrieves the user name, password, and session file (in order) from the MQ service xml file.
        /// The password is decrypted when not blank.
        /// </summary>
        private void GetCensusSessionInfo(ref string user, ref string password, ref string sessionFile)
        {
            try
            {
                // Get MQ install path
                string commonProgramFilesX86 = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);

                // If no 32bit string, then it is a 32 bit OS so use Common Program Files directory
                if (String.Empty == commonProgramFilesX86)
                {
                    commonProgramFilesX86 = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                }

                // Add in the MQ path
                string file = Path.Combine(Path.Combine(commonProgramFilesX86, Constants.PelsaVikService), Constants.CenServiceFile);

                // Verify the cen service xml file exists
                if (false == File.Exists(file))
                {
                    throw new Exception(String.Format("The file {0} could not be found. The session cannot be opened", file));
                }

                // Load the xml doc
                XmlDocument doc = new XmlDocument();
                // With no resolver, nothing external that the file refers to is fetched while it
                // is loaded.
                doc.XmlResolver = null;
                doc.Load(file);

                // Create the namespace manager to support 'z' namespace
                XmlNamespaceManager xmlNsm = new XmlNamespaceManager(doc.NameTable);
                xmlNsm.AddNamespace(Constants.zNameSpace, Constants.zNameSpaceValue);

                // Retrieve the zrow data
                XmlNode zrow = doc.SelectSingleNode(Constants.xpathSessionData, xmlNsm);

                if (null == zrow)
                {
                    throw new Exception(String.Format("Missing data or bad format in file {0}. The session cannot be opened", file));
                }

                // A missing attribute makes the indexer return null and throws here. The failure
                // surfaces wrapped through the catch below.
                user = zrow.Attributes[Constants.zUserName].InnerText;
                password = zrow.Attributes[Constants.zPassword].InnerText;
                sessionFile = zrow.Attributes[Constants.xSessionInfo].InnerText;

                // The user and session file are stored hex-encoded, while a non-empty password
                // goes through Decrypt instead.
                user = MqHexDecode.Decode(user);
                sessionFile = MqHexDecode.Decode(sessionFile);
                // Only decrypt non-blank password fields
                if (0 < password.Length)
                {
                    password = MqCenUtils.Decrypt(password);
                }

            }
            catch (Exception ex)
            {
                // The ref arguments may already have been overwritten when a later step fails.
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }


        #endregion

        #region Regular Project Service Tasks

        //
        // ExecuteRegularProjectServiceTasks is the hook for regularly
        // scheduled project service tasks; none are currently run
        //
        private void ExecuteRegularProjectServiceTasks(CMqProject project)
        {
            // This is a no-op. It is called after the actions and before Close for each project
            // that supports SLA.
            return;
        }

        #endregion
    }
}
