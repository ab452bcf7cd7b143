using System.Collections.Generic;
using CyneZo;

namespace VNExtConnector
{
    class SWApplicationFilter
    {
        /// <summary>
        /// Adds one NOT LIKE condition on FilterField per name and keeps the rule's existing Where.
        /// FilterField must be loaded before this runs.
        /// </summary>
        public static void Apply_IncludeOnlyLicensedApplications(ExtSystemQueryRule queryRule)
        {
            List<string> applicationsToExclude = new List<string>(){
                "update",
                "Microsoft Policy Platform",
                "runtime",
                "installer",
                "redistributable",
                "configuration manager client",
                "hotfix",
                ".net",
                "Setup",
                "Adobe Refresh Manager",
                "Google Legacy Browser Support",
                "Microsoft Azure Information Protection",
                "quickstart",
                "audio driver",
                "language pack", "language resources", "office proof", "office server proof", "office web apps proof", "paquete de idioma"
            };
            SQLStatementBuilder sqlBld = new SQLStatementBuilder();
            // The existing Where is kept and combined with the exclusions added below.
            sqlBld.AndToAllWhere(queryRule.SQLQuery.Where);
            foreach (string applicationToExclude in applicationsToExclude)
            {
                sqlBld.AddNotLikeCondition(queryRule.FilterField, applicationToExclude, true);
            }
            queryRule.SQLQuery.Where = sqlBld.Where;
        }
    }
}
