/*
 * Signs users in through an external claims identity, reports whether that sign-in is switched on
 * and whether the request is authenticated, and signs users out. GetIdentity copies the claims of
 * the already authenticated user into an ExternalLogonInfo and hands it to ExternalLogon.
 * ExternalLogon then decides where the browser goes next. The class-level Authorize attribute
 * means every action needs an authenticated user, except the two marked AllowAnonymous.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.Configuration;
using Microsoft.Owin.Security.Notifications;
using Microsoft.IdentityModel.Protocols;
using CyneZo;
using System.IdentityModel.Claims;
using System.Security.Claims;

namespace ServiceCensusCore.Controllers
{
    [System.Web.Mvc.Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";
        public const string USER_NAME_PARAMETER = "UserName";

        public RedirectResult GetIdentity()
        {
            // Stays empty if GetDefaultLogonURL throws, so the redirect in that case goes to an
            // empty URL.
            string redirURL = "";
            try
            {
                var owinContext = HttpContext.GetOwinContext();

                redirURL = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);

                ClaimsIdentity claimsIdentity = User.Identity as ClaimsIdentity;
                ViewBag.Name = claimsIdentity?.FindFirst("name")?.Value;

                ExternalLogonInfo logonInfo = new ExternalLogonInfo();
                // The claim lookups use null-conditionals, so a non-claims identity or a missing
                // Name claim leaves UserName null instead of throwing.
                logonInfo.UserName = claimsIdentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value;
                ViewBag.Username = logonInfo.UserName;

                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.Verbose);
                ViewBag.Subject = claimsIdentity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;


                ExternalLogon extLogon = new ExternalLogon(Request);

                string sRedirect;
                // SignIn reports success through its return value and the target through
                // sRedirect. The target is appended to the default logon URL only on success;
                // otherwise the user goes to the bare default URL.
                if ( extLogon.SignIn(logonInfo, out sRedirect) )
                {
                    redirURL += sRedirect;
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return Redirect(redirURL);
        }

        [System.Web.Mvc.AllowAnonymous]
        public bool IsEnabled()
        {
            bool retVal = false;
            try
            {
                // IfNullL turns the stored AzureAuth setting into a number. Only exactly 1 enables
                // the feature, so 0 or 2 both give false, and so does any exception.
                int iMode = MqCenUtils.IfNullL(GlobalVariables.Variables[ConfigurationItemManager.Setting.AzureAuth.ToString()]);
                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + iMode, MqEventLog.EventLogLevel.Verbose);

                retVal = iMode == 1;
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return retVal;
        }

        [System.Web.Mvc.AllowAnonymous]
        public bool IsAuthenticated()
        {
            // Marked AllowAnonymous so that unauthenticated callers get false instead of being
            // sent to the authentication challenge.
            return HttpContext.Request.IsAuthenticated;

        }

        public void LogOut()
        {

            var cookies = HttpContext.GetOwinContext().Request.Cookies;

            // Signs out of every authentication type the OWIN pipeline has registered, not a fixed
            // list.
            HttpContext.GetOwinContext().Authentication.SignOut(
                HttpContext.GetOwinContext().Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());
          }


        public string GetUser()
        {
            return HttpContext.GetOwinContext().Authentication.User.Identity.Name;
        }
    }

}
