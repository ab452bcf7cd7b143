/*
 * Adjusts an imported DataTable row by row, using the rule's mapped fields to find the columns. A
 * location name is replaced by the ID of a matching location, an empty Email_1 is filled from
 * UserName, and an empty Supervisor is filled with the display name of the user's manager from
 * Microsoft Graph. Each adjustment runs only when the rule maps every field it needs. Any
 * exception, such as a mapped column missing from the table, is logged and ends processing for the
 * remaining rows, because the catch is outside the loop.
 */
using System;
using System.Linq;
using MqUtilsNET;
using System.Data;
using System.Xml.Serialization;
using MqCenCore;
using Microsoft.Graph;

namespace RecordImporter
{
    class MSGraphDataConverter
    {
        public void ConvertAll(DataTable records, MqCensusSessionCore session, GraphServiceClient client, ImportRule rule)
        {
            try
            {
                if (records != null)
                {

                    foreach (DataRow row in records.Rows)
                    {
                        // The lookup does not depend on the row, so every row finds the same
                        // mapping.
                        MappedField mapLocation = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                        if (mapLocation != null)
                        {
                            MqEventLog.LogInformation("MSGraphDataConverter.ConvertAll Before convert, loc value = " + row[mapLocation.ExternalFieldName].IfNull());
                            string locName = row[mapLocation.ExternalFieldName].IfNull();
                            //only do if a location is provided.
                            if (locName != "")
                            {
                                // Built anew for each row that has a location name; the lookup is
                                // done by any key of the location.
                                VNLocationCollection locs = new VNLocationCollection(session, session.Projects.GetUsersProject());
                                VNLocation loc = locs.FirstWithAnyKey(locName);
                                if (loc != null)
                                {
                                    locName = loc.ID.ToString();
                                }
                            }
                            // The stored value is the location ID as text when a match was found,
                            // and otherwise the original name.
                            row[mapLocation.ExternalFieldName] = locName;
                            MqEventLog.LogInformation("MSGraphDataConverter.ConvertAll, After convert, loc value = " + row[mapLocation.ExternalFieldName].IfNull());
                        }
                        MappedField mapEmail1 = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Email_1.ID).FirstOrDefault();
                        MappedField mapUserName = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.UserName.ID).FirstOrDefault();
                        if (mapEmail1 != null && mapUserName != null)
                        {
                            MqEventLog.LogInformation("MSGraphDataConverter.ConvertAll, Before convert, email value = " + row[mapEmail1.ExternalFieldName].IfNull());
                            // Copies only into an empty email and only from a non-empty user name.
                            if (row[mapEmail1.ExternalFieldName].IfNull() == "" && row[mapUserName.ExternalFieldName].IfNull() != "")
                            {
                                row[mapEmail1.ExternalFieldName] = row[mapUserName.ExternalFieldName].IfNull();
                            }
                            MqEventLog.LogInformation("After convert, email value = " + row[mapEmail1.ExternalFieldName].IfNull());
                        }
                        MappedField mapManager = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Supervisor.ID).FirstOrDefault();
                        MappedField mapUserGuid = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                        if (mapManager != null && mapUserGuid != null)
                        {
                            MqEventLog.LogInformation("MSGraphDataConverter.ConvertAll, Before convert, manager value = " + row[mapManager.ExternalFieldName].IfNull());
                            if (row[mapManager.ExternalFieldName].IfNull() == "")
                            {
                                string mgrName = "";
                                string userGuid = row[mapUserGuid.ExternalFieldName].IfNull();
                                if (userGuid != "")
                                {
                                    try
                                    {
                                        // Blocks on the async Graph call. A request failure, or a
                                        // manager that is not a User, lands in the catch below and
                                        // leaves the column empty.
                                        User mgr = (User)client.Users[userGuid].Manager.Request().GetAsync().Result;
                                        if (mgr != null)
                                        {
                                            mgrName = mgr.DisplayName;
                                        }
                                    }
                                    catch
                                    {
                                        MqEventLog.LogInformation("User " + userGuid + " doesn't have a manager", MqEventLog.EventLogLevel.ERROR);
                                    }

                                }
                                // The column is written only when a non-empty name was found.
                                if (mgrName != "")
                                {
                                    row[mapManager.ExternalFieldName] = mgrName;
                                }
                            }
                            MqEventLog.LogInformation("MSGraphDataConverter.ConvertAll, After convert, manager value = " + row[mapManager.ExternalFieldName].IfNull());
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
