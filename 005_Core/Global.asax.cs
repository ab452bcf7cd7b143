using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.Owin.Host.SystemWeb;

namespace ServiceCensusCore
{
    /// <summary>
    /// MvcApplication: the start of the web app under ASP.NET: the routes of its controllers (their [Route] attributes,
    /// then {controller}/{action}/{id}) and its OWIN Startup, which sets up the pipeline that the OWIN host runs.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            new Startup().Configuration(OwinHttpModule.App);
        }
    }
}
