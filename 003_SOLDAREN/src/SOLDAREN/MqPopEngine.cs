using System;
using System.Threading;
using MqCenCore;
using MqUtilsNET;

namespace SoldaRen
{
    /// <summary>
    /// MqPopEngine: the service thread of the mail integration (the "POP Engine" of its log): OnStart runs the mail
    /// integration of a CSoldaRenSession, whose parent thread it is, on a thread of its own until OnStop.
    /// </summary>
    public class MqPopEngine : IMqServiceThread
    {
        private Thread _popThread;
        private volatile bool _popThreadRunning;

        public bool Running
        {
            get { return _popThreadRunning; }
        }

        public void OnStart(IMqServiceControl service)
        {
            CSoldaRenSession session = new CSoldaRenSession();
            session.ParentThread = this;
            _popThread = new Thread(session.StartMailIntegration);
            _popThreadRunning = true;
            _popThread.Start();
        }

        public void OnStop()
        {
            _popThreadRunning = false;
            _popThread.Join();
        }
    }
}
