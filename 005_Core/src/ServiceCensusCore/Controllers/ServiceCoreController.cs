/*
 * Provides authorized endpoints that read and change records of census projects chosen by name.
 * They stamp audit dates on records found by location, update or read field values, delete and
 * confirm record batches, and return query results as JSON. Each action opens its own
 * MqCensusSessionCore, either as a trusted session through the service logon info file or through
 * CenSessionFactory. It then opens the named project, works on it and closes the session.
 * Exceptions are logged and turned into an OperationResult with Result false and an ExceptionId
 * error code; GetList instead answers with HTTP 500 and the exception message.
 */
using System;
using MqUtilsNET;
using System.Web.Mvc;
using MqCenCore;
using Entities;
using Entities.Common;
using System.Data;
using ServiceCensusCore.RequestEntities;
using System.Collections.Generic;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class ServiceCoreController : Controller
    {
        #region Constructors

        /// <summary>
        /// Limit passed to VNDataTable.ToJSON by GetList when serializing query results.
        /// </summary>
        const int MAX_RECORDS_LIST = 500;

        [Route("Resources/FindRecordsByLocation")]
        [HttpPost, Authorize]
        public ActionResult FindRecordsByLocation(Entities.Request.FindIdRequest request)
        {

            Entities.Common.OperationResult<Entities.Response.FindIdResponse> result = new Entities.Common.OperationResult<Entities.Response.FindIdResponse>();
            Dictionary<string, string> processedRecordIDs = new Dictionary<string, string>();
            MqCensusSessionCore session = null;
            try
            {
                // Invalid requests never open a session. They return Result false with the
                // validation messages under InvalidParameters.
                if (request.Validate().IsOk)
                {
                    session = new MqCensusSessionCore();

                    // The trusted session runs as request.UserName but takes its session file from
                    // the service logon info file.
                    VNLogonInfoFile vnLif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    // If the trusted session cannot be opened, nothing is searched or updated and
                    // result keeps its initial state.
                    if (session.OpenTrustedSession(request.UserName, vnLif.CenSessionFile, "YOUR_TRUSTED_SESSION_KEY"))
                    {
                        VNProject proj = session.OpenProject(request.ProjectName);

                        FieldValueCollection fvc = new FieldValueCollection(proj);
                        // Only inventory-template projects are handled. For other templates the
                        // finder is never called and result stays as constructed.
                        if (proj.TemplateID == VNProject.ProjTemplate.ptInventory)
                        {
                            // One collection, with LastAudit set to the current time, is reused
                            // for every matched record, so all of them get the same timestamp.
                            fvc.Add(Asset.DtsFields.LastAudit, DateTime.Now);


                            VNIssueFinder locationDeviceFinder = new VNIssueFinder();

                            locationDeviceFinder.Initialize(session.CenSessionApp);


                            // The finder's result replaces result, so its Data.IdCollection
                            // decides which records get stamped and is also what the caller
                            // receives.
                            result = locationDeviceFinder.FindRecordByLocation(request);

                            foreach (object RID in result.Data.IdCollection)
                            {
                                // IDs come back as objects and are converted with IfNullL before
                                // the record lookup.
                                DtsRecord record = proj.Records.GetRecord(MqCenUtils.IfNullL(RID));

                                record.Update(fvc);
                            }

                        }

                    }


                    session.CloseSession();
                }
                else
                {
                    result.Result = false;
                    result.ErrorCodes =  HelpersTools.GetErrorCode(ErrorId.InvalidParameters, request.Validate().Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ExceptionId, ex.Message);
            }



            return Json(result, JsonRequestBehavior.AllowGet);


        }

        [Route("Resources/UpdateFields")]
        [HttpPost, Authorize]
        public Entities.Common.OperationResult UpdateFields(Entities.RecordFieldsRequest request)
        {

            Entities.Common.OperationResult result = new Entities.Common.OperationResult();
            MqCensusSessionCore session = null;
            try
            {
                // An invalid request returns the initial OperationResult without an error code and
                // without opening a session.
                if (request.Validate().IsOk)
                {
                    session = new MqCensusSessionCore();

                    VNLogonInfoFile vnLif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (session.OpenTrustedSession(request.UserName, vnLif.CenSessionFile, "YOUR_TRUSTED_SESSION_KEY"))
                    {
                        VNProject proj = session.OpenProject(request.ProjectName);

                        DtsRecord rec = proj.Records.GetRecord(request.RecordId);

                        // The request's field values are added to the collection returned by the
                        // record's GetNewFieldValues. The combined collection goes to Update,
                        // whose return value becomes Result.
                        FieldValueCollection additionalFields = rec.GetNewFieldValues();
                        additionalFields.Add(request.fieldValues);

                        result.Result = rec.Update(additionalFields);
                    }

                    session.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ExceptionId, ex.Message);
            }
            return result;
        }

        [Route("Resources/GetConfigurationSettings")]
        [HttpPost, Authorize]
        public Entities.Common.OperationResult<string> GetConfigurationSettings(Entities.RecordFieldsRequest request)
        {

            Entities.Common.OperationResult<string> result = new Entities.Common.OperationResult<string>();
            MqCensusSessionCore session = null;
            try
            {
                if (request.Validate().IsOk)
                {
                    // Uses the factory session, not a trusted session for request.UserName.
                    session = CenSessionFactory.CreateNew(); ;
                    VNProject proj = session.OpenProject(request.ProjectName);
                    FieldValueCollection fvc = new FieldValueCollection(proj);
                    DtsRecord rec = proj.Records.GetRecord(request.RecordId);
                    MqIssueManager mimgr = new MqIssueManager(session);
                    // The requested fields serve only as IDs. ToStringIDs turns them into the
                    // string that MqIssueManager.GetInfo takes for this record, and GetInfo's
                    // string becomes Data.
                    fvc.Add(request.fieldValues);
                    result.Data = mimgr.GetInfo(request.RecordId, fvc.ToStringIDs());

                    session.CloseSession();
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ExceptionId, ex.Message);
            }

            return result;
        }

        [HttpPost, Authorize]
        public Entities.Common.OperationResult<string> DeleteBatch(DtsRecordBatchRequest request)
        {
            Entities.Common.OperationResult<string> result = new Entities.Common.OperationResult<string>();
            MqCensusSessionCore session = null;
            try
            {
                // The audit entry is written before the delete runs, so it is logged even when the
                // delete then fails.
                MqEventLog.LogInformation("ServiceCoreController.DeleteBatch, Deleting records from Project:" + request.Project + "\n Deleted by user:" + request.UserID + "\nRecords to delete:" + request.RecordIDs, MqEventLog.EventLogLevel.elAuditOK);
                session = CenSessionFactory.CreateNew(); ;
                VNProject proj = session.OpenProject(request.Project);
                // All listed IDs are deleted in one call on the named project.
                proj.Records.Delete(request.RecordIDs);

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ExceptionId, ex.Message);
            }

            return result;
        }

        [HttpPost, Authorize]
        public Entities.Common.OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            Entities.Common.OperationResult<string> result = new Entities.Common.OperationResult<string>();

            MqCensusSessionCore session = null;
            try
            {
                MqEventLog.LogInformation("ServiceCoreController.UserConfirmation, Confirming records of Project:" + request.Project + " by user:" + request.UserID + "\nRecords to confirm:" + request.RecordIDs, MqEventLog.EventLogLevel.elAuditOK);
                session = CenSessionFactory.CreateNew(); ;
                VNProject proj = session.OpenProject(request.Project);

                // Only inventory projects are stamped. For other templates Result is left as
                // constructed.
                if (proj.TemplateID == VNProject.ProjTemplate.ptInventory)
                {
                    FieldValueCollection fvc = new FieldValueCollection(proj);
                    // LastAudit and User_Confirmation get the same current time, applied to every
                    // listed record by a single batch Update.
                    fvc.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                    fvc.Add(Asset.DtsFields.User_Confirmation, DateTime.Now);
                    proj.Records.Update(request.RecordIDs, fvc);
                    result.Result = true;
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ExceptionId, ex.Message);
            }

            return result;
        }

        [HttpGet, Authorize]
        public ActionResult GetList(string project, ServiceCensusCore.RequestEntities.GetListRequest request)
        {
            string result = "";

            MqCensusSessionCore session = null;
            try
            {
                MqEventLog.LogInformation("ServiceCoreController.GetList, Getting list for Project:" + project + "\nRequest:" + request.ToString(), MqEventLog.EventLogLevel.elAuditOK);
                session = CenSessionFactory.CreateNew();
                VNProject proj = session.OpenProject(project);
                // An unknown QueryID yields an empty string with the normal status code.
                if (proj.Queries.Exists(request.QueryID))
                {
                    SLQueryInfo queryInfo = new SLQueryInfo();
                    queryInfo.QueryID = request.QueryID;
                    queryInfo.LayoutID = request.LayoutID;

                    // A FieldTemplate of 0 is treated as unset and replaced by AliasOnly before
                    // the cast to the enum.
                    if (request.FieldTemplate == 0)
                        request.FieldTemplate = (int)MqQueryEngine.FieldAliasTemplateEnum.AliasOnly; //Alias only template
                    DataTable results = proj.Records.Get(queryInfo, (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate);


                    MqEventLog.LogInformation("ServiceCoreController.GetList, Returning list with:" + results.Rows.Count + " records.", MqEventLog.EventLogLevel.elAuditOK);
                    VNDataTable vnResult = new VNDataTable(results);
                    // The table is wrapped in VNDataTable and serialized to JSON, with
                    // MAX_RECORDS_LIST passed as the limit.
                    result = vnResult.ToJSON(MAX_RECORDS_LIST);
                }
                session.CloseSession();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                session?.CloseSession();
                // On error the response carries status 500 and a plain-text body holding the
                // exception message instead of JSON.
                Response.StatusCode = 500;
                result = ex.Message;
            }

            return Content(result);
        }
        #endregion
    }
}
