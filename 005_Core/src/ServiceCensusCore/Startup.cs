/*
 * Configures the OWIN application at start-up. It opens a trusted census session from the service
 * logon info file and uses it to set up Azure and Google authentication and the default culture.
 * It then registers an OAuth authorization server at /token that issues bearer tokens valid for
 * one day, adds bearer authentication, and closes the session. Any exception is logged, and the
 * session is closed if it was created.
 */
using Entities;
using MqCenCore;
using Microsoft.Owin.Security.OAuth;
using MqUtilsNET;
using Owin;
using System;
using System.Data.OleDb;
using System.Web.Http;
using CyneZo;

namespace ServiceCensusCore
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            MqCensusSessionCore session = null;
            try
            {
                session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                // Setup continues only when the trusted session opens; on false nothing further is
                // configured and no exception is raised.
                bool ok = session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER");

                if (ok)
                {

                    MSAzureClient azureClient = new MSAzureClient();
                    azureClient.ConfigureAuthentication(app, session);

                    GSuiteAPI.GSuiteClient googleClient = new GSuiteAPI.GSuiteClient();
                    googleClient.ConfigureAuthentication(session);

                    InitDefaultCulture(session);

                    OAuthAuthorizationServerOptions OAuthServerOptions = new OAuthAuthorizationServerOptions
                    {
                        // Tokens are only issued over HTTPS
                        AllowInsecureHttp = false,
                        TokenEndpointPath = new Microsoft.Owin.PathString("/token"),
                        AccessTokenExpireTimeSpan = TimeSpan.FromDays(1),
                        Provider = new AuthorizationProvider()
                    };

                    // OAuth 2.0 Bearer Access Token Generation
                    app.UseOAuthAuthorizationServer(OAuthServerOptions);
                    app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

                    HttpConfiguration httpConfig = new HttpConfiguration();
                    WebApiConfig.Register(httpConfig);

                    // Closed once every configuration step above has run.
                    session.CloseSession();
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                // session is still null when the MqCensusSessionCore constructor itself threw,
                // hence the null-conditional call.
                session?.CloseSession();
            }


        }

        private void InitDefaultCulture(MqCensusSessionCore session)
        {
            // Set the default web API culture for this session.
            string langCulture = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.DefaultLanguageLCID);
            // A missing or empty DefaultLanguageLCID setting falls back to the English culture
            // code. The chosen code is stored globally under the setting's name.
            if (string.IsNullOrEmpty(langCulture))
            {
                langCulture = Localization.GetCultureCode(LocalizedLanguage.English);
            }

            GlobalVariables.Set(ConfigurationItemManager.Setting.DefaultLanguageLCID.ToString(), langCulture);
        }
        
    }
}
