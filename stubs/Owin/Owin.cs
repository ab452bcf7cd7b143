// Stand-in for OWIN and Katana (Owin, Microsoft.Owin, Microsoft.Owin.Security.*, Microsoft.Owin.Host.SystemWeb): the
// members the web app calls. Sign-in and token issuing are sign-in services: the app builder keeps the middleware that
// the app's Startup registers, each with its options, and runs none of it; the OWIN context of a request gives the
// ASP.NET request's user and cookies, and signing out leaves the request anonymous.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    /// <summary>The app's middleware, in the order registered, each with its arguments</summary>
    public class AppBuilder : IAppBuilder
    {
        public readonly List<KeyValuePair<object, object[]>> Middleware = new List<KeyValuePair<object, object[]>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Middleware.Add(new KeyValuePair<object, object[]>(middleware, args));
            return this;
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
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions options)
        {
            return app.Use(typeof(Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions), options);
        }
    }

    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(typeof(Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions), options);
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

    public interface IOwinRequest
    {
        IEnumerable<KeyValuePair<string, string>> Cookies { get; }
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IAuthenticationManager Authentication { get; }
    }

    /// <summary>The OWIN view of an ASP.NET request</summary>
    internal class OwinContext : IOwinContext, IOwinRequest, IAuthenticationManager
    {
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

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return Enumerable.Empty<AuthenticationDescription>();
        }

        public void SignOut(params string[] authenticationTypes)
        {
            _context.User = new ClaimsPrincipal(new ClaimsIdentity());
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        void SignOut(params string[] authenticationTypes);
    }

    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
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

    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerMiddleware
    {
    }

    public class OAuthBearerAuthenticationMiddleware
    {
    }
}

// The namespaces of the Azure AD sign-in's middleware, which the web app's MSAuthController imports
namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions
    {
        public string ClientId { get; set; }
        public string Authority { get; set; }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthenticationFailedNotification
    {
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
