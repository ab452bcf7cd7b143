using System;
using System.ServiceProcess;
using MqCenCore;
using MqUtilsNET;

namespace MqCenService
{
    /// <summary>
    /// MqCenService: the product's service (its logon is CenService.xml), hosting the service threads: the SLA
    /// evaluator (EvroTo) and the mail integration (SoldaRen). Starting the service starts each thread, with the
    /// service as the control through which it may stop the service; stopping the service stops the threads at once.
    /// </summary>
    public class MqCenService : ServiceBase, IMqServiceControl
    {
        private readonly IMqServiceThread[] _threads = { new EvroTo.MqEvaluatorEngine(), new SoldaRen.MqPopEngine() };

        public MqCenService()
        {
            ServiceName = "MqCenService";
        }

        static void Main()
        {
            ServiceBase.Run(new MqCenService());
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                MqEventLog.LogInformation("MqCenService.OnStart, Starting the service threads", MqEventLog.EventLogLevel.Informational);
                // Each thread starts in its own try, so one that fails to start does not keep the
                // others from starting.
                foreach (IMqServiceThread thread in _threads)
                {
                    try
                    {
                        // The service is passed as the control through which the thread may call
                        // StopService.
                        thread.OnStart(this);
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Stops all threads in parallel and waits for every one; if any throws, the log
                // line below is skipped and the error is logged.
                System.Threading.Tasks.Parallel.ForEach(_threads, thread => thread.OnStop());
                MqEventLog.LogInformation("MqCenService.OnStop, The service threads have stopped", MqEventLog.EventLogLevel.Informational);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>Asks for the service to stop (mono-service then calls OnStop), on a thread of its own: OnStop waits for the thread that asks</summary>
        public void StopService()
        {
            MqEventLog.LogWarning("MqCenService.StopService, A service thread stopped the service");
            new System.Threading.Thread(Stop).Start();
        }
    }
}
