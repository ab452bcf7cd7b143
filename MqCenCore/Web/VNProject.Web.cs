using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>The project the session works on: the one it last opened by name</summary>
        public VNProject CurrentProject { get; private set; }

        public VNProject OpenProject(string projectName)
        {
            VNProject project = Projects.Get(projectName);
            if (project == null)
                throw new MqException("There is no project " + projectName);
            return CurrentProject = OpenProject(project);
        }

        /// <summary>The data store of the type: the system database itself (cenSystemDB) or one of the whole system's</summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return type == VNDataStore.DataStoreType.cenSystemDB ? _systemDataStore : GetDataStores(0).Get((int)type);
        }
    }

    public partial class ProjectCollection
    {
        public VNProject Get(string projectName)
        {
            return _projects.FirstOrDefault(p => String.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class VNProject
    {
        public RecordCollection Records
        {
            get { return new RecordCollection(this); }
        }

        public QueryCollection Queries
        {
            get { return new QueryCollection(this); }
        }

        /// <summary>Runs the SQL on the project's records database</summary>
        public DataSet ExecuteQuery(string sql)
        {
            return MainDataStore.ExecuteQuery(sql);
        }

        internal VNDataStore DefinitionsDataStore
        {
            get { return VNDataStores.Get((int)VNDataStore.DataStoreType.cenDef); }
        }
    }

    /// <summary>
    /// RecordCollection: the records of a project.
    /// </summary>
    public partial class RecordCollection
    {
        private readonly VNProject _project;

        public RecordCollection(VNProject project)
        {
            _project = project;
        }

        public DtsRecord GetRecord(int id)
        {
            return new DtsRecord(_project, id);
        }

        public void Delete(int[] ids)
        {
            if (ids != null && ids.Length > 0)
                _project.MainDataStore.ExecuteNonQuery("DELETE FROM " + MqCenUtils.BracketString(_project.MainTable) + " WHERE [nID] IN (" + string.Join(", ", ids) + ")");
        }

        /// <summary>Gives every record the values; true when each one was updated</summary>
        public bool Update(int[] ids, FieldValueCollection values)
        {
            return ids.Count(id => GetRecord(id).Update(values)) == ids.Length;
        }

        /// <summary>The records that the saved query finds, with the nID and the fields of the layout, in order of nID</summary>
        public DataTable Get(SLQueryInfo queryInfo, MqQueryEngine.FieldAliasTemplateEnum template)
        {
            VNDataStore definitions = _project.DefinitionsDataStore;
            string where = MqCenUtils.IfNull(definitions.ExecuteScalar("SELECT [tWhere] FROM [tblQueries] WHERE [nID] = " + queryInfo.QueryID));
            List<string> columns = new List<string> { "[nID]" };
            foreach (DataRow row in definitions.ExecuteQuery("SELECT [nFieldID] FROM [tblLayoutFields] WHERE [nLayoutID] = " + queryInfo.LayoutID + " ORDER BY [nOrder]").Tables[0].Rows)
            {
                Field field = _project.Fields.GetField(MqCenUtils.IfNullL(row["nFieldID"]));
                columns.Add(MqCenUtils.BracketString(field.Name) + (template == MqQueryEngine.FieldAliasTemplateEnum.AliasOnly ? " AS " + MqCenUtils.BracketString(field.Caption) : ""));
            }
            return _project.MainDataStore.ExecuteQuery("SELECT " + string.Join(", ", columns) + " FROM " + MqCenUtils.BracketString(_project.MainTable)
                + (where == "" ? "" : " WHERE " + where) + " ORDER BY [nID]").Tables[0];
        }
    }

    /// <summary>
    /// QueryCollection: the saved queries of a project (tblQueries of its definitions).
    /// </summary>
    public partial class QueryCollection
    {
        private readonly VNProject _project;

        public QueryCollection(VNProject project)
        {
            _project = project;
        }

        public bool Exists(int queryID)
        {
            return MqCenUtils.IfNullL(_project.DefinitionsDataStore.ExecuteScalar("SELECT COUNT(*) FROM [tblQueries] WHERE [nID] = " + queryID)) > 0;
        }
    }

    /// <summary>
    /// SLQueryInfo: a saved query and the layout to list its records with.
    /// </summary>
    public partial class SLQueryInfo
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
    }

    public partial class MqQueryEngine
    {
        /// <summary>How the columns of a list are named: by field name, or by the field's caption (its alias) only</summary>
        public enum FieldAliasTemplateEnum
        {
            FieldName = 1,
            AliasOnly = 3
        }
    }

    public partial class FieldValueCollection
    {
        public void Add(DeclaredDtsField field, DateTime value)
        {
            Add(_project.Fields.GetField(field), value);
        }

        /// <summary>Adds the values of a record string "fieldID=value;fieldID=value", the values URL encoded</summary>
        public void Add(string recordInformation)
        {
            foreach (string pair in (recordInformation ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                Add(_project.Fields.GetField(MqCenUtils.IfNullL(pair.Substring(0, pair.IndexOf('=')))), Uri.UnescapeDataString(pair.Substring(pair.IndexOf('=') + 1)));
        }
    }

    /// <summary>
    /// Asset: the fields of the assets of the Inventory project.
    /// </summary>
    public partial class Asset
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(0, "LastAudit");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(0, "User_Confirmation");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(0, "Location");
        }
    }
}
