/*
 * Exposes MVC endpoints that link the census core to the Google directory. ChomeOSDevicesToXML
 * imports devices into the inventory project, UpdateDevicesOU and DisableDevices push changes
 * back, and LogOn completes an external sign-in. Each directory action creates its own census
 * session through CenSessionFactory. It then asks a new GSuiteAPI.GSuiteClient to open the
 * directory service with that session and this controller, and acts only when the returned
 * StandardResponse has Result true. Failures reach the caller as a failure JSON, a redirect or a
 * StandardResponse that starts out pointing at the NotEnabled page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Admin.Directory.directory_v1.Data;
using System.Threading.Tasks;
using MqUtilsNET;
using MqCenCore;
using System.Collections;
using MqCenCore.WebRequestEntity;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    public class GSuiteController : Controller
    {
        #region Global Constants
        const string ApplicationName = "VIZOR";
        /// <summary>
        /// Query-string key read in ChomeOSDevicesToXML. A true value skips the directory
        /// connection and the device import.
        /// </summary>
        const string QRY_STR_SIMULATION_MODE = "sim";
        #endregion
        #region Public Method

        [HttpPost]
        public async Task<ActionResult> MobileDevicesToXML(string userName)
        {

            IList<MobileDevice> sheetListFiltered = null;
            try
            {
                // Replies with a fixed success JSON, allowed for GET, telling the caller the
                // window can now be closed.
                return Json(new
                {
                    Result = true,
                    Message = "Now you can close this window"
                }, JsonRequestBehavior.AllowGet);
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        [HttpGet]
        async public Task<ActionResult> ChomeOSDevicesToXML()
        {
            // Default reply, returned unchanged in simulation mode or when the catch block runs: a
            // failure JSON with Redirect false.
            ActionResult redirectReferrer = Json(new
            {
                Result = false,
                Redirect = false,
                Message = "Problems synchronizing devices. See event log for more information."
            }, JsonRequestBehavior.AllowGet);
            MqCensusSessionCore session = null;

            try
            {
                MqEventLog.LogInformation("GSuite.ChomeOSDevicesToXML, Starting synchronization with GSuite.", MqEventLog.EventLogLevel.elAuditOK);
                session = CenSessionFactory.CreateNew();
                // Initial response pointing at the NotEnabled page. It is overwritten by
                // OpenDirectoryService's result before it is read.
                RequestResponseEntities.StandardResponse response = new RequestResponseEntities.StandardResponse()
                {
                    Result = false,
                    Redirect = "/connect/GSuite/NotEnabled.htm",
                    Message = "Problems synchronizing devices. See event log for more information."
                };

                // Converts the sim query value to a flag. When it is true, all Google calls are
                // skipped and the default failure JSON is returned.
                Boolean SIM_MODE = MqCenUtils.IfNullBoolean(Request.QueryString[QRY_STR_SIMULATION_MODE]);
                
                //Skip google authorization in simulation mode
                if (SIM_MODE == false)
                {
                    GSuiteAPI.GSuiteClient client = new GSuiteAPI.GSuiteClient();
                    // Opening the directory needs both the session and this controller. The
                    // response tells whether the import can go ahead or which URL to redirect to.
                    response = await client.OpenDirectoryService(session, this);

                    if (response.Result)
                    {
                        // Devices are imported into the inventory-template project of the same
                        // session. The browser then goes to IndexAsync to show the view.
                        client.ImportDevices(session.OpenProject(VNProject.ProjTemplate.ptInventory));
                        redirectReferrer = RedirectToAction("IndexAsync", "GSuite");
                    }
                    else
                    {
                        redirectReferrer = Redirect(response.Redirect);
                    }
                }

                // Closed here on the normal path. The catch closes it after an exception.
                session.CloseSession();
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                // session is still null if CreateNew threw, hence the null-conditional call.
                session?.CloseSession();
            }

            return redirectReferrer;
        }

        public RedirectResult LogOn()
        {

            String redirectURL = "";
            try
            {
                // The default logon URL is the base redirect target. A suffix from a successful
                // sign-in is appended to it.
                redirectURL = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);
                MqEventLog.LogInformation("Redirect to:" + redirectURL, MqEventLog.EventLogLevel.elAuditOK);
                GSuiteAPI.GSuiteClient api = new GSuiteAPI.GSuiteClient();
                ExternalLogonInfo externalLogonInfo = api.GetLogonInfo(Request);

                ExternalLogon externalLogon = new ExternalLogon(Request);
                string redirectSuffix;
                // SignIn uses the logon info the client read from the request. redirectSuffix is
                // appended only when SignIn returns true.
                if (externalLogon.SignIn(externalLogonInfo, out redirectSuffix))
                {
                    redirectURL += redirectSuffix;
                }

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }

            return Redirect(redirectURL);
        }


        [HttpGet]
        public ActionResult IndexAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Renders the default view. The cancellation token is not consulted.
                return View();
            }
            catch (Exception e)
            {

                throw e;
            }
        }

        /// <summary>
        /// This function assign GSuite OU to devices
        /// </summary>
        /// <returns></returns>
        /// 
        [HttpPost]
        async public Task<StandardResponse> UpdateDevicesOU(RequestSetDevicesOU request)
        {
            // Initial reply, replaced by OpenDirectoryService's response. If that call throws, the
            // exception propagates after the finally closes the session.
            RequestResponseEntities.StandardResponse response = new RequestResponseEntities.StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };

            // Created outside the try, so a failure here escapes without reaching the finally.
            MqCensusSessionCore session = CenSessionFactory.CreateNew();
            GSuiteAPI.GSuiteClient client = new GSuiteAPI.GSuiteClient();

            try
            {
                response = await client.OpenDirectoryService(session, this);

                if (response.Result)
                {
                    MqEventLog.LogInformation("Directory Service opened, setting devices:" + request.Devices + " to OU:" + request.OU, MqEventLog.EventLogLevel.elAuditOK);
                    // Reset so that a successful directory open alone does not report success. If
                    // UpdateDevicesOU returns false, the reply keeps the Redirect and Message from
                    // OpenDirectoryService.
                    response.Result = false;

                    if (client.UpdateDevicesOU(request.Devices, request.OU) == true)
                    {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "OUs updated";
                    }
                }
            }
            finally
            {
                session.CloseSession();
            }
            return response;
        }


        /// <summary>
        /// This function disables GSuite devices
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<RequestResponseEntities.StandardResponse> DisableDevices(RequestSetDevicesOU request)
        {
            RequestResponseEntities.StandardResponse response = new RequestResponseEntities.StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };

            MqCensusSessionCore session = CenSessionFactory.CreateNew();
            GSuiteAPI.GSuiteClient client = new GSuiteAPI.GSuiteClient();

            try
            {
                response = await client.OpenDirectoryService(session, this);

                if (response.Result)
                {
                    MqEventLog.LogInformation("Directory Service opened, disabling devices:" + request.Devices, MqEventLog.EventLogLevel.elAuditOK);
                    response.Result = false;

                    // FindAll calls DisableDevice on every device and collects those that returned
                    // false, so each device is attempted even after an earlier failure. Success
                    // means none failed, which also holds for an empty Devices list.
                    if (request.Devices.FindAll(d => !client.DisableDevice(d)).Count == 0)
                    {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "OUs updated";
                    }
                }
            }
            finally
            {
                session.CloseSession();
            }
            return response;
        }


        #endregion
    }
}
