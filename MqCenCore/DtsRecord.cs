/*
 * Reads and writes single fields of one project record. GetFieldValue queries the field's column
 * in its table by nID, straight from the field's own data store. Writes go through a
 * FieldValueCollection made by GetNewFieldValues for the same project: Add fills it, ToStringIDs
 * turns it into an ID-keyed record string, and Update hands that string to the project's record
 * layer with decoding turned on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// DtsRecord: one record of a project (a row of the table of its fields, keyed by nID).
    /// </summary>
    public partial class DtsRecord
    {
        public DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public VNProject Project { get; private set; }
        public int ID { get; protected set; }

        public object GetFieldValue(Field field)
        {
            // A null field reads as null without querying any store.
            if (field == null)
                return null;
            return Project.VNDataStores.Get((int)field.TableDSType).ExecuteScalar("SELECT " + MqCenUtils.BracketString(field.Name) + " FROM " + MqCenUtils.BracketString(field.Table) + " WHERE [nID] = " + ID);
        }

        public FieldValueCollection GetNewFieldValues()
        {
            return new FieldValueCollection(Project);
        }

        public bool Update(FieldValueCollection values)
        {
            // The record layer's Update takes its arguments by ref, so the string, ID and decode
            // flag are put in locals first. urlDecode is true because ToStringIDs encodes every
            // value.
            string info = values.ToStringIDs();
            int id = ID;
            bool urlDecode = true;
            return Project.MqProject.Record.Update(ref info, ref id, ref urlDecode);
        }
    }

    /// <summary>
    /// FieldValueCollection: values of fields of a project, written as the record string "id=value;id=value"
    /// (values URL encoded, dates as yyyy-MM-dd HH:mm:ss, booleans as 1/0).
    /// </summary>
    public partial class FieldValueCollection
    {
        private readonly VNProject _project;
        private readonly List<KeyValuePair<Field, object>> _values = new List<KeyValuePair<Field, object>>();

        public FieldValueCollection(VNProject project)
        {
            _project = project;
        }

        public void Add(Field field, object value)
        {
            if (field == null)
                throw new MqException("FieldValueCollection.Add, the field is not in the project " + _project.Name);
            // Values are replaced by field ID, so the last Add for a field wins: adding LastRun
            // twice leaves only the second value in the record string.
            _values.RemoveAll(v => v.Key.ID == field.ID);
            _values.Add(new KeyValuePair<Field, object>(field, value));
        }

        public void Add(DeclaredDtsField field, string value)
        {
            Add(_project.Fields.GetField(field), value);
        }

        public string ToStringIDs()
        {
            return string.Join(";", _values.Select(v => v.Key.ID + "=" + VNString.PropStringEncode(ToText(v.Value))));
        }

        internal static string ToText(object value)
        {
            // Dates use a fixed invariant format, so the text never depends on the machine's
            // locale. Booleans become 1 or 0, anything else its invariant string, and null becomes
            // an empty string.
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
