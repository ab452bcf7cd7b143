/*
 * Imports the members of one Azure AD group one page at a time. For each non-empty page it builds
 * a DataTable, adjusts it with MSGraphDataConverter and hands it to the rule's Import. The Graph
 * query selects only the rule's external field names. Paging stops at an empty page or when no
 * next page is offered. An exception is logged and ends this group's import, and pages imported
 * before it are kept.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;
using MqCenCore;
using Microsoft.Graph;
using System.Threading.Tasks;

namespace RecordImporter
{
    class MSGraphGroupImporter
    {
        private MqCensusSessionCore _session;
        UserImportRule _importRule;
        private GraphServiceClient _graphSvcClient;

        public MSGraphGroupImporter(UserImportRule importRule, MqCensusSessionCore session, GraphServiceClient graphSvcClient)
        {
            _session = session;
            _importRule = importRule;
            _graphSvcClient = graphSvcClient;
        }

        public async Task ImportUsers(Group group, RecordImporterManager recordImporterManager)
        {
            try
            {
                IGroupMembersCollectionWithReferencesPage azUsers = null;
                MqEventLog.LogInformation("MSGraphGroupImporter.ImportUsers: Getting Users from group " + group.DisplayName, MqEventLog.EventLogLevel.DEBUG);
                string externalFields = _importRule.ImpRuleDefinition.GetExternalFieldNamesList();
                // Only the selected properties are filled on the returned objects, so other
                // columns in the table come out empty.
                azUsers = await _graphSvcClient.Groups[group.Id].Members.Request().Select(externalFields).GetAsync();

                while (azUsers != null)
                {
                    MqEventLog.LogInformation("MSGraphGroupImporter, GetAzureUsers: there are " + azUsers.Count + " to import from " + group.DisplayName);
                    if (azUsers.Count > 0)
                    {
                        // Adds to the rule's running total, which grows across pages.
                        _importRule.ImpRuleDefinition.TotalToImport += azUsers.Count;
                        // A new converter for each page, because a DataTableConverter adds rows to
                        // its own table, so reusing it would import earlier pages again. It is
                        // non-recursive, so nested objects are not expanded.
                        DataTableConverter converter = new DataTableConverter(false);
                        DataTable records = converter.Convert<DirectoryObject>(azUsers);

                        MSGraphDataConverter writer = new MSGraphDataConverter();
                        writer.ConvertAll(records, _session, _graphSvcClient, _importRule.ImpRuleDefinition);

                        _importRule.Import(records);
                    }
                    else
                        break;
                    if (azUsers.NextPageRequest != null)
                    {
                        MqEventLog.LogInformation("MSGraphGroupImporter. GetAzureUsers: there are more users to import from " + group.DisplayName);
                        azUsers = await azUsers.NextPageRequest.GetAsync();
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
