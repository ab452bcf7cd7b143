// The types that the web app's G Suite and Azure AD sign-in jobs name, declared so that the web app builds; the sign-in
// itself (ExternalLogon) and the Google authorization flow (AuthorizationCodeMvcApp) do nothing yet.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using MqCenCore;

namespace ServiceCensusCore
{
    /// <summary>
    /// ExternalLogon: signs a user that an outside service (Azure AD, Google) identified in to the census web app.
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

    /// <summary>
    /// OrganizationCollection: the organizations the system is linked to.
    /// </summary>
    public class OrganizationCollection
    {
        public OrganizationCollection(MqCensusSessionCore session)
        {
        }

        public UserAccount FindFromMemberEmail(string email)
        {
            return null;
        }

        public int Create(OrganizationAccount organization)
        {
            return 0;
        }
    }

    public class OrganizationAccount
    {
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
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

    /// <summary>AppFlowMetadata: the Google authorization flow of a client ID and secret</summary>
    public class AppFlowMetadata
    {
        public AppFlowMetadata(string clientID, string clientSecret)
        {
        }
    }

    public class AuthorizationCodeMvcApp
    {
        public AuthorizationCodeMvcApp(Controller controller, AppFlowMetadata flowData)
        {
        }

        public Task<AuthorizationCodeWebApp.AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return Task.FromResult(new AuthorizationCodeWebApp.AuthResult());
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
