/*
 * Serves anonymous requests that fill a web view's XML template with data for one record. GetData
 * reads the record ID and the Proj and View query values and opens a trusted session with the
 * service logon info. GetDataXML then builds the view, gets its SQL from GetDataSQL, runs it and
 * replaces each [column] token in the template with the first row's escaped value. GetDataSQL
 * caches each view's SQL in the shared GlobalState.WebFieldSQLs list, locking the list around
 * every access. Any failure is logged and yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using System.Data;

namespace ServiceCensusCore.Controllers
{
    public class VNWebController : Controller
    {
        // GET: WebView
        [AllowAnonymous]
        public string GetData()
        {
            string xmlData = "";

            try
            {

                //Get ID from the QueryString
                int ID = MqCenUtils.IfNullL(Request.QueryString.Get("ID"));

                // Only positive IDs are served. Otherwise the empty string is returned without
                // opening a session.
                if (ID > 0)
                {
                    MqEventLog.LogInformation("ID received is" + ID);

                    MqCensusSessionCore session = new MqCensusSessionCore();

                    VNLogonInfoFile vnLif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (session.OpenTrustedSession(vnLif.User, vnLif.CenSessionFile, "YOUR_TRUSTED_SESSION_KEY"))
                    {
                        int projID = 0, viewID = 0;

                        if (ResolveViewFromURL(ref projID, ref viewID))
                        {
                            // The Proj value is cast to a project template, so the project is
                            // opened by template rather than by name.
                            VNProject proj = session.OpenProject((VNProject.ProjTemplate)projID);
                            xmlData = GetDataXML(ID, viewID, proj, session.DataStore(VNDataStore.DataStoreType.dstWeb));
                        }
                        else
                        {
                            MqEventLog.LogInformation("Unknown view");
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("Failed to open session");

                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return xmlData;


        }

        private bool ResolveViewFromURL(ref int projectID, ref int viewID)
        {
            bool result = false;
            try
            {
                //The QueryString must contain the project ID and View ID
                projectID = MqCenUtils.IfNullL(Request.QueryString.Get("Proj"));
                viewID = MqCenUtils.IfNullL(Request.QueryString.Get("View"));

                // True whenever both reads finish without throwing. The values are not
                // range-checked here.
                result = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;

        }

        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            string strRet = "";

            try
            {

                WebView view = new WebView(proj);
                view.ID = viewID;
                string strSQL = GetDataSQL(dsWeb, view, ID);
                if (strSQL != "")
                {
                    string vXML = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.waXMLData);
                    if (vXML != "")
                    {
                        DataSet ds = proj.ExecuteQuery(strSQL);
                        // Only the first row is used. A query with no tables or no rows leaves the
                        // result empty.
                        if (ds.Tables.Count > 0 && ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0] != null)
                        {
                            strRet = vXML;
                            foreach (DataColumn col in ds.Tables[0].Columns)
                            {
                                string fieldName = col.ColumnName;
                                string value = MqCenUtils.IfNull(ds.Tables[0].Rows[0][fieldName]);

                                // Columns with an empty name are skipped, so no "[]" token is
                                // replaced.
                                if (fieldName != "")
                                {
                                    // Each [ColumnName] token becomes the value escaped for XML.
                                    // For example, a value a<b is written into the template as
                                    // a&lt;b.
                                    strRet = strRet.Replace("[" + fieldName + "]", System.Security.SecurityElement.Escape(value));

                                }

                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return strRet;
        }

        private string GetDataSQL(VNDataStore dsWeb, WebView view, int ID)
        {
            string strRet = "";

            try
            {
                string strStoredFieldSQL = "";

                //Review the SQLWeb stored in memory:
                lock (GlobalState.WebFieldSQLs)
                {
                    // Exists and Find run under the same lock, so another request cannot change
                    // the list between the two calls.
                    if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                    {
                        strStoredFieldSQL = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                    }
                }


                // On a cache miss the SQL is read from the view's waSQLData attribute. An empty
                // attribute is not cached, so it is read again on the next request.
                if (strStoredFieldSQL == "")
                {
                    //(check in the template if SQL is stored in a [WebSQL]
                    strStoredFieldSQL = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.waSQLData);

                    //(store the storedFieldSQL in memory - user not requireed - both logged or not requires this information.
                    if (strStoredFieldSQL != "")
                    {
                        WebFieldSQL wfsql = new WebFieldSQL();
                        wfsql.ViewID = view.ID;
                        wfsql.SQL = strStoredFieldSQL;
                        lock (GlobalState.WebFieldSQLs)
                        {
                            GlobalState.WebFieldSQLs.Add(wfsql);
                        }
                    }
                }



                if (strStoredFieldSQL != "")
                {
                    // Every %1 in the SQL is replaced by the record ID. For example, with ID 42,
                    // "WHERE ID=%1" becomes "WHERE ID=42".
                    strRet = strStoredFieldSQL.Replace("%1", ID.ToString());
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return strRet;
        }
    }

    /// <summary>
    /// Cache entry pairing a view ID with the SQL text read from that view's attributes.
    /// </summary>
    public class WebFieldSQL
    {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    public static class GlobalState
    {

        /// <summary>
        /// Process-wide list shared by all requests through WebFieldSQLs.
        /// </summary>
        private static List<WebFieldSQL> _sqls = new List<WebFieldSQL>();

        public static List<WebFieldSQL> WebFieldSQLs
        {
            get
            {
                // Recreates the list if the field is null, so callers always get a list to lock on
                // and search.
                if (_sqls == null)
                {
                    _sqls = new List<WebFieldSQL>();
                }
                return _sqls;
            }
        }
    }

}
