using MqCenCore;

namespace MqCenX20
{
    /// <summary>
    /// IMqCenApp: the product's COM application object of a session.
    /// </summary>
    public partial interface IMqCenApp
    {
    }

    /// <summary>
    /// CMqCenApp: the application object of a session opened here (MqCensusSessionCore.CenSessionApp), through
    /// which the product's libraries that are handed it reach the session.
    /// </summary>
    public partial class CMqCenApp : IMqCenApp
    {
        public CMqCenApp(MqCensusSessionCore session)
        {
            Session = session;
        }

        public MqCensusSessionCore Session { get; private set; }
    }
}

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        private MqCenX20.IMqCenApp _cenSessionApp;

        /// <summary>The application object of the session</summary>
        public MqCenX20.IMqCenApp CenSessionApp
        {
            get { return _cenSessionApp ?? (_cenSessionApp = new MqCenX20.CMqCenApp(this)); }
        }
    }
}
