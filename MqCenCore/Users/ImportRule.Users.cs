using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// ImportRule: the settings of a user import (the outside system's address and sign-in, the mapping of its
    /// fields to user fields, default values) and the data of its last run (LastRun, Log and counters), read
    /// once from the rule's configuration item and kept in memory until the rules are saved.
    /// </summary>
    public partial class ImportRule
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(0, "Log");
            public static readonly DeclaredDtsField Errors = new DeclaredDtsField(0, "Errors");
            public static readonly DeclaredDtsField TotalAdded = new DeclaredDtsField(0, "TotalAdded");
            public static readonly DeclaredDtsField TotalImported = new DeclaredDtsField(0, "TotalImported");
            public static readonly DeclaredDtsField TotalSynchronized = new DeclaredDtsField(0, "TotalSynchronized");
            public static readonly DeclaredDtsField TotalToImport = new DeclaredDtsField(0, "TotalToImport");
        }

        private DataRow _data;
        private List<MappedField> _mappedFields;
        private List<DefaultValueField> _defaultValues;

        private DataRow Data
        {
            get
            {
                if (_data == null)
                {
                    Field itemType = Project.Fields.GetField(ConfigurationItem.DtsFields.ItemType);
                    _data = Project.VNDataStores.Get((int)itemType.TableDSType).ExecuteQuery("SELECT * FROM " + MqCenUtils.BracketString(itemType.Table) + " WHERE [nID] = " + ID).Tables[0].Rows[0];
                }
                return _data;
            }
        }

        public string ClientID { get { return VNDataRow.Get(Data, "ClientID"); } }
        public string SecretKey { get { return VNDataRow.Get(Data, "SecretKey"); } }
        public string ServiceURL { get { return VNDataRow.Get(Data, "ServiceURL"); } }
        public string TenantID { get { return VNDataRow.Get(Data, "TenantID"); } }
        /// <summary>The external field that holds the external ID of a user</summary>
        public string UniqueFields { get { return VNDataRow.Get(Data, "UniqueFields"); } }
        public int IntervalInHours { get { return VNDataRow.GetL(Data, "Interval"); } }
        public int ImportAuthType { get { return VNDataRow.GetL(Data, "ImportAuthType"); } }
        public DateTime LastRun { get { return MqCenUtils.IfNullDate(Data["LastRun"]); } }
        public string Log { get { return VNDataRow.Get(Data, "Log"); } set { Data["Log"] = value; } }
        public int Errors { get { return VNDataRow.GetL(Data, "Errors"); } set { Data["Errors"] = value; } }
        public int TotalAdded { get { return VNDataRow.GetL(Data, "TotalAdded"); } set { Data["TotalAdded"] = value; } }
        public int TotalImported { get { return VNDataRow.GetL(Data, "TotalImported"); } set { Data["TotalImported"] = value; } }
        public int TotalSynchronized { get { return VNDataRow.GetL(Data, "TotalSynchronized"); } set { Data["TotalSynchronized"] = value; } }
        public int TotalToImport { get { return VNDataRow.GetL(Data, "TotalToImport"); } set { Data["TotalToImport"] = value; } }

        /// <summary>The user fields that the external fields are imported into</summary>
        public List<MappedField> MappedFields
        {
            get { return _mappedFields ?? (_mappedFields = Pairs("MappedFields").Select(p => new MappedField { FieldID = p.Key, ExternalFieldName = Uri.UnescapeDataString(p.Value) }).ToList()); }
        }

        /// <summary>The values given to user fields, each as it is written into a record string</summary>
        public IEnumerable<DefaultValueField> DefaultValues
        {
            get { return DefaultValueList; }
        }

        private List<DefaultValueField> DefaultValueList
        {
            get { return _defaultValues ?? (_defaultValues = Pairs("DefaultValues").Select(p => new DefaultValueField { FieldID = p.Key, DefaultValue = p.Value }).ToList()); }
        }

        private IEnumerable<KeyValuePair<int, string>> Pairs(string column)
        {
            return VNDataRow.Get(Data, column).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new KeyValuePair<int, string>(MqCenUtils.IfNullL(p.Substring(0, p.IndexOf('='))), p.Substring(p.IndexOf('=') + 1)));
        }

        /// <summary>Whether the rule is enabled and its interval (hours) has passed since its last run</summary>
        public bool ShouldExecute()
        {
            return Enabled && ScheduledTask.IsTimeToRun(LastRun, 60 * IntervalInHours);
        }

        /// <summary>Stamps the rule's last run with now</summary>
        public void SetLastRunData()
        {
            Data["LastRun"] = DateTime.Now;
            ScheduledTask.SetLastRun(this);
        }

        /// <summary>The external fields of the mapping, comma separated</summary>
        public string GetExternalFieldNamesList()
        {
            return string.Join(",", MappedFields.Select(m => m.ExternalFieldName).Distinct());
        }

        /// <summary>Gives the field the value in this run, in place of any default it had</summary>
        public void AddDefaultValue(DeclaredDtsField field, string value)
        {
            DefaultValueList.RemoveAll(d => d.FieldID == field.ID);
            DefaultValueList.Add(new DefaultValueField { FieldID = field.ID, DefaultValue = VNString.PropStringEncode(value) });
        }
    }

    /// <summary>
    /// MappedField: an external field of an import rule and the field it is imported into.
    /// </summary>
    public partial class MappedField
    {
        public int FieldID { get; set; }
        public string ExternalFieldName { get; set; }
    }

    /// <summary>
    /// DefaultValueField: the value that an import rule gives a field.
    /// </summary>
    public partial class DefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }
}
