/*
 * Redirects a view to its localization script for the configured default language. The language is
 * used both as a folder name and inside the file name.
 */
using MqCenCore;
using MqUtilsNET;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using CyneZo;
using ServiceCensusCore;

namespace ServiceCensusCore.Controllers
{
    public class ViewUIController : Controller
    {
        [System.Web.Mvc.HttpGet]
        public ActionResult GetResources(string view)
        {
            string language = GlobalVariables.Get(ConfigurationItemManager.Setting.DefaultLanguageLCID.ToString());
            // The same value from RemoveEdition is used for the folder and for the file name. For
            // a language value L, the file is "Resourcesv." + L + ".js" under the view's
            // localization/L path.
            language = Localization.RemoveEdition(language);

            return Redirect(URI.Combine("/connect",
                                                view,
                                                "localization",
                                                language,
                                                "Resourcesv." + language + ".js"
                                                ));
        }

    }
}
