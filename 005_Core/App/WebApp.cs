using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Web.Http;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using MqCenCore;
using MqUtilsNET;
using Owin;

namespace ServiceCensusCore
{
    /// <summary>
    /// CenSessionFactory: opens the trusted session of the service's logon (PelsaVik\Service\CenService.xml).
    /// </summary>
    public static class CenSessionFactory
    {
        public static MqCensusSessionCore CreateNew()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                throw new MqException("The session of the service could not be opened");
            return session;
        }
    }

    /// <summary>
    /// GlobalVariables: the values the web app keeps for every request (the settings read at its start, ...); a key
    /// that was never set has none.
    /// </summary>
    public static class GlobalVariables
    {
        public static Hashtable Variables { get; } = Hashtable.Synchronized(new Hashtable());

        public static string Get(string key)
        {
            return MqCenUtils.IfNull(Variables[key]);
        }

        public static void Set(string key, object value)
        {
            Variables[key] = value;
        }
    }

    /// <summary>The languages of the product, by their LCID</summary>
    public enum LocalizedLanguage
    {
        English = 1033
    }

    /// <summary>
    /// Localization: the culture names of the product's languages. The culture of an edition of the product carries
    /// the edition after an underscore ("es-ES_EDU").
    /// </summary>
    public static class Localization
    {
        public static string GetCultureCode(LocalizedLanguage language)
        {
            return new CultureInfo((int)language).Name;
        }

        public static string RemoveEdition(string culture)
        {
            return MqCenUtils.IfNull(culture).Split('_')[0];
        }
    }

    public static class URI
    {
        /// <summary>The parts of a path joined by single slashes</summary>
        public static string Combine(params string[] parts)
        {
            return string.Join("/", parts.Select((p, i) => i == 0 ? MqCenUtils.IfNull(p).TrimEnd('/') : MqCenUtils.IfNull(p).Trim('/')));
        }
    }

    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional });
        }
    }

    /// <summary>
    /// AuthorizationProvider: the provider of the bearer tokens that the OAuth server at /token issues (a sign-in
    /// service: the OWIN stand-in issues none).
    /// </summary>
    public class AuthorizationProvider : OAuthAuthorizationServerProvider
    {
    }

    /// <summary>
    /// MSAzureClient: the Azure AD sign-in of the web app, set up on its OWIN pipeline when the setting AzureAuth is 1
    /// (kept for MSAuth's IsEnabled): sign-in cookies and OpenID Connect with the tenant and client of the Azure AD
    /// import rule.
    /// </summary>
    public class MSAzureClient
    {
        public void ConfigureAuthentication(IAppBuilder app, MqCensusSessionCore session)
        {
            try
            {
                int azureAuth = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.AzureAuth));
                GlobalVariables.Set(ConfigurationItemManager.Setting.AzureAuth.ToString(), azureAuth);
                ImportRule rule = ImportRuleCollection.GetFirst<ImportRule>(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.MicrosoftAzure, session);
                if (azureAuth == 1 && rule != null)
                {
                    app.UseCookieAuthentication(new CookieAuthenticationOptions());
                    app.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions { ClientId = rule.ClientID, Authority = "https://login.microsoftonline.com/" + rule.TenantID });
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
