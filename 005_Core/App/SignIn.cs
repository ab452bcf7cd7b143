// The web app's sign-in hand-offs (ExternalLogon) and the Google authorization flow of its G Suite jobs
// (Google.Apis.Sample.MVC4, Google's MVC sample, over the served Google.Apis.Auth).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using CyneZo;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// ExternalLogon: signs a user that an outside service (Azure AD, Google) identified in to the census web app: when
    /// the system has an account of the user (by user name, e-mail or external ID), a new logon token of the account
    /// (tblLogonTokens), which the census logon (/connect/logon.asp) takes as its query value Token.
    /// </summary>
    public class ExternalLogon
    {
        public ExternalLogon(HttpRequestBase request)
        {
        }

        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return "/connect/logon.asp";
        }

        public bool SignIn(ExternalLogonInfo info, out string redirectSuffix)
        {
            redirectSuffix = "";
            MqCensusSessionCore session = null;
            try
            {
                if (!string.IsNullOrEmpty(info.UserName))
                {
                    session = CenSessionFactory.CreateNew();
                    UserAccount account = new UserAccountCollection(session).FirstWithAnyKey(info.UserName);
                    if (account == null)
                    {
                        MqEventLog.LogWarning("ExternalLogon.SignIn, No account of the user " + info.UserName);
                        return false;
                    }
                    string token = Guid.NewGuid().ToString("N");
                    session.DataStore(VNDataStore.DataStoreType.cenSystemDB).ExecuteNonQuery("INSERT INTO [tblLogonTokens] ([tToken], [tUserName], [nAuthenticationID]) VALUES ('"
                        + token + "', " + VNString.SurroundSingleQuote(account.Name.Replace("'", "''")) + ", " + info.UserAccount.AuthenticationID + ")");
                    redirectSuffix = "?" + LogonURL.GetQS("", "", "", token, "");
                    return true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                session?.CloseSession();
            }
            return false;
        }
    }

    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
        public ExternalUserAccount UserAccount { get; } = new ExternalUserAccount();
    }

    public class ExternalUserAccount
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureURL { get; set; }
        public string ExternalID { get; set; }
        public int AuthenticationID { get; set; }
        public string[] Groups { get; set; }
    }

    public partial class GoogleDataConverter
    {
        private MqCensusSessionCore _session;
    }
}

namespace GSuiteAPI
{
    /// <summary>SessionGsuite: the Google authorization entries of the web app (key and JSON value)</summary>
    public static class SessionGsuite
    {
        public static List<Item> Credentials { get; set; }
    }

    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace Google.Apis.Sample.MVC4
{
    public static class AuthResources
    {
        public static AppFlowMetadata AppFlowMetadata { get; set; }
    }

    /// <summary>
    /// AppFlowMetadata: the Google authorization flow of a client ID and secret, with the scopes of the Directory API
    /// calls, keeping its tokens in GSuiteDataStore; the user of a browser is kept in its ASP.NET session.
    /// </summary>
    public class AppFlowMetadata
    {
        public AppFlowMetadata(string clientID, string clientSecret)
        {
            Flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = clientSecret },
                Scopes = new[] { "https://www.googleapis.com/auth/admin.directory.device.chromeos", "https://www.googleapis.com/auth/admin.directory.customer.readonly",
                    "https://www.googleapis.com/auth/admin.directory.domain.readonly", "https://www.googleapis.com/auth/admin.directory.user.readonly" },
                DataStore = new GSuiteDataStore()
            });
        }

        public IAuthorizationCodeFlow Flow { get; }

        public string AuthCallback
        {
            get { return "/AuthCallback/IndexAsync"; }
        }

        public string GetUserId(Controller controller)
        {
            if (controller.Session["user"] == null)
                controller.Session["user"] = Guid.NewGuid();
            return controller.Session["user"].ToString();
        }
    }

    /// <summary>
    /// AuthorizationCodeMvcApp (Google.Apis.Auth.Mvc, not served): the authorization of the controller's user: the
    /// credential of the token stored for the user, or else the address of Google's consent page
    /// </summary>
    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        private readonly string _userID;

        public AuthorizationCodeMvcApp(Controller controller, AppFlowMetadata flowData)
            : base(flowData.Flow, new Uri(controller.Request.Url, flowData.AuthCallback).ToString(), controller.Request.Url.ToString())
        {
            _userID = flowData.GetUserId(controller);
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return AuthorizeAsync(_userID, taskCancellationToken);
        }
    }
}

namespace MqCenCore.WebRequestEntity
{
    public class RequestSetDevicesOU
    {
        public List<string> Devices { get; set; }
        public string OU { get; set; }
    }
}
