using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using CyneZo;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// ContextQuery: a query that limits a choice list to the context of the record being edited.
    /// </summary>
    public class ContextQuery
    {
    }

    public class ChoiceListQueryInfo
    {
        public ChoiceListQueryInfo(NameValueCollection queryString, HttpSessionStateBase session, MqCensusSessionCore cenSession, VNProject project, ChoiceTable choiceTable, List<ContextQuery> defaultContextQueries)
        {
            ChoiceTable = choiceTable;
        }

        public ChoiceTable ChoiceTable { get; private set; }
    }

    /// <summary>
    /// ChoiceListQuery: the SQL that lists the values of a choice table, their ID and name, by name (or by their
    /// order when the table keeps one) and within the table's condition.
    /// </summary>
    public class ChoiceListQuery
    {
        /// <summary>The SQL of the choice list; null when the choice table is not defined</summary>
        public SQLStatement GetSQL(ChoiceListQueryInfo options)
        {
            ChoiceTable table = options.ChoiceTable;
            if (string.IsNullOrEmpty(table.SourceTableName))
                return null;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(new[] { table.IDField, table.NameField }, table.SourceTableName);
            sql.AndToAllWhere(table.Where);
            sql.Sort(table.CustomOrder ? "nChoiceID" : table.NameField);
            return sql.GetSQL();
        }
    }

    /// <summary>
    /// VNIssueFinder: finds the records (issues) of the projects of a session by where they are.
    /// </summary>
    public class VNIssueFinder
    {
        private MqCensusSessionCore _session;

        public void Initialize(MqCenX20.IMqCenApp cenSessionApp)
        {
            _session = ((MqCenX20.CMqCenApp)cenSessionApp).Session;
        }

        /// <summary>The IDs of the records of the request's project whose Location is the request's</summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            VNProject project = _session.OpenProject(request.ProjectName);
            Field location = project.Fields.GetField(Asset.DtsFields.Location);
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select("nID", location.Table);
            sql.AddEqualCondition(location.Name, request.LocationID);
            sql.Sort("nID");
            int[] ids = project.VNDataStores.Get((int)location.TableDSType).Execute_GetIDs(sql) ?? new int[0];
            return new OperationResult<FindIdResponse> { Result = true, Data = new FindIdResponse { IdCollection = ids.ToList() } };
        }
    }

    /// <summary>
    /// MqIssueManager: the records (issues) of the project that the session works on (the one it last opened by name).
    /// </summary>
    public class MqIssueManager
    {
        private readonly MqCensusSessionCore _session;

        public MqIssueManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The values the record holds for the fields of the record string "fieldID=value;...", in the same form</summary>
        public string GetInfo(int recordID, string fieldValueIDs)
        {
            VNProject project = _session.CurrentProject;
            DtsRecord record = project.Records.GetRecord(recordID);
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (string pair in fieldValueIDs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Field field = project.Fields.GetField(MqCenUtils.IfNullL(pair.Substring(0, pair.IndexOf('='))));
                values.Add(field, record.GetFieldValue(field));
            }
            return values.ToStringIDs();
        }
    }
}
