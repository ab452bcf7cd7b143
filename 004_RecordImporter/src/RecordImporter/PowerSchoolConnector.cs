/*
 * Runs each due PowerSchool user import rule in turn. For each rule it signs in with the rule's
 * client ID and secret key to get a bearer token, then runs a PowerSchoolImporter with that token
 * and waits up to an hour for it. A failing rule is logged and the loop goes on to the next. An
 * error while loading the rules is logged rather than thrown.
 */
using System;
using System.Linq;
using MqCenCore;
using MqCenCore.DTO;
using MqRulesNET;
using MqUtilsNET;
using RecordImporter.ImportSource;

namespace RecordImporter
{
    /// <summary>
    /// PowerSchoolConnector: imports the schools, students and staff of PowerSchool through the due PowerSchool user
    /// import rules, each signed in with its ClientID and SecretKey at its ServiceURL.
    /// </summary>
    public class PowerSchoolConnector
    {
        /// <summary>
        /// In milliseconds, as Task.Wait takes it (60 × 60 × 1000). When the wait runs out, the
        /// import is logged as timed out but is not cancelled, so it may keep running while the
        /// next rule starts.
        /// </summary>
        const int MAX_WAITING_IMPORT_USERS_FROM_SCHOOLS = 3600000; // 1 hour

        public void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                var mqRuleExecutionSessionCore = new MqRuleExecutionSessionCore();
                var importRules = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.UserEntity, ImportRule.SourceSystemType.PowerSchool, session);
                importRules = importRules.Where(r => r.ShouldExecute() == true).ToList();

                if (importRules.Count > 0)
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + importRules.Count, MqEventLog.EventLogLevel.DeveloperDebug);
                    foreach (var importRule in importRules)
                    {
                        // A rule that fails (e.g. its sign-in is refused) is logged; the others run all the same
                        try
                        {
                            var userImportRule = new UserImportRule(session, importRule);
                            // .Result blocks until the token arrives. A refused sign-in surfaces
                            // here as an AggregateException wrapping the MqException, which the
                            // catch below logs for this rule.
                            string authToken = PowerSchoolAuthentication.GetAccessToken(importRule.ServiceURL, importRule.ClientID, importRule.SecretKey).Result;
                            if (new PowerSchoolImporter(userImportRule, session, authToken).Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_SCHOOLS))
                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: Finished importing rule " + importRule.ID, MqEventLog.EventLogLevel.DeveloperDebug);
                            else
                                MqEventLog.LogWarning("PowerSchoolConnector.ImportUsers: Timeout exceeded importing rule " + importRule.ID);
                        }
                        catch (Exception e)
                        {
                            MqEventLog.LogError("PowerSchoolConnector.ImportUsers, rule " + importRule.ID + ": " + e);
                        }
                        // Runs after every rule, successful or not. Each time it saves the whole
                        // list of due rules, not only the rule just run.
                        mqRuleExecutionSessionCore.SaveImportRules(ImportRulesDTO.ConvertToDto(importRules));
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.DispatchError);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("PowerSchoolConnector.ImportUsers: " + e);
            }
        }
    }
}
