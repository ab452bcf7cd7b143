/*
 * Returns the SQL text of a choice-list query for a project named in the query string. A trusted
 * service session opens the project. The choice table comes from field FID when that field has a
 * choice-table data store; otherwise it is built from the TBL and DS parameters. ChoiceListQuery
 * builds the statement from the request's query string, the ASP.NET session, the project, the
 * table and a shared list of default context queries. Any failure, or having no table, returns an
 * empty string.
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
    public class VNChoicesController : Controller
    {
        /// <summary>
        /// Static, so one list is shared by every request and passed into each ChoiceListQueryInfo
        /// for the life of the application domain.
        /// </summary>
        private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();

        [System.Web.Mvc.AllowAnonymous]
        public string GetSQL()
        {
            string sReturn = "";
            
            try
            {
                MqCensusSessionCore sessionCore = new global::MqCenCore.MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (sessionCore.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_TICKET_PLACEHOLDER"))
                {
                    int projectID = 0;
                    // Returns false only if reading or converting Proj throws; the converted id,
                    // whatever it is, is then handed to OpenProject.
                    if (ResolveProjectFromURL(ref projectID))
                    {
                        VNProject censusProj = sessionCore.OpenProject(projectID);

                        ChoiceTable choiceTable = null;
                        Field fld = null;
                        // A missing FID, or any value of 0 or less, skips the field lookup and
                        // goes straight to the query-string table.
                        int fieldID = MqCenUtils.IfNullL(Request.QueryString.Get("FID"));

                        if (fieldID > 0)
                        {
                            fld = censusProj.Fields.GetField(fieldID);
                            // A field whose choice table has data store type None is treated as
                            // having no table, so the TBL and DS parameters are used instead.
                            if ((fld != null) && (fld.ChoiceTable_DSType == VNDataStore.DataStoreType.None))
                            {
                                fld = null;
                            }
                        }

                        if (fld != null)
                        {
                            choiceTable = new ChoiceTable(fld, censusProj.VNDataStores);
                        }
                        else
                        {
                            choiceTable = LoadChoiceTableFromQS(censusProj);
                        }

                        if (choiceTable != null)
                        {
                            sReturn = GetSQLForChoiceTable(sessionCore, censusProj, choiceTable);
                        }

                        censusProj.Close();
                    }
                    sessionCore.CloseSession();
                }
                else
                {
                    MqEventLog.LogWarning("Failed to open session");
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return sReturn;
        }


        private bool ResolveProjectFromURL(ref int projectID)
        {
            bool retVal = false;
            try
            {
                projectID = MqCenUtils.IfNullL( Request.QueryString.Get("Proj"));
                retVal = true;
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return retVal;
        }

        private ChoiceTable LoadChoiceTableFromQS(VNProject proj)
        {
            ChoiceTable choiceTable = null;

            try
            {
                string tbl = MqCenUtils.IfNull(Request.QueryString.Get("TBL"));
                // The converted DS number is cast directly to the enum, so it must equal a
                // DataStoreType member's numeric value.
                VNDataStore.DataStoreType ds = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(Request.QueryString.Get("DS"));

                // An empty TBL returns null, and GetSQL then returns an empty string.
                if (tbl != "")
                {
                    choiceTable = new ChoiceTable(tbl, ds, proj.VNDataStores);
                }
            }
            catch ( Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return choiceTable;
        }

        private string GetSQLForChoiceTable(MqCensusSessionCore cenSession, VNProject proj, ChoiceTable choiceTable)
        {
            string sReturn = "";

            try
            {
                ChoiceListQuery clq = new ChoiceListQuery();

                // Passes the whole query string and the ASP.NET session, so ChoiceListQuery can
                // read further request parameters beyond those used here.
                ChoiceListQueryInfo options = new ChoiceListQueryInfo(Request.QueryString, Session, cenSession, proj, choiceTable, _defaultContextQueries);
                SQLStatement sql = clq.GetSQL(options);

                if (sql != null)
                {
                    // A null statement from GetSQL leaves the result as an empty string.
                    sReturn = sql.GetSQL();
                }

            }
            catch ( Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return sReturn;
        }

    }
}
