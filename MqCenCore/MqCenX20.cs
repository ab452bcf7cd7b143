using System;
using System.Collections.Generic;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqCenX20
{
    /// <summary>
    /// CMqProject: the product's COM project object, written as a plain class over a VNProject.
    /// </summary>
    public partial class CMqProject
    {
        internal CMqProject(VNProject project)
        {
            ID = project.ID;
            Record = new CMqRecordsMgr(project);
            _project = project;
        }

        public int ID { get; private set; }

        public CMqRecordsMgr Record { get; private set; }
    }

    /// <summary>
    /// CMqRecordsMgr: adds and updates records of a project from a record string "fieldID=value;fieldID=value"
    /// (values as VNString.PropStringEncode writes them), in the table of the project's main fields.
    /// </summary>
    public class CMqRecordsMgr
    {
        private readonly VNProject _project;

        internal CMqRecordsMgr(VNProject project)
        {
            _project = project;
        }

        /// <summary>Adds a record and returns its new ID; 0 when it could not be added</summary>
        public int Add(ref string strRecordInformation, ref bool blnUrlDecode, bool blnConvertFieldValuesToUTF16ForSave = false)
        {
            try
            {
                DBTable table = new DBTable(_project.MainDataStore, _project.MainTable);
                int newID = table.GetMax("nID", "") + 1;
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Start_Insert(_project.MainTable);
                sql.AddInsertField("nID", newID);
                foreach (KeyValuePair<Field, string> value in Parse(strRecordInformation, blnUrlDecode))
                    sql.AddInsertField(value.Key.Name, value.Value.Replace("'", "''"));
                sql.FinishInsert();
                _project.MainDataStore.ExecuteNonQuery(sql);
                return table.RecordExists(newID, "nID") ? newID : 0;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>Updates the given fields of a record; true when the record was updated</summary>
        public bool Update(ref string strRecordInformation, ref int lngRecordID, ref bool blnUrlDecode, bool blnConvertFieldValuesToUTF16ForSave = false)
        {
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Start_Update(_project.MainTable);
                foreach (KeyValuePair<Field, string> value in Parse(strRecordInformation, blnUrlDecode))
                    sql.AddUpdateSet(value.Key.Name, value.Value.Replace("'", "''"));
                sql.AddEqualCondition("nID", lngRecordID);
                return _project.MainDataStore.ExecuteNonQuery(sql) == 1;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        private List<KeyValuePair<Field, string>> Parse(string recordInformation, bool urlDecode)
        {
            List<KeyValuePair<Field, string>> values = new List<KeyValuePair<Field, string>>();
            foreach (string pair in recordInformation.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                Field field = _project.Fields.GetField(MqCenUtils.IfNullL(pair.Substring(0, equals)));
                if (field == null)
                    throw new MqException("CMqRecordsMgr, no field " + pair.Substring(0, equals) + " in project " + _project.Name);
                string value = pair.Substring(equals + 1);
                values.Add(new KeyValuePair<Field, string>(field, Uri.UnescapeDataString(value)));
            }
            return values;
        }
    }
}
