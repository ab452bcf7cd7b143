/*
 * Works out where to redirect a request that names a project, a token and a view. It opens a
 * trusted service session, resolves the view, and looks up the view sessions stored for the token.
 * If one matches the project and view it is used; otherwise a new one is created from the token's
 * first session. ViewSessionDispatcher then turns that session into the target URL. Any missing
 * input, failed lookup or exception leaves the target empty, and the request falls back to the
 * logon page with the query string attached. The session is closed in every case.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using CyneZo;
using ServiceCensusCore;

namespace ServiceCensusCore.Controllers
{
    public class URLDispatcherController : Controller
    {
        /// <summary>
        /// Fallback target when no view session URL is found. It already carries a query string, so
        /// extra parameters are appended with "&amp;".
        /// </summary>
        static string baseRedirURL = "/connect/logon.asp?UD=1";

        public RedirectResult Index()
        {
            return Redirect(GetRedirectURL());
        }

        private string GetRedirectURL()
        {
            string s4SQLURL = "";
            string sRetURL = "";
            MqCensusSessionCore sessionCore = null;

            try
            {
                // Built first with empty project, view, token and issue so that an early failure
                // still passes the incoming query string to the fallback. For example, with no
                // project the result is baseRedirURL + "&" + this string.
                sRetURL = LogonURL.GetQS(Request.QueryString.ToString(), "", "", "", "");

                // An empty project name stops processing here and leads straight to the fallback.
                string projectName = LogonURL.GetProject(Request);
                if (projectName != "")
                {
                    string token = Token.Get(Request);
                    if (token != "")
                    {
                        sessionCore = new MqCensusSessionCore();
                        VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        // The session is opened with the service account from the logon info file,
                        // not the caller's identity.
                        if (sessionCore.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_TICKET_PLACEHOLDER"))
                        {
                            
                            string viewName = "";
                            // Returns the view id and fills viewName by reference; an id of 0 or
                            // less means no usable view.
                            int viewID = LogonURL.GetView(sessionCore, Request, ref viewName);
                            if (viewID > 0)
                            {
                                // Rebuilt with the resolved project, view, token and issue, so any
                                // fallback from here on carries them too.
                                sRetURL = LogonURL.GetQS(Request.QueryString.ToString(), projectName, viewName, token, LogonURL.GetIssue(Request).ToString());

                                ViewSessionMgr vsMgr = new ViewSessionMgr(sessionCore);

                                List<ViewSession> lViewSessions = vsMgr.Find(token);
                                if (lViewSessions != null)
                                {
                                    if (lViewSessions.Count > 0)
                                    {
                                          
                                        // Both the project name and the numeric view id must
                                        // match; Find returns null when none does.
                                        ViewSession viewSession = lViewSessions.Find(x => x.Project == projectName && x.View == viewID);

                                        ViewSessionDispatcher dispatcher = new ViewSessionDispatcher(sessionCore, System.Web.HttpContext.Current.Request);
                                        if (viewSession != null)
                                        {
                                            s4SQLURL = dispatcher.URL(viewSession, sRetURL);
                                        }
                                        else
                                        {
                                            // With no match, a new view session is created from
                                            // the token's first session; a null result leaves the
                                            // URL empty and the request falls back.
                                            ViewSession vsFirst = vsMgr.Create(lViewSessions[0]);
                                            if (vsFirst != null)
                                            {
                                                s4SQLURL = dispatcher.URL(vsFirst, sRetURL);
                                            }
                                            else
                                            {
                                                MqEventLog.LogWarning("URLDispatcher - Failed to create a new view for getting the URL");
                                            }
                                        }

                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("URLDispatcher - Sessions count = 0 for token " + token, MqEventLog.EventLogLevel.Verbose);
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogWarning("URLDispatcher - no sessions found for token " + token, MqEventLog.EventLogLevel.Verbose);
                                }

                            }
                            else
                            {
                                MqEventLog.LogWarning("URLDispatcher - No view received", MqEventLog.EventLogLevel.Verbose);
                            }
                            
                        }
                        else
                        {
                            MqEventLog.LogWarning("URLDispatcher - Unable to open the trusted session");
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("URLDispatcher - No token received", MqEventLog.EventLogLevel.Verbose);
                    }
                }
                else
                {
                    MqEventLog.LogWarning("URLDispatcher - No project received", MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            finally
            {
                // The null-conditional is needed because the session is only created after the
                // project and token checks pass. The finally block closes it on success, on every
                // failure branch and after exceptions.
                sessionCore?.CloseSession();
            }

            // s4SQLURL is still empty after any failing branch or caught exception, so every one
            // of those paths ends up at baseRedirURL.
            if (s4SQLURL == "")
            {
                s4SQLURL = baseRedirURL;
                if (sRetURL != "")
                {
                    s4SQLURL += "&" + sRetURL;
                }
            }

            return s4SQLURL;
        }


    }

}
