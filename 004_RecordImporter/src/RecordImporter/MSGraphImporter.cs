/*
 * Runs every due Azure user import rule against Microsoft Graph. It loads the user-entity rules
 * for the Azure source, keeps those whose ShouldExecute returns true, and builds a
 * GraphServiceClient from each rule's client ID, secret, service URL and tenant. For each mapped
 * user group it finds Graph groups by display name and hands each match to MSGraphGroupImporter.
 * That work is wrapped in a new RecordImporterManager's InitializeImport and FinalizeImport. Each
 * blocking wait is capped at one hour, and any exception ends the whole run and is logged.
 */
using Microsoft.Graph;
using MqCenCore;
using MqCenCore.DTO;
using MqRulesNET;
using RecordImporter.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Cache;
using System.Net.Mail;
using System.Web;
using CyneZo;
using MqUtilsNET;

namespace RecordImporter
{
    public class MSGraphImporter
    {
        public MSGraphImporter()
        {
        }

        /// <summary>
        /// Milliseconds for Task.Wait: 3,600,000 ms = 60 min, applied separately to the group
        /// lookup and to each group's user import.
        /// </summary>
        const int MAX_WAITING_IMPORT_USERS_FROM_GROUP = 3600000; // 1 hour

        public void GetUsers(MqCenCore.MqCensusSessionCore session)
        {
            try
            {
                var mqRuleExecutionSessionCore = new MqRuleExecutionSessionCore();
                bool blnSQL = session.DataSource.LoginSQL(CyneZo.VNDataStore.DataStoreType.Users);

                var importRules = ImportRuleCollection.Load<MqCenCore.ImportRule>(MqCenCore.ImportRule.ImportEntityType.UserEntity, MqCenCore.ImportRule.SourceSystemType.MicrosoftAzure, session);
                // Rules whose ShouldExecute is false are dropped, so the count logged below and
                // the list saved after each group hold only due rules.
                importRules = importRules.Where(r => r.ShouldExecute() == true).ToList();

                if (importRules.Count > 0)
                {
                    MqEventLog.LogInformation("MSGraphImporter.GetAzureUsers. Executing # rules: " + importRules.Count, MqEventLog.EventLogLevel.DeveloperDebug);
                    VNProject projectImportTo = session.Projects.GetUsersProject();
                    foreach (var importRule in importRules)
                    {
                        var userImportRule = new UserImportRule(session, importRule);

                        // One client per rule, because each rule carries its own tenant and
                        // credentials; every group of that rule reuses it.
                        GraphServiceClient graphClient = new GraphServiceClient(new AzureAuthenticationProvider(importRule.ClientID, importRule.SecretKey, importRule.ServiceURL, importRule.TenantID), null);
                        MqEventLog.LogInformation("GraphServiceClient was created. Interval in hours = " + importRule.IntervalInHours
                            + " Dif time = " + (DateTime.Now - importRule.LastRun).TotalMinutes
                            + " LastRun = " + importRule.LastRun
                            + "\nGroup count " + userImportRule.UserGroups.Count + " from Rule = " + importRule.ID
                            , MqEventLog.EventLogLevel.DeveloperDebug);

                        foreach (var userGroup in userImportRule.UserGroups)
                        {
                            MqEventLog.LogInformation("GetAzureUsers: Getting  group = " + userGroup.ExternalName, MqEventLog.EventLogLevel.DeveloperDebug);
                            // The foreach keeps walking the original list, since its enumerator
                            // holds that list. The property now points to a one-item list with
                            // just the current group, and that is what userImportRule carries into
                            // MSGraphGroupImporter below.
                            userImportRule.UserGroups = new List<MappedUserGroup>();
                            userImportRule.UserGroups.Add(userGroup);
                            // OData filter on exact display name; single quotes are doubled as
                            // OData string literals require, e.g. O'Neil becomes 'O''Neil'.
                            var taskGetGroups = graphClient.Groups.Request().Filter($"displayName eq '" + userGroup.ExternalName.Replace("'", "''") + "'").GetAsync();
                            // If the lookup does not finish within the hour, this group is skipped
                            // without a log entry.
                            if (taskGetGroups.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
                            {
                                   IGraphServiceGroupsCollectionPage groupsCollectionPage = taskGetGroups.Result;

                                var msGraphGroupImporter = new MSGraphGroupImporter(userImportRule, session, graphClient);

                                // A new manager per group means the rule's counters and log are
                                // reset before every group, and last-run data is set after it.
                                var recordImporterManager = new RecordImporterManager(session.Projects.GetUsersProject(), importRule);
                                recordImporterManager.InitializeImport();

                                foreach (Group graphGroup in groupsCollectionPage)
                                {
                                    var taskImport = msGraphGroupImporter.ImportUsers(graphGroup, recordImporterManager);
                                    // A timeout is only logged as a warning; the next group is
                                    // still imported and FinalizeImport still runs.
                                    if (taskImport.Wait(MAX_WAITING_IMPORT_USERS_FROM_GROUP))
                                    {
                                        MqEventLog.LogInformation("MSGraphImporter.GetUsers: Finished getting Users from group " + graphGroup.DisplayName, MqEventLog.EventLogLevel.DeveloperDebug);
                                    }
                                    else
                                    {
                                          MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + graphGroup.DisplayName);
                                   }
                                }

                                recordImporterManager.FinalizeImport();

                                // Saves the whole filtered rule list after every group, so
                                // counters and last-run data persist as the run proceeds.
                                mqRuleExecutionSessionCore.SaveImportRules(ImportRulesDTO.ConvertToDto(importRules));
                            }
                        }

                    }
                }
                else
                {
                    MqEventLog.LogInformation("GetAzureUsers: there are no import rules to execute", MqEventLog.EventLogLevel.DispatchError);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("GetAzureUsers: " + e);
            }
        }
    }
}
