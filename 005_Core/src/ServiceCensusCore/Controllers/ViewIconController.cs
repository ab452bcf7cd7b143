/*
 * Serves the display picture of a view as an image response. One MqCensusSessionCore is kept in
 * the ASP.NET session under "VecSessionCore" and reused across requests; a trusted one is opened
 * on the first request. DisplayPic resolves the picture, falling back to the shared default icons.
 * The picture is then streamed from disk, redirected to, or replaced by a fixed default icon. The
 * browser caches each answer for an hour.
 */
using MqUtilsNET;
using ADODB;
using CyneZo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using System.IO;
using MqCenCore;
using System.Web.Services;
using System.Web.UI;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Class for retrieving an image for transparent view from the "Icon or Display Pic" field 
    /// on view definition.
    /// </summary>
    public class ViewIconController : Controller
    {
        
        /// <summary>
        /// Stores the default census project view icons.
        /// </summary>
        private static List<ViewDisplayPic> _defaultViewIcons = new List<ViewDisplayPic>();
        
        /// <summary>
        /// The client caches the response for 3600 seconds, with a separate entry for each id and
        /// project pair.
        /// </summary>
        [OutputCache(Duration = 3600, VaryByParam = "id;project", Location = OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)]
        public ActionResult GetImage(int project, int id)
        {
            ActionResult result;
            // Default icon, used when no picture resolves, when the resolved path is empty, or
            // after any exception.
            string redirectUrl = "/connect/theme/images/images/sliconrec.png";

            try
            {
                MqCensusSessionCore sessionCore;
                // The session is created once per ASP.NET session; later requests cast and reuse
                // the stored object.
                if (Session["VecSessionCore"] == null)
                {
                    sessionCore = new global::MqCenCore.MqCensusSessionCore();
                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    sessionCore.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_TICKET_PLACEHOLDER");
                    Session["VecSessionCore"] = sessionCore;
                }
                else
                {
                    sessionCore = (MqCensusSessionCore)Session["VecSessionCore"];
                }

                VNProject censusProj = sessionCore.Projects.Get(project);
                censusProj.Open();
                
                // The view id comes from the "View" query parameter, separate from the project and
                // id action parameters.
                int viewId = MqCenUtils.IfNullL( Request.QueryString.Get("View") );
                DisplayPic viewPic = new DisplayPic(censusProj, id, viewId, _defaultViewIcons);
                ViewDisplayPic vdp = viewPic.Get();
                
                if (vdp != null)
                {
                    if (vdp.PathType == DisplayPic.PathType.File)
                    {
                        byte[] imageData = System.IO.File.ReadAllBytes(vdp.Path);
                        result = File(imageData, "image/*");
                    }
                    else if (vdp.Path != "")
                    {
                        result = Redirect(vdp.Path);
                    }
                    else
                    {
                        result = Redirect(redirectUrl);
                    }
                }
                else
                {
                    result = Redirect(redirectUrl);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                result = Redirect(redirectUrl);
                // Clears the stored session so that the next request opens a fresh trusted session
                // instead of reusing this one.
                Session["VecSessionCore"] = null;
            }

            return result;
        }
    }
}
