using MqCenCore;

namespace MqCenX20
{
    public partial interface IMqCenApp
    {
        bool OpenSession(ref string user, ref string password, ref object sessionPath, ref string adminUser);

        void CloseSession();
    }

    public partial class CMqCenApp
    {
        protected CMqCenApp() { }

        /// <summary>Opens the session on the system database of the session file sessionPath, for the user</summary>
        public bool OpenSession(ref string user, ref string password, ref object sessionPath, ref string adminUser)
        {
            Session = new MqCensusSessionCore();
            return Session.OpenTrustedSession(user, sessionPath as string, null);
        }

        public void CloseSession()
        {
            if (Session != null)
                Session.CloseSession();
        }
    }

    /// <summary>
    /// CMqCensusSession: the product's COM session object, opened through its application object (IMqCenApp).
    /// </summary>
    public interface CMqCensusSession
    {
        bool Authenticate { set; }
    }

    /// <summary>
    /// CMqCensusSessionClass: the COM session, whose application object opens the session. Authenticate asks for the
    /// user's logon to be checked: the services' logon (the session file of CenService.xml) is trusted here.
    /// </summary>
    public class CMqCensusSessionClass : CMqCenApp, CMqCensusSession
    {
        public bool Authenticate { get; set; }
    }
}

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>The session opened through the application object app (IMqCenApp.OpenSession)</summary>
        public MqCensusSessionCore(MqCenX20.IMqCenApp app)
        {
            MqCensusSessionCore opened = ((MqCenX20.CMqCenApp)app).Session;
            _cenSessionApp = app;
            _systemDataStore = opened._systemDataStore;
            _systemFolder = opened._systemFolder;
            _projects = opened._projects;
            UserName = opened.UserName;
        }
    }
}
