using System;
using System.Data;
using System.IO;
using MqUtilsNET;
using CyneZo;

namespace VNExtConnector
{
    /// <summary>
    /// Chooses between the installed-software rules and the Add Remove Programs rules for SCCM
    /// sources.
    /// </summary>
    class SCCMConnector
    {
        private const string FILE_EXPORT_RULES_ARP = "VNExportRulesARP.xml";
        //If exists, we are working with the Add Remove programs view
        const string VW_ARP = "v_Add_Remove_Programs";
        //IF exists, we are working with the Software inventory
        const string VW_INSTAL_SW = "v_GS_INSTALLED_SOFTWARE";
        //Software inventory view to load first to see if we have a view structure with SWInventory
        const string VW_R_SYSTEM = "v_R_System";
        const string FLD_PRODUCT_NAME = "ProductName0";

        /// <summary>
        /// Indicates if the export rules corresponds to SCCM
        /// </summary>
        /// <param name="dtExportRules"></param>
        /// <returns></returns>
        public static bool IsSCCMRule(DataTable dtExportRules)
        {
            bool isSCCM = false;
            foreach(DataRow dr in dtExportRules.Rows)
            {
                // One rule whose FROM mentions v_R_System is enough to treat the whole set as
                // SCCM.
                if(VNDataRow.Get(dr, "tSQLFrom").Contains(VW_R_SYSTEM))
                {
                    isSCCM = true;
                    break;
                }
            }
            return isSCCM;
        }

        /// <summary>
        /// Detect the SCCM SQL structure and if for example the view for GS_INSTALLED_SOFTWARE does not have records, 
        /// we query the Add Remove programs view for the Software inventory
        /// </summary>
        /// <param name="rulesPath"></param>
        /// <param name="ds"></param>
        /// <param name="dtExportRules"></param>
        public static void SwitchRulesIfNeeded(string rulesPath, VNDataStore ds, ref DataTable dtExportRules)
        {
            SQLStatementBuilder sqlBld = new SQLStatementBuilder();
            sqlBld.Select(FLD_PRODUCT_NAME, VW_INSTAL_SW, 20);
            int softRows = ds.GetRowCount(sqlBld.GetSQL());
            // Fewer than 20 rows counted in the installed-software view switches to the ARP rules
            // file.
            if (softRows < 20)
            {
                string xmlRules = Path.Combine(rulesPath, FILE_EXPORT_RULES_ARP);
                MqEventLog.LogInformation("SCCMConnector.SwitchRulesIfNeeded, Switching query rules to:" + xmlRules + "\nRecords in " + VW_INSTAL_SW + ": " + softRows);
                DataSet dsRules = new DataSet();
                // If the ARP file is missing, this throws before dtExportRules changes.
                // GetFromFile then logs it and returns the original rules.
                dsRules.ReadXml(xmlRules);
                dtExportRules = dsRules.Tables[0];
            }
        }
    }
}
