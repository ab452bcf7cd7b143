using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Owin;

namespace ServiceCensusCore
{
    /// <summary>
    /// MvcApplication: the start of the web app under ASP.NET: the routes of its controllers (their [Route] attributes,
    /// then {controller}/{action}/{id}) and its OWIN Startup.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            new Startup().Configuration(new AppBuilder());
        }
    }
}
