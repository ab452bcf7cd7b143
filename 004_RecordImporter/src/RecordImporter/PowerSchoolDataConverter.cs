using System;
using System.Linq;
using MqUtilsNET;
using System.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// PowerSchoolDataConverter: the counterpart of MSGraphDataConverter for a page of PowerSchool students or staff:
    /// a room (home_room) becomes the ID of that room of the page's school and an empty Email_1 takes the user name,
    /// through the mapped fields whose columns the page has (students and staff have different ones).
    /// </summary>
    class PowerSchoolDataConverter
    {
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, string school)
        {
            try
            {
                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        MappedField mapLocation = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Location.ID && records.Columns.Contains(f.ExternalFieldName));
                        if (mapLocation != null)
                        {
                            string locName = row[mapLocation.ExternalFieldName].IfNull();
                            //only do if a location is provided.
                            if (locName != "")
                            {
                                VNLocationCollection locs = new VNLocationCollection(session, session.Projects.GetUsersProject());
                                // The room of the school, as PowerSchoolImporter.AddLocation(school, room) names it: school \ floor (its first character) \ room
                                VNLocation loc = locs.FirstWithAnyKey(school + @" \ " + locName.Substring(0, 1) + @" \ " + locName);
                                if (loc != null)
                                {
                                    locName = loc.ID.ToString();
                                }
                            }
                            row[mapLocation.ExternalFieldName] = locName;
                            MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + row[mapLocation.ExternalFieldName].IfNull());
                        }
                        MappedField mapEmail1 = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Email_1.ID && records.Columns.Contains(f.ExternalFieldName));
                        MappedField mapUserName = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.UserName.ID && records.Columns.Contains(f.ExternalFieldName));
                        if (mapEmail1 != null && mapUserName != null)
                        {
                            if (row[mapEmail1.ExternalFieldName].IfNull() == "" && row[mapUserName.ExternalFieldName].IfNull() != "")
                            {
                                row[mapEmail1.ExternalFieldName] = row[mapUserName.ExternalFieldName].IfNull();
                            }
                            MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, email value = " + row[mapEmail1.ExternalFieldName].IfNull());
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
