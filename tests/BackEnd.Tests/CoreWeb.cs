using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Owin;
using ServiceCensusCore.Controllers;

namespace BackEnd.Tests
{
    /// <summary>
    /// Runs a request to the web app (005) as MVC runs it: routing (the controllers' [Route] attributes, then
    /// {controller}/{action}/{id}, as Global.asax maps them), the MVC handler, action selection, filters, model binding
    /// from the query and a JSON body, and the result written to the response; with the app's OWIN pipeline around it
    /// when the test gives one, as its ASP.NET host runs it. The request's cookies and session are the test's.
    /// </summary>
    internal class CoreWeb : HttpContextBase
    {
        /// <summary>
        /// Built once, on first use. A second MapRoutes would fail, because RouteCollection throws
        /// on a second route named "Default". It also sets the process-wide RouteTable and
        /// ControllerBuilder.Current that every test shares.
        /// </summary>
        private static readonly RouteCollection Routes = MapRoutes();

        private readonly WebRequest _request;
        private readonly Reply _response = new Reply();
        private readonly SessionState _session;
        private readonly Hashtable _items = new Hashtable();

        private CoreWeb(string url, string json, SessionState session)
        {
            // Splits at the first '?' only, so any later '?' stays part of the query.
            string[] parts = url.Split(new[] { '?' }, 2);
            // A null json makes the request a GET and any other value a POST. An empty string
            // gives a POST whose ContentType is empty.
            _request = new WebRequest(this, json == null ? "GET" : "POST", parts[0], parts.Length > 1 ? parts[1] : "", json);
            // With no session given, each call gets a fresh one. Tests pass the same instance to
            // keep values across calls.
            _session = session ?? new SessionState();
            // A GenericIdentity with an empty name is not authenticated, so the user is anonymous
            // until the pipeline replaces User.
            User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
        }

        /// <summary>
        /// Outside ASP.NET, MapMvcAttributeRoutes finds no controllers (it asks ASP.NET's BuildManager): MVC's own mapper
        /// is given the web app's controllers, and the controller factory finds them by name
        /// </summary>
        private static RouteCollection MapRoutes()
        {
            RouteCollection routes = RouteTable.Routes;
            Type[] controllers = typeof(ServiceCoreController).Assembly.GetTypes().Where(t => typeof(Controller).IsAssignableFrom(t)).ToArray();
            // AttributeRoutingMapper is internal to MVC, so it is reached by reflection. It is
            // looked up by name and parameter types, so if it is missing, the type initializer
            // fails and every test that touches Routes fails.
            typeof(Controller).Assembly.GetType("System.Web.Mvc.Routing.AttributeRoutingMapper")
                .GetMethod("MapAttributeRoutes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(RouteCollection), typeof(IEnumerable<Type>) }, null)
                .Invoke(null, new object[] { routes, controllers });
            // Added after the attribute routes so that they match first. There is no controller
            // default, so a path without a controller segment matches no route here.
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            ControllerBuilder.Current.SetControllerFactory(new Factory(controllers));
            // The JSON serializer reads its settings once, from the web configuration while a request is current
            MqUtilsNET.VNString.JSON_Serialize("");
            return routes;
        }

        /// <summary>A request to the url, through the app's pipeline when given; HttpContext.Current is set to it (on 127.0.0.1) when the action reads it</summary>
        public static Reply Call(string url, string json = null, AppBuilder app = null, SessionState session = null, bool current = false, params HttpCookie[] cookies)
        {
            CoreWeb context = new CoreWeb(url, json, session);
            foreach (HttpCookie cookie in cookies)
                context._request.Cookies.Add(cookie);
            if (current)
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1" + url.Split('?')[0], context._request.QueryString.ToString()), new HttpResponse(new StringWriter()));
            try
            {
                // MVC runs only when there is no pipeline or when its Invoke returns false.
                if (app == null || !app.Invoke(context))
                    new MvcRun(new RequestContext(context, Routes.GetRouteData(context))).Run(context);
                // Runs whether or not the pipeline answered the request itself.
                app?.OnSendingHeaders(context);
            }
            finally
            {
                // Cleared even when current was false, so a context left by a failing call never
                // leaks into the next test.
                HttpContext.Current = null;
            }
            return context._response;
        }

        /// <summary>
        /// Signs the user in as a browser does: the url's 401 is challenged with the address of the app's sign-in page,
        /// which is given the user name. Its reply sends back to the url with the sign-in cookie.
        /// </summary>
        public static Reply SignIn(AppBuilder app, string url, string userName)
        {
            // The name is appended with '&', so the challenge's RedirectLocation must already
            // carry a query.
            return Call(Call(url, app: app).RedirectLocation + "&UserName=" + HttpUtility.UrlEncode(userName), app: app);
        }

        /// <summary>
        /// Runs the action method of the controller for a request to the url without MVC's filters (an OutputCache filter
        /// needs ASP.NET's own request), and then its result
        /// </summary>
        public static Reply Action<T>(T controller, string url, Func<T, ActionResult> action, SessionState session) where T : Controller
        {
            // Always a GET with no body. Route data comes from the url, so the url must match a
            // route for the action's parameters.
            CoreWeb context = new CoreWeb(url, null, session);
            controller.ControllerContext = new ControllerContext(context, Routes.GetRouteData(context), controller);
            action(controller).ExecuteResult(controller.ControllerContext);
            return context._response;
        }

        private class MvcRun : MvcHandler
        {
            public MvcRun(RequestContext requestContext) : base(requestContext)
            {
            }

            /// <summary>Runs the request as ASP.NET runs MVC's handler (asynchronously, for async actions) and waits for its end</summary>
            public void Run(HttpContextBase context)
            {
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    // The callback sets the event once the handler has finished, including for
                    // async actions.
                    IAsyncResult result = BeginProcessRequest(context, r => done.Set(), null);
                    done.WaitOne();
                    // Called after the wait, so an exception from the action surfaces here.
                    EndProcessRequest(result);
                }
            }
        }

        private class Factory : DefaultControllerFactory
        {
            private readonly Type[] _controllers;

            public Factory(Type[] controllers)
            {
                _controllers = controllers;
            }

            protected override Type GetControllerType(RequestContext requestContext, string controllerName)
            {
                // Matching is case-insensitive and adds "Controller", so "home" finds
                // HomeController. Among same-named controllers in different namespaces, the first
                // in assembly order wins.
                return _controllers.FirstOrDefault(t => t.Name.Equals(controllerName + "Controller", StringComparison.OrdinalIgnoreCase)) ?? base.GetControllerType(requestContext, controllerName);
            }
        }

        public override HttpRequestBase Request { get { return _request; } }
        public override HttpResponseBase Response { get { return _response; } }
        public override HttpSessionStateBase Session { get { return _session; } }
        public override IDictionary Items { get { return _items; } }
        public override IPrincipal User { get; set; }

        public override object GetService(Type serviceType)
        {
            // The context offers no services to whoever asks.
            return null;
        }

        private class WebRequest : HttpRequestBase
        {
            private readonly HttpContextBase _context;
            private readonly string _method;
            private readonly string _path;
            private readonly string _rawQuery;
            private readonly NameValueCollection _query;
            private readonly byte[] _body;
            private readonly HttpCookieCollection _cookies = new HttpCookieCollection();

            public WebRequest(HttpContextBase context, string method, string path, string query, string json)
            {
                _context = context;
                _method = method;
                _rawQuery = query;
                _path = path;
                _query = HttpUtility.ParseQueryString(query);
                _body = Encoding.UTF8.GetBytes(json ?? "");
            }

            public override string HttpMethod { get { return _method; } }
            public override NameValueCollection QueryString { get { return _query; } }
            /// <summary>
            /// Each get returns a new empty collection, so anything added to Form, Headers or
            /// ServerVariables is lost.
            /// </summary>
            public override NameValueCollection Form { get { return new NameValueCollection(); } }
            public override NameValueCollection Headers { get { return new NameValueCollection(); } }
            public override NameValueCollection ServerVariables { get { return new NameValueCollection(); } }
            public override HttpFileCollectionBase Files { get { return new NoFiles(); } }
            public override UnvalidatedRequestValuesBase Unvalidated { get { return new Unvalidated(this); } }
            public override HttpCookieCollection Cookies { get { return _cookies; } }
            /// <summary>
            /// The setter is ignored. MVC's JSON value provider reads the body only for an
            /// application/json content type, so a GET binds from the query alone.
            /// </summary>
            public override string ContentType { get { return _body.Length > 0 ? "application/json" : ""; } set { } }
            /// <summary>
            /// A new stream on each get, so the body can be read again from the start.
            /// </summary>
            public override Stream InputStream { get { return new MemoryStream(_body); } }
            /// <summary>
            /// Routing reads this path, which must start with '/': "/Home/Index" gives
            /// "~/Home/Index".
            /// </summary>
            public override string AppRelativeCurrentExecutionFilePath { get { return "~" + _path; } }
            public override string PathInfo { get { return ""; } }
            public override string ApplicationPath { get { return "/"; } }
            public override string RawUrl { get { return _path + (_rawQuery.Length > 0 ? "?" + _rawQuery : ""); } }
            /// <summary>
            /// Holds the path only; the query is not part of it.
            /// </summary>
            public override Uri Url { get { return new Uri("http://127.0.0.1" + _path); } }
            /// <summary>
            /// Follows the context's User, which the pipeline may replace.
            /// </summary>
            public override bool IsAuthenticated { get { return _context.User.Identity.IsAuthenticated; } }

            public override void ValidateInput()
            {
            }
        }

        private class NoFiles : HttpFileCollectionBase
        {
            public override string[] AllKeys { get { return new string[0]; } }
            public override int Count { get { return 0; } }
        }

        private class Unvalidated : UnvalidatedRequestValuesBase
        {
            private readonly HttpRequestBase _request;

            public Unvalidated(HttpRequestBase request)
            {
                _request = request;
            }

            public override NameValueCollection QueryString { get { return _request.QueryString; } }
            public override NameValueCollection Form { get { return _request.Form; } }
        }

        /// <summary>What the action wrote: status, redirect, content type and body</summary>
        public class Reply : HttpResponseBase
        {
            private readonly StringWriter _text = new StringWriter();
            private readonly MemoryStream _bytes = new MemoryStream();

            public override int StatusCode { get; set; } = 200;
            public override string RedirectLocation { get; set; }
            public override string ContentType { get; set; }
            public override Encoding ContentEncoding { get; set; }
            public override TextWriter Output { get { return _text; } }
            public override Stream OutputStream { get { return _bytes; } }
            /// <summary>
            /// Only the two members below are overridden. Any other cache call throws
            /// NotImplementedException from HttpCachePolicyBase, as do the members not overridden
            /// in these request, response and session classes.
            /// </summary>
            public override HttpCachePolicyBase Cache { get { return new Policy(); } }
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public string Text { get { return _text.ToString(); } }
            public byte[] Bytes { get { return _bytes.ToArray(); } }

            /// <summary>
            /// Text and Bytes are kept apart: Write goes to Text, and whatever is written to
            /// OutputStream goes to Bytes.
            /// </summary>
            public override void Write(string s)
            {
                _text.Write(s);
            }

            public override void Redirect(string url, bool endResponse)
            {
                // endResponse is ignored, and the action goes on after a redirect.
                StatusCode = 302;
                RedirectLocation = url;
            }

            /// <summary>
            /// Paths come back unchanged, with no cookieless session added.
            /// </summary>
            public override string ApplyAppPathModifier(string virtualPath)
            {
                return virtualPath;
            }

            /// <summary>
            /// Headers are dropped, so a Reply never holds them.
            /// </summary>
            public override void AppendHeader(string name, string value)
            {
            }
        }

        private class Policy : HttpCachePolicyBase
        {
            public override void SetProxyMaxAge(TimeSpan delta)
            {
            }

            public override void AddValidationCallback(HttpCacheValidateHandler handler, object data)
            {
            }
        }

        /// <summary>The ASP.NET session of a browser: kept across calls when a test passes the same one</summary>
        public class SessionState : HttpSessionStateBase
        {
            private readonly Hashtable _values = new Hashtable();

            public override object this[string name]
            {
                get { return _values[name]; }
                set { _values[name] = value; }
            }
        }
    }
}
