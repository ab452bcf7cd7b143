using System.ServiceProcess;
using System.Runtime.InteropServices;
using System;
using MqUtilsNET;
using System.Timers;
using System.Security.Policy;

namespace RalmeVik
{
    /// <summary>
    /// Windows service that runs every integration on a one-minute timer and reports its own start
    /// and stop progress to the service control manager.
    /// </summary>
    public class RalmeVikService : ServiceBase
    {
        private const int GP_SYNC_INTERVAL_MINUTES = 1;
        private const int INTEGRATIONS_CHECK_INTERVAL_MINUTES = 1;
        private System.ComponentModel.IContainer components = null;
        private static System.Timers.Timer timer = new System.Timers.Timer();
        private static bool stopped = false;

        /// <summary>
        /// Sequential layout keeps the field order identical to the Win32 SERVICE_STATUS structure
        /// passed to SetServiceStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };
        /// <summary>
        ///  Service state enumeration
        /// </summary>
        public enum ServiceState
        {
            /// <summary>
            /// Values mirror the Win32 service state constants and must not be renumbered.
            /// </summary>
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        };
        /// <summary>
        /// Win32 function to set service status
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="serviceStatus"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);
        /// <summary>
        /// Public Constructor for WindowsService.
        /// - Put all of your Initialization code here.
        /// </summary>
        public RalmeVikService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On start of the inidividual windows service
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                ServiceStatus serviceStatus = new ServiceStatus();
                // Update the service state to Start Pending.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                // Asks the control manager to wait up to 100000 ms (100 seconds) before expecting
                // the next status update.
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                // Cleared before the timer starts, so after a restart the Elapsed handler can
                // re-arm the timer again.
                stopped = false;
                // Replaces the static timer on each start. The first tick fires 60000 ms after
                // Start.
                timer = new System.Timers.Timer(60000);// 60000 milliseconds = 1 minute
                timer.Elapsed += new ElapsedEventHandler(ExecuteAllIntegrations);

                timer.Start();

                // Update the service state to Running.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private static void ExecuteAllIntegrations(object source, ElapsedEventArgs e)
        {
            // Stopped first so a run longer than one minute never overlaps the next tick. The next
            // run starts one minute after this one ends, not one minute after it began.
            timer.Stop();

            ServiceTasksExecuter scheduleAll = new ServiceTasksExecuter();
            scheduleAll.ExecuteAll();

            // Checked after the run so an OnStop that arrives mid-run is not undone by restarting
            // the timer.
            if (!stopped)
                timer.Start();
        }

        /// <summary>
        /// On stop of the individuali windows service
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                ServiceStatus serviceStatus = new ServiceStatus();
                // Update the service state to Stop Pending.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                //Stop timer
                stopped = true;
                // The stopped flag must be set before this call so a run already in progress does
                // not restart the timer when it finishes. OnStop does not wait for that run to
                // end.
                timer.Stop();

                // Update the service state to Stopped.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Dispose the service
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Components Designer generated code
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "RalmeVikService";
        }
    }
}
