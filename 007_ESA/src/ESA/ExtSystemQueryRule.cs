using System;
using System.Data;
using System.IO;
using MqUtilsNET;
using CyneZo;

namespace VNExtConnector
{
    /// <summary>
    /// One export rule row: SQL parts, output base file name, upload folder and optional special
    /// filter.
    /// </summary>
    class ExtSystemQueryRule : IDataLoadable
    {
        const string FILE_EXPORT_RULES_OLD = "MqExportRules.xml";
        const string FILE_EXPORT_RULES = "VNExportRules.xml";
        const string FLD_DSID = "nDSID";
        const string FLD_SELECT = "tSQLSelect";
        public const string FLD_FROM = "tSQLFrom";
        const string FLD_WHERE = "tSQLWhere";
        const string FLD_ORDER_BY = "tSQLOrderBy";
        const string FLD_GROUP_BY = "tSQLGroupBy";
        const string FLD_TARGET_PATH = "tTargetPath";
        const string FLD_UPLOAD_SERVER_FOLDER = "tImportRuleFolder";
        const string FLD_SPECIAL_FILTER = "nSpecialFilter";
        const string FLD_FILTER_FIELD = "tFilterField";



        public enum SpecialFilterType : int
        {
            None = 0,
            IncludeOnlyLicensedApplications = 1
        }

        public SQLStatement SQLQuery { get; set; } = new SQLStatement(SQLStatement.StatementType.Select);
        //Not used, we support only one DS
        public int DSID { get; set; }
        public string OutputBaseFile { get; set; }
        public string UploadServerFolder { get; set; }
        XMLSettingsFile _settingsFile;
        public SpecialFilterType SpecialFilter { get; set; }
        //The column where the special filter is applied.
        public string FilterField { get; set; }

        public ExtSystemQueryRule(XMLSettingsFile settingsFile)
        {
            _settingsFile = settingsFile;
        }

        /// <summary>
        /// Order matters. Connector columns follow the rule's own select, and the special filter
        /// runs last because it reads FilterField and extends Where.
        /// </summary>
        public bool Load(DataRow row)
        {
            DSID = VNDataRow.GetL(row, FLD_DSID);
            SQLQuery.Select = VNDataRow.Get(row, FLD_SELECT);
            SQLQuery.Select += GetConnectorSelect();
            SQLQuery.From = VNDataRow.Get(row, FLD_FROM);
            SQLQuery.Where = VNDataRow.Get(row, FLD_WHERE);
            SQLQuery.OrderBy = VNDataRow.Get(row, FLD_ORDER_BY);
            SQLQuery.GroupBy = VNDataRow.Get(row, FLD_GROUP_BY);
            // Only the file name is kept, so output always goes into the Output folder.
            OutputBaseFile = Path.GetFileName(VNDataRow.Get(row, FLD_TARGET_PATH));
            UploadServerFolder = VNDataRow.Get(row, FLD_UPLOAD_SERVER_FOLDER);
            // Any value other than 1 applies no filter.
            SpecialFilter = (SpecialFilterType)VNDataRow.GetL(row, FLD_SPECIAL_FILTER);
            FilterField = VNDataRow.Get(row, FLD_FILTER_FIELD);
            ApplySpecialFilter();
            return true;
        }

        public static DataTable GetFromFile(string rulesPath, VNDataStore ds)
        {
            DataTable dt = null;
            try
            {
                DataSet dsRules = new DataSet();
                // If the new rules file is missing, the old one is read and written under the new
                // name, so later runs read only the new file.
                string fileToOpen = Path.Combine(rulesPath, FILE_EXPORT_RULES);
                if (!File.Exists(fileToOpen))
                {
                    dsRules = XML.XMLADOFileToDataSet(Path.Combine(rulesPath, FILE_EXPORT_RULES_OLD));
                    dsRules.WriteXml(fileToOpen);
                }
                else
                {
                    dsRules.ReadXml(fileToOpen);
                }
                // With no table this throws. The error is logged and null is returned.
                dt = dsRules.Tables[0];
                // SCCM rule sets may be replaced by the ARP rule set.
                if (SCCMConnector.IsSCCMRule(dt))
                {
                    SCCMConnector.SwitchRulesIfNeeded(rulesPath, ds, ref dt);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return dt;
        }

        private void ApplySpecialFilter()
        {
            switch (SpecialFilter)
            {
                case SpecialFilterType.IncludeOnlyLicensedApplications:
                    SWApplicationFilter.Apply_IncludeOnlyLicensedApplications(this);
                    break;
                default:
                    break;
            }
        }

        private string GetConnectorSelect()
        {
            string org = _settingsFile.GetValue(XMLSettingsFile.Setting.Organization);
            string loc = _settingsFile.GetValue(XMLSettingsFile.Setting.Location);
            // Quotes are doubled so the values can sit in SQL string literals. null becomes empty.
            org = (org ?? "").Replace("'", "''");
            loc = (loc ?? "").Replace("'", "''");
            // Both columns are always added, empty when unset. O'Neil becomes 'O''Neil'.
            return ", " + org.SurroundSingleQuote() + " AS " + MqCenUtils.BracketString("Organization") + ", " + loc.SurroundSingleQuote() + " AS " + MqCenUtils.BracketString("Location");
        }
    }
}
