// Stand-in for OWIN and Katana (Owin, Microsoft.Owin, Microsoft.Owin.Security.*, Microsoft.Owin.Host.SystemWeb): the
// members the web app calls, and the part of Microsoft.Owin.Host.SystemWeb that runs the app's middleware on each
// ASP.NET request. Of the middleware that ServiceCensusCore registers, the cookie signs requests in; OpenID Connect
// sends the challenge of a 401, instead of to the Azure AD authority (a sign-in service that can't be reached here), to
// a sign-in page of its own in the app, which takes a user name (no password: it stands in for Azure AD's own sign-in).
// The OAuth server at /token issues tokens over HTTPS only, which xsp4 doesn't serve here: it and the bearer tokens
// pass every request on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;

[assembly: PreApplicationStartMethod(typeof(Microsoft.Owin.Host.SystemWeb.OwinHttpModule), "Register")]

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    /// <summary>
    /// The app's middleware, in the order registered, each with its arguments, and the pipeline they make: each created
    /// from its type and arguments as it is registered
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        public readonly List<KeyValuePair<object, object[]>> Middleware = new List<KeyValuePair<object, object[]>>();
        private readonly List<OwinMiddleware> _pipeline = new List<OwinMiddleware>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Middleware.Add(new KeyValuePair<object, object[]>(middleware, args));
            _pipeline.Add((OwinMiddleware)Activator.CreateInstance((Type)middleware, args));
            return this;
        }

        /// <summary>Runs the middleware on a request before its handler; true when one of them answered the request</summary>
        public bool Invoke(HttpContextBase context)
        {
            context.Items[OwinContext.AppKey] = this;
            return _pipeline.Any(m => m.Invoke(context));
        }

        /// <summary>Runs the middleware on the response of a request, before it is sent</summary>
        public void OnSendingHeaders(HttpContextBase context)
        {
            foreach (OwinMiddleware middleware in _pipeline)
                middleware.OnSendingHeaders(context);
        }

        internal IEnumerable<AuthenticationMiddleware> Authentication
        {
            get { return _pipeline.OfType<AuthenticationMiddleware>(); }
        }
    }

    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), options);
        }
    }

    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(typeof(CookieAuthenticationMiddleware), options);
        }
    }

    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(OpenIdConnectAuthenticationMiddleware), options);
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
        }
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>A middleware of the pipeline: what it does with a request before its handler, and with its response</summary>
    public abstract class OwinMiddleware
    {
        /// <summary>True when the middleware answered the request itself</summary>
        public virtual bool Invoke(HttpContextBase context)
        {
            return false;
        }

        public virtual void OnSendingHeaders(HttpContextBase context)
        {
        }
    }

    public interface IOwinRequest
    {
        IEnumerable<KeyValuePair<string, string>> Cookies { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IAuthenticationManager Authentication { get; }
    }

    /// <summary>The OWIN view of an ASP.NET request: its cookies, its user, and the authentication middleware that ran on it</summary>
    internal class OwinContext : IOwinContext, IOwinRequest, IAuthenticationManager
    {
        public const string AppKey = "owin.App";

        private readonly HttpContextBase _context;

        public OwinContext(HttpContextBase context)
        {
            _context = context;
        }

        public IOwinRequest Request { get { return this; } }
        public IAuthenticationManager Authentication { get { return this; } }

        public IEnumerable<KeyValuePair<string, string>> Cookies
        {
            get { return _context.Request.Cookies.AllKeys.Select(k => new KeyValuePair<string, string>(k, _context.Request.Cookies[k].Value)); }
        }

        public ClaimsPrincipal User { get { return _context.User as ClaimsPrincipal; } }

        private IEnumerable<AuthenticationMiddleware> Middleware
        {
            get { return (_context.Items[AppKey] as global::Owin.AppBuilder)?.Authentication ?? Enumerable.Empty<AuthenticationMiddleware>(); }
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return Middleware.Select(m => new AuthenticationDescription { AuthenticationType = m.Options.AuthenticationType }).ToList();
        }

        public void SignIn(params ClaimsIdentity[] identities)
        {
            foreach (ClaimsIdentity identity in identities)
                foreach (AuthenticationMiddleware middleware in Middleware.Where(m => m.Options.AuthenticationType == identity.AuthenticationType))
                    middleware.SignIn(_context, identity);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            foreach (AuthenticationMiddleware middleware in Middleware.Where(m => authenticationTypes.Contains(m.Options.AuthenticationType)))
                middleware.SignOut(_context);
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }

    public class AuthenticationOptions
    {
        public AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; set; }
    }

    /// <summary>A middleware that signs requests in, of its options' authentication type</summary>
    public abstract class AuthenticationMiddleware : OwinMiddleware
    {
        protected AuthenticationMiddleware(AuthenticationOptions options)
        {
            Options = options;
        }

        public AuthenticationOptions Options { get; }

        public virtual void SignIn(HttpContextBase context, ClaimsIdentity identity)
        {
        }

        public virtual void SignOut(HttpContextBase context)
        {
        }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public interface IOAuthAuthorizationServerProvider
    {
    }

    public class OAuthAuthorizationServerProvider : IOAuthAuthorizationServerProvider
    {
    }

    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public System.TimeSpan AccessTokenExpireTimeSpan { get; set; }
        public IOAuthAuthorizationServerProvider Provider { get; set; }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base("Bearer")
        {
        }
    }

    /// <summary>The token server: it answers at its path over HTTPS only (AllowInsecureHttp false), so here it passes every request on</summary>
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        public OAuthAuthorizationServerMiddleware(OAuthAuthorizationServerOptions options)
        {
        }
    }

    /// <summary>The bearer tokens of the token server, which issues none here: it signs no request in</summary>
    public class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware
    {
        public OAuthBearerAuthenticationMiddleware(OAuthBearerAuthenticationOptions options) : base(options)
        {
        }
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base(CookieAuthenticationDefaults.AuthenticationType)
        {
            CookieName = ".AspNet." + CookieAuthenticationDefaults.AuthenticationType;
        }

        public string CookieName { get; set; }
    }

    /// <summary>
    /// The sign-in cookie: a request that carries it has the user that the sign-in gave it. The sign-ins are kept in
    /// memory (as with Katana's session store), the cookie holds the key of one; signing out ends it and removes the cookie.
    /// </summary>
    public class CookieAuthenticationMiddleware : AuthenticationMiddleware
    {
        private readonly ConcurrentDictionary<string, ClaimsIdentity> _signIns = new ConcurrentDictionary<string, ClaimsIdentity>();
        private readonly string _cookieName;

        public CookieAuthenticationMiddleware(CookieAuthenticationOptions options) : base(options)
        {
            _cookieName = options.CookieName;
        }

        public override bool Invoke(HttpContextBase context)
        {
            HttpCookie cookie = context.Request.Cookies[_cookieName];
            ClaimsIdentity identity;
            if (cookie != null && _signIns.TryGetValue(cookie.Value, out identity))
                context.User = new ClaimsPrincipal(identity);
            return false;
        }

        public override void SignIn(HttpContextBase context, ClaimsIdentity identity)
        {
            string key = Guid.NewGuid().ToString("N");
            _signIns[key] = identity;
            context.Response.Cookies.Add(new HttpCookie(_cookieName, key) { Path = "/", HttpOnly = true });
        }

        public override void SignOut(HttpContextBase context)
        {
            HttpCookie cookie = context.Request.Cookies[_cookieName];
            ClaimsIdentity identity;
            if (cookie != null)
                _signIns.TryRemove(cookie.Value, out identity);
            context.Response.Cookies.Add(new HttpCookie(_cookieName, "") { Path = "/", HttpOnly = true, Expires = new DateTime(1970, 1, 1) });
        }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect")
        {
        }

        public string ClientId { get; set; }
        public string Authority { get; set; }
    }

    /// <summary>
    /// OpenID Connect with Azure AD: the challenge of a 401 sends to the sign-in page at SignInPath, which stands in for
    /// the authority's. Given a user name (UserName), it signs the user in through the cookie with the claims of Azure
    /// AD's ID token that the app reads (name, the user name, the subject) and sends back to the page first asked for
    /// (ReturnUrl); without one it is a form that asks for it.
    /// </summary>
    public class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware
    {
        public const string SignInPath = "/signin-oidc";

        private const string Page = "<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>Sign in</h1><p>Azure AD (stand-in): tenant {0}, "
            + "application {1}</p><form method=\"post\" action=\"{2}\"><input type=\"hidden\" name=\"ReturnUrl\" value=\"{3}\"/>"
            + "<label>User name <input name=\"UserName\"/></label> <button type=\"submit\">Sign in</button></form></body></html>";

        private readonly OpenIdConnectAuthenticationOptions _options;

        public OpenIdConnectAuthenticationMiddleware(OpenIdConnectAuthenticationOptions options) : base(options)
        {
            _options = options;
        }

        private static string SignInURL(HttpRequestBase request)
        {
            return request.ApplicationPath.TrimEnd('/') + SignInPath;
        }

        public override bool Invoke(HttpContextBase context)
        {
            HttpRequestBase request = context.Request;
            if (!string.Equals(request.AppRelativeCurrentExecutionFilePath, "~" + SignInPath, StringComparison.OrdinalIgnoreCase))
                return false;
            string userName = request.Form["UserName"] ?? request.QueryString["UserName"];
            string returnURL = request.Form["ReturnUrl"] ?? request.QueryString["ReturnUrl"] ?? request.ApplicationPath;
            if (string.IsNullOrEmpty(userName))
            {
                context.Response.ContentType = "text/html";
                context.Response.Write(string.Format(Page, HttpUtility.HtmlEncode(_options.Authority.Split('/').Last()), HttpUtility.HtmlEncode(_options.ClientId),
                    SignInURL(request), HttpUtility.HtmlAttributeEncode(returnURL)));
            }
            else
            {
                context.GetOwinContext().Authentication.SignIn(new ClaimsIdentity(new[] { new Claim("name", userName), new Claim(ClaimTypes.Name, userName),
                    new Claim(ClaimTypes.NameIdentifier, userName) }, CookieAuthenticationDefaults.AuthenticationType));
                context.Response.Redirect(returnURL, false);
            }
            return true;
        }

        public override void OnSendingHeaders(HttpContextBase context)
        {
            if (context.Response.StatusCode == 401)
                context.Response.Redirect(SignInURL(context.Request) + "?ReturnUrl=" + HttpUtility.UrlEncode(context.Request.RawUrl), false);
        }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthenticationFailedNotification
    {
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// The host of the app's OWIN pipeline in ASP.NET, registered before the application starts: it runs the middleware
    /// of App, which the app's start configures, on each request: when ASP.NET authenticates the request (a middleware
    /// that answers the request ends it there), and at its end, before the response is sent.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        public static readonly global::Owin.AppBuilder App = new global::Owin.AppBuilder();

        public static void Register()
        {
            HttpApplication.RegisterModule(typeof(OwinHttpModule));
        }

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                if (App.Invoke(new HttpContextWrapper(application.Context)))
                    application.CompleteRequest();
            };
            application.EndRequest += (sender, e) => App.OnSendingHeaders(new HttpContextWrapper(application.Context));
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return new OwinContext(context);
        }
    }
}
