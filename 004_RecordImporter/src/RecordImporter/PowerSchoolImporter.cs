/*
 * Imports PowerSchool schools, students and staff as user records through paged REST calls
 * authorized with a bearer token. Import walks the district's school list 100 per page, and for
 * each school builds a country, city and building location chain. It then awaits ImportStudents
 * and ImportStaff, which page through that school's people in the same way. Each page becomes a
 * DataTable, is stamped with the school name and account category, converted by
 * PowerSchoolDataConverter and passed to the rule's Import. One RecordImporterManager brackets the
 * whole run, so InitializeImport and FinalizeImport each happen once across all schools.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using static RecordImporter.Entities.PowerSchool;
using MqCenCore;
using MqUtilsNET;
using MqRulesNET.DTO;

namespace RecordImporter
{
    class PowerSchoolImporter
    {
        private MqCensusSessionCore _session;
        private UserImportRule _importRule;
        /// <summary>
        /// Bearer token sent on every request; it comes from the caller and is never refreshed
        /// here.
        /// </summary>
        private String _authToken = "";

        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, String authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff", MqEventLog.EventLogLevel.DeveloperDebug);

                HttpClient httpClient = GetHttpClient();

                var recordImporterManager = new RecordImporterManager(_session.Projects.GetUsersProject(), _importRule.ImpRuleDefinition);
                recordImporterManager.InitializeImport();

                // Page counter is pre-incremented in the query, so the first request asks for page
                // 1, then 2, and so on.
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                // Paging stops only when the response deserializes to null or carries no school
                // list; a non-success status throws instead.
                while (boolMoreRecords)
                {
                    var strQuery = "ws/v1/district/school?pagesize=100&page=" + (++intCurrentPage);
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.DeveloperDebug);
                    var schoolsResponse = await httpClient.GetAsync(strQuery).ConfigureAwait(false);
                    if (schoolsResponse.IsSuccessStatusCode)
                    {
                        var schoolsString = await schoolsResponse.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.DeveloperDebug);
                        PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schoolContainer != null)
                        {
                            if (schoolContainer.schools.school != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schoolContainer.schools.school.Count + "schools", MqEventLog.EventLogLevel.DeveloperDebug);
                                foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
                                {
                                    // Runs before the student import, so the building exists
                                    // before home rooms are added beneath it.
                                    AddLocation(school);

                                    // Both calls catch and log their own errors, so a failure for
                                    // one school's students or staff does not stop the remaining
                                    // schools.
                                    await ImportStudents(school, recordImporterManager);
                                    await ImportStaff(school, recordImporterManager);
                                }
                            }
                            else
                            {
                                boolMoreRecords = false;
                            }
                        }
                        else
                        {
                            boolMoreRecords = false;
                        }
                    }
                    else
                    {
                        // Caught by the outer catch, so the remaining pages are abandoned and
                        // FinalizeImport is not reached.
                        throw new Exception(schoolsResponse.StatusCode.ToString());
                    }
                }

                recordImporterManager.FinalizeImport();

                httpClient = null;
                recordImporterManager = null;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Adds three location records from top to bottom: the default country, then the school's
        /// physical city under that country, then the school as a building under both. Each lower
        /// level names its parents. Returns true only when the school has a physical address and
        /// all three Add calls complete; a missing address or any exception gives false.
        /// </summary>
        private bool AddLocation(PowerSchoolSchoolDetail school)
        {
            bool blnLocationAdded = false;
            try
            {
                if (school.addresses != null && school.addresses.physical != null)
                {
                    string strCountry = DefaultCountry();

                    VNLocation loc = new VNLocation(_session, 0);
                    loc.ShortName = strCountry;
                    loc.Level = Role.Level.SiteCountry;
                    loc.Add();

                    loc = new VNLocation(_session, 0);
                    loc.ShortName = school.addresses.physical.city;
                    loc.Level = Role.Level.SiteCity;
                    loc.Country = strCountry;
                    loc.Add();

                    loc = new VNLocation(_session, 0);
                    loc.ShortName = school.name;
                    loc.Level = Role.Level.SiteBuilding;
                    loc.Country = strCountry;
                    loc.City = school.addresses.physical.city;
                    loc.Add();

                    blnLocationAdded = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return blnLocationAdded;
        }

        /// <summary>
        /// Adds a floor and a room under the school's building, deriving the floor from the room's
        /// first character. For example, room "204" gives floor "2" and then room "204" with Floor
        /// "2". A null or empty room, or a school without a physical address, adds nothing and
        /// returns false.
        /// </summary>
        private bool AddLocation(PowerSchoolSchoolDetail school, string room)
        {
            bool blnLocationAdded = false;
            try
            {
                if (!String.IsNullOrEmpty(room) && school.addresses != null && school.addresses.physical != null)
                {
                    string strCountry = DefaultCountry();
                    // Single character, so a room such as "12A" is placed on floor "1".
                    string strFloor = room.Substring(0, 1);

                    VNLocation floorLoc = new VNLocation(_session, 0);
                    floorLoc.ShortName = strFloor;
                    floorLoc.Level = Role.Level.SiteFloor;
                    floorLoc.Country = strCountry;
                    floorLoc.City = school.addresses.physical.city;
                    floorLoc.Building = school.name;
                    // The floor is added before the room so the room's Floor value refers to an
                    // existing floor record.
                    floorLoc.Add();

                    VNLocation loc = new VNLocation(_session, 0);
                    loc.ShortName = room;
                    loc.Level = Role.Level.Site;
                    loc.Country = strCountry;
                    loc.City = school.addresses.physical.city;
                    loc.Building = school.name;
                    loc.Floor = strFloor;
                    loc.Add();

                    blnLocationAdded = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return blnLocationAdded;
        }


        /// <summary>
        /// Fixed country used for every location and for the school full name.
        /// </summary>
        private string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages through one school's students whose enroll_status equals A, 100 per page, with the
        /// expansions listed in the query. Each page is imported as a separate DataTable. Errors,
        /// including a non-success status, are logged here and end only this school's student
        /// paging.
        /// </summary>
        private async Task ImportStudents(PowerSchoolSchoolDetail school, RecordImporterManager recordImporterManager)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students", MqEventLog.EventLogLevel.DeveloperDebug);
                HttpClient httpClient = GetHttpClient();

                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    string strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + ++intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees";

                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.DeveloperDebug);
                    var studentResponse = await httpClient.GetAsync(strQuery).ConfigureAwait(false);
                    if (studentResponse.IsSuccessStatusCode)
                    {
                        var studentString = await studentResponse.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.DeveloperDebug);
                        PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                        if (studentContainer != null)
                        {
                            List<PowerSchoolStudentDetail> studentDetails = studentContainer.students.student;
                            if (studentDetails != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + studentDetails.Count + "students", MqEventLog.EventLogLevel.DeveloperDebug);

                                foreach (PowerSchoolStudentDetail studentDetail in studentDetails)
                                {
                                    // Called once per student, so a home room shared by many
                                    // students is passed to AddLocation once for each of them; a
                                    // null schedule_setup gives a null room, which AddLocation
                                    // skips.
                                    AddLocation(school, studentDetail.schedule_setup?.home_room);
                                }

                                // Accumulates across pages, schools, students and staff, because
                                // InitializeImport zeroed it only once at the start of Import.
                                _importRule.ImpRuleDefinition.TotalToImport += studentDetails.Count;

                                var dataTableConverter = new DataTableConverter(true);
                                System.Data.DataTable dataTable = dataTableConverter.Convert<PowerSchoolStudentDetail>(studentDetails);

                                // Set on every page so the defaults name the current school and
                                // the Student category before ConvertAll and Import run; the
                                // category is the enum's integer as text.
                                _importRule.ImpRuleDefinition.AddDefaultValue(MqCenCore.UserAccount.DtsFields.School, GetSchoolFullName(school));
                                _importRule.ImpRuleDefinition.AddDefaultValue(MqCenCore.UserAccount.DtsFields.Category, ((int)UserAccount.AccountType.Student).ToString());

                                var dataConverter = new PowerSchoolDataConverter();
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, GetSchoolFullName(school));

                                // Import receives the table only after ConvertAll has processed it
                                // with the rule definition and school name.
                                _importRule.Import(dataTable);
                            }
                            else
                            {
                                boolMoreRecords = false;
                            }
                        }
                        else
                        {
                            boolMoreRecords = false;
                        }
                    }
                    else
                    {
                        throw new Exception(studentResponse.StatusCode.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Mirrors ImportStudents for the staff endpoint, except that no room locations are added
        /// and the category default is Staff. Errors are logged and end only this school's staff
        /// paging.
        /// </summary>
        private async Task ImportStaff(PowerSchoolSchoolDetail school, RecordImporterManager recordImporterManager)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff", MqEventLog.EventLogLevel.DeveloperDebug);

                HttpClient httpClient = GetHttpClient();

                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    // The query uses no enrollment filter and requests address, email, phone and
                    // school affiliation expansions.
                    String strQuery = "ws/v1/school/" + school.id + "/staff?pagesize=100&page=" + ++intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery, MqEventLog.EventLogLevel.DeveloperDebug);
                    var staffResponse = await httpClient.GetAsync(strQuery).ConfigureAwait(false);
                    if (staffResponse.IsSuccessStatusCode)
                    {
                        var staffString = await staffResponse.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString, MqEventLog.EventLogLevel.DeveloperDebug);
                        PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
                        if (staffContainer != null)
                        {
                            List<PowerSchoolStaffDetail> staffDetails = staffContainer.staffs.staff;
                            if (staffDetails != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffDetails.Count + "staffs", MqEventLog.EventLogLevel.DeveloperDebug);

                                _importRule.ImpRuleDefinition.TotalToImport += staffDetails.Count;

                                var dataTableConverter = new DataTableConverter(true);
                                System.Data.DataTable dataTable = dataTableConverter.Convert<PowerSchoolStaffDetail>(staffDetails);

                                _importRule.ImpRuleDefinition.AddDefaultValue(MqCenCore.UserAccount.DtsFields.School, GetSchoolFullName(school));
                                // Overwrites the intent of the student pass: rows in this table
                                // are tagged with the Staff account type.
                                _importRule.ImpRuleDefinition.AddDefaultValue(MqCenCore.UserAccount.DtsFields.Category, ((int)UserAccount.AccountType.Staff).ToString());

                                var dataConverter = new PowerSchoolDataConverter();
                                dataConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, GetSchoolFullName(school));

                                _importRule.Import(dataTable);
                            }
                            else
                            {
                                boolMoreRecords = false;
                            }
                        }
                        else
                        {
                            boolMoreRecords = false;
                        }
                    }
                    else
                    {
                        throw new Exception(staffResponse.StatusCode.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Builds a new client for each call with JSON Accept and the bearer token. Query strings
        /// are relative, so they resolve against the rule's ServiceURL.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            var httpClient = new HttpClient { BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL) };
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // TryAddWithoutValidation adds the header without parsing the value, so a token in an
            // unexpected format does not throw here.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", String.Format("Bearer {0}", _authToken));
            return httpClient;
        }

        /// <summary>
        /// Builds a location object that is never added, only to have GetLocationName format the
        /// building-level name from country, city and school name. A null school gives an empty
        /// string.
        /// </summary>
        private string GetSchoolFullName(PowerSchoolSchoolDetail school)
        {
            string strSchool = "";
            if (school != null)
            {
                VNLocation loc = new VNLocation(_session, 0);
                loc.ShortName = school.name;
                loc.Level = Role.Level.SiteBuilding;
                loc.Country = DefaultCountry();
                // Null-conditional access lets a school without an address still get a name, with
                // a null city.
                loc.City = school.addresses?.physical?.city;
                strSchool = loc.GetLocationName(((int)Role.Level.SiteBuilding));
            }
            return strSchool;
        }
    }
}
