/*
 * Runs the user record importers end to end and checks the converters that flatten objects into
 * rows. Each test gets a fresh installation with a Users project, which is also the system's users
 * data store. It also gets three groups and two local HTTP servers loaded from JSON data files,
 * which Dispose stops. Import tests write rules as Settings configuration items through Rule, open
 * a trusted session and run an importer. They then read back tblUser, group members, tblLocation
 * and the rule's counters. StandInServer gives per-test answers where the shared data files do not
 * fit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using GraphServer;
using PowerSchoolServer;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The record importers (004) as the integration service (008) calls them, on an installation with a Users
    /// project, against the stand-ins of Microsoft Graph and PowerSchool with their data (stubs/GraphServer,
    /// stubs/PowerSchoolServer); and the converters they rest on.
    /// </summary>
    public class RecordImporterTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the installation and its working
        /// folder exist when the constructor adds the Users project.
        /// </summary>
        private readonly ProductData _data = new ProductData();
        private readonly VNDataStore _users;
        /// <summary>
        /// Each server reads its data from a repository JSON file but only listens once the
        /// constructor starts it.
        /// </summary>
        private readonly Graph _graph = new Graph(Graph.Read(TestData.RepoFile("stubs", "GraphServer", "Graph.json")));
        private readonly PowerSchool _powerSchool = new PowerSchool(PowerSchool.Read(TestData.RepoFile("stubs", "PowerSchoolServer", "PowerSchool.json")));
        private readonly string _graphUrl, _powerSchoolUrl;

        public RecordImporterTests()
        {
            // Keeps each test's event log inside its own folder.
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            _users = _data.AddProject(6, "Users", VNProject.ProjTemplate.Users, ProductData.Schema("MqCenCore", "Users.sql"));
            // The system's users data store (groups, locations): the Users project's database here
            _data.System.ExecuteNonQuery("INSERT INTO [tblDataStores] VALUES (0, " + (int)VNDataStore.DataStoreType.cenUsers + ", 'Users', '.', 0, '', '', 0)");
            // Group 1, Users, takes every imported user; groups 2 and 3 are the targets of the
            // Graph test's group mapping.
            _users.ExecuteNonQuery("INSERT INTO [tblGroup] VALUES (1, 'Users'), (2, 'Staff'), (3, 'Aides')");
            // Each server gets its own free URL, which is kept for the rules that point at it.
            _graph.Start(_graphUrl = TestData.FreeUrl());
            _powerSchool.Start(_powerSchoolUrl = TestData.FreeUrl());
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, which frees both ports.
            _graph.Stop();
            _powerSchool.Stop();
        }

        /// <summary>A user import rule (a configuration item of the Settings project), due unless it ran lastRun</summary>
        private int Rule(ImportRule.SourceSystemType source, string serviceURL, string uniqueFields, string mappedFields, string lastRun = "NULL", string secret = "ps-s3cret")
        {
            VNDataStore settings = _data.Store("Settings");
            // The next nID is the item count plus one, which holds while items are numbered 1..n
            // without gaps. The same number becomes the ItemID and the return value. In the
            // UserImportRule test, the rule is item 1 and the match setting added after it is item
            // 2.
            int id = (int)settings.ExecuteScalar("SELECT COUNT(*) FROM [ConfigurationItems]") + 1;
            // lastRun goes into the SQL as given: the default "NULL" is the SQL literal, so
            // callers must pass a time already in quotes.
            settings.ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [Interval], [LastRun], [EntityType], [SourceSystem], [Enabled], "
                + "[ClientID], [SecretKey], [ServiceURL], [TenantID], [UniqueFields], [MappedFields], [ImportAuthType]) VALUES (" + id + ", 4, " + id + ", 24, " + lastRun + ", 1, "
                + (int)source + ", 1, 'backend-plugin', '" + secret + "', '" + serviceURL + "', 'school.org', '" + uniqueFields + "', '" + mappedFields + "', 3)");
            return id;
        }

        private object RuleValue(int rule, string column)
        {
            // Gives DBNull.Value for a NULL column, which the LastRun check relies on.
            return _data.Store("Settings").ExecuteScalar("SELECT [" + column + "] FROM [ConfigurationItems] WHERE [nID] = " + rule);
        }

        private string[] Users(string columns)
        {
            // One string per user in nID order, values joined by "|"; the expected strings show
            // NULL values as empty fields.
            return _users.ExecuteQuery("SELECT " + columns + " FROM [tblUser] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))).ToArray();
        }

        private string[] Members(string group)
        {
            // Members are sorted by user name and cut at the "@", so "first.last@host" becomes
            // "first.last".
            return _users.ExecuteQuery("SELECT m.[tUserName] FROM [tblGroupMembers] m JOIN [tblGroup] g ON g.[nID] = m.[nGroupID] WHERE g.[tName] = '" + group + "' ORDER BY m.[tUserName]")
                .Tables[0].Rows.Cast<DataRow>().Select(r => ((string)r[0]).Split('@')[0]).ToArray();
        }

        [Fact]
        public void AzureADImportAddsTheMembersOfTheMappedGroupsPageByPageWithTheirManager()
        {
            // Mapped fields pair a target field number with a Graph property; the $select that the
            // server receives lists the properties in this order.
            int rule = Rule(ImportRule.SourceSystemType.MicrosoftAzure, "https://login.microsoftonline.com/{0}", "Id", "1=UserPrincipalName;3=GivenName;5=Surname;6=Mail;7=OfficeLocation;8=Manager;9=Id");
            // Maps two Graph group names to local groups 2 and 3; the doubled apostrophe is SQL
            // escaping, so the second name holds one apostrophe.
            _data.Store("ImportSettings").ExecuteNonQuery("INSERT INTO [tblImp_MappingGroup] VALUES (" + rule + ", 'Staff', 2), (" + rule + ", 'Teachers'' Aides', 3)");
            // Points the importer at the local server; it is cleared after the import so that
            // later tests do not see it.
            Environment.SetEnvironmentVariable("GRAPH_BASE_URL", _graphUrl + "v1.0");
            MqCensusSessionCore session = ProductData.OpenSession();
            new MSGraphImporter().GetUsers(session);
            session.CloseSession();
            Environment.SetEnvironmentVariable("GRAPH_BASE_URL", null);

            // Staff has 3 members, 2 a page
            Assert.Contains("GET /v1.0/groups/9a7d0c20-0002-4b1f-8e2c-6c8f4b000001/members?$select=UserPrincipalName,GivenName,Surname,Mail,OfficeLocation,Manager,Id&$skiptoken=2", _graph.Requests);
            // The Manager value arrives as the manager's full name in Supervisor, and a user
            // without a manager gets an empty Supervisor.
            Assert.Equal(new[] { "Ann Lee|ann.lee@springfield.k12.us|Room 214|Grace Hill", "Bob Ray|bob.ray@springfield.k12.us|Room 108|",
                "Cy Poe|cy.poe@springfield.k12.us|Library|Grace Hill", "Dee Fox|dee.fox@springfield.k12.us|Room 214|Ann Lee" }, Users("Full_Name, Email_1, Location, Supervisor"));
            // Membership follows the group mapping: three users in Staff, one in Aides, and all
            // four in Users.
            Assert.Equal(new[] { "ann.lee", "bob.ray", "cy.poe" }, Members("Staff"));
            Assert.Equal(new[] { "dee.fox" }, Members("Aides"));
            Assert.Equal(4, Members("Users").Length);
            Assert.NotEqual(DBNull.Value, RuleValue(rule, "LastRun"));
        }

        /// <summary>
        /// A target number may appear twice, so one field takes either the student or the staff
        /// property; nested JSON values are named by their dotted path.
        /// </summary>
        private const string PowerSchoolMapping = "1=student_username;1=teacher_username;3=name.first_name;5=name.last_name;6=contact_info.email;6=emails.work_email;7=schedule_setup.home_room;9=id";

        [Fact]
        public void PowerSchoolImportAddsTheSchoolsPlacesAndTheirStudentsAndStaffAfterARuleThatFails()
        {
            // The wrong secret makes this rule's import fail; the second rule, on the same server,
            // must still import.
            Rule(ImportRule.SourceSystemType.PowerSchool, _powerSchoolUrl, "id", PowerSchoolMapping, secret: "wrong");
            int rule = Rule(ImportRule.SourceSystemType.PowerSchool, _powerSchoolUrl, "id", PowerSchoolMapping);
            MqCensusSessionCore session = ProductData.OpenSession();
            new PowerSchoolConnector().ImportUsers(session);
            session.CloseSession();

            const string lincoln = @"USA \ Springfield \ Lincoln High", oak = @"USA \ Shelbyville \ Oak Elementary";
            // Locations are built top-down from country to room, each level a row of its own, with
            // parents before their children in nID order.
            Assert.Equal(new[] { "USA", @"USA \ Springfield", lincoln, lincoln + @" \ 1", lincoln + @" \ 1 \ 101", lincoln + @" \ 1 \ 102", @"USA \ Shelbyville", oak, oak + @" \ 1", oak + @" \ 1 \ 101" },
                _users.ExecuteQuery("SELECT [tName] FROM [tblLocation] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // Zoe is in room 101 of her own school; a school without an address has no places, but its students are imported all the same
            Assert.Equal(new[] { "amy.bell|Amy Bell|amy.bell@lincoln.k12.us|5|" + lincoln + "|1|1001", "max.cole|Max Cole|max.cole|6|" + lincoln + "|1|1002",
                "ms.dunn|Eva Dunn|eva.dunn@lincoln.k12.us||" + lincoln + "|2|2001", "zoe.king|Zoe King|zoe.king@oak.k12.us|10|" + oak + "|1|1004",
                "mr.patel|Raj Patel|raj.patel@oak.k12.us||" + oak + "|2|2002", @"leo.park|Leo Park|leo.park|201|USA \ Maple Online Academy|1|1005" },
                Users("UserName, Full_Name, Email_1, Location, School, Category, ExternalID"));
            // Only the working rule counts the six users it added. In the rows above, students
            // have Category 1 and staff Category 2, staff have no Location, and a student without
            // an email gets the user name in Email_1.
            Assert.Equal(6, RuleValue(rule, "TotalAdded"));
        }

        /// <summary>A PowerSchool server with one school (no address) and its student leo.park (no schedule setup), no staff; each list's next page is the given answer</summary>
        private static StandInServer OneSchoolPowerSchool(string nextPage)
        {
            // The token request gets a token. Any page but page 1 of any list gets nextPage. Page
            // 1 of the school and student lists gets one row each, and page 1 of any other list
            // gets an empty body with status 200.
            return new StandInServer(r => r.Url.AbsolutePath == "/oauth/access_token" ? "{\"access_token\":\"t1\"}" : r.QueryString["page"] != "1" ? nextPage
                : r.Url.AbsolutePath.EndsWith("/school") ? "{\"schools\":{\"school\":[{\"id\":\"3\",\"name\":\"Maple\"}]}}"
                : r.Url.AbsolutePath.EndsWith("/student") ? "{\"students\":{\"student\":[{\"id\":\"1005\",\"student_username\":\"leo.park\"}]}}" : "");
        }

        [Fact]
        public void PowerSchoolImportEndsAtAnEmptyPageAndARuleWhoseImportFailsStaysDue()
        {
            // With "" each list ends at an empty second page; with null the second page answers
            // 404.
            using (StandInServer emptyPages = OneSchoolPowerSchool(""), failingPages = OneSchoolPowerSchool(null))
            {
                int ended = Rule(ImportRule.SourceSystemType.PowerSchool, emptyPages.Url, "id", PowerSchoolMapping);
                int failed = Rule(ImportRule.SourceSystemType.PowerSchool, failingPages.Url, "id", PowerSchoolMapping);
                MqCensusSessionCore session = ProductData.OpenSession();
                // The import runs on a pool thread with a 60-second limit, so an import that keeps
                // asking for pages fails the test instead of hanging it.
                Assert.True(Task.Run(() => new PowerSchoolConnector().ImportUsers(session)).Wait(TimeSpan.FromSeconds(60)));

                // One user only; with no address, the school is named directly under USA.
                Assert.Equal(new[] { @"leo.park|USA \ Maple|1|1005" }, Users("UserName, School, Category, ExternalID"));
                // The second server answers its second page of schools 404: that rule's import failed, so it runs again
                List<ImportRule> rules = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.UserEntity, ImportRule.SourceSystemType.PowerSchool, session);
                // The rules are loaded again from Settings: the finished rule is no longer due,
                // the failed one still is.
                Assert.False(rules.Single(r => r.ID == ended).ShouldExecute());
                Assert.True(rules.Single(r => r.ID == failed).ShouldExecute());
                session.CloseSession();
            }
        }

        [Fact]
        public void ARuleThatIsNotDueImportsNothing()
        {
            // It ran an hour ago and Rule sets a 24-hour interval, so it is not due.
            Rule(ImportRule.SourceSystemType.PowerSchool, _powerSchoolUrl, "id", PowerSchoolMapping, "'" + DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") + "'");
            MqCensusSessionCore session = ProductData.OpenSession();
            new PowerSchoolConnector().ImportUsers(session);
            session.CloseSession();

            // Not even the token request is sent.
            Assert.Empty(_powerSchool.Requests);
            Assert.Empty(Users("nID"));
        }

        [Fact]
        public void UserImportRuleUpdatesTheUserItMatchesAndAddsTheOther()
        {
            // The ServiceURL is empty because Import is handed the records directly; Guid is the
            // unique field.
            int rule = Rule(ImportRule.SourceSystemType.MicrosoftAzure, "", "Guid", "1=Login;3=First;5=Last;6=Email;9=Guid");
            // The user match fields (setting 418): a user with the same Email_1 is the same user
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, 418, "[Email_1]");
            // This user shares the first record's Email_1, so the match setting makes them the
            // same user.
            _users.ExecuteNonQuery("INSERT INTO [tblUser] ([nID], [UserName], [Full_Name], [Email_1]) VALUES (1, 'annl', 'Ann Old', 'ann@school.org')");
            DataTable records = new DataTable();
            foreach (string column in new[] { "Login", "First", "Last", "Email", "Guid" })
                records.Columns.Add(column);
            records.Rows.Add("ann.lee", "Ann", "Lee", "ann@school.org", "g-1");
            records.Rows.Add("bob.ray", "Bob", "Ray", "bob@school.org", "g-2");

            MqCensusSessionCore session = ProductData.OpenSession();
            // Single fails the test unless the Settings hold exactly one such user rule.
            ImportRule importRule = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.UserEntity, ImportRule.SourceSystemType.MicrosoftAzure, session).Single();
            new UserImportRule(session, importRule).Import(records);
            session.CloseSession();

            // The matched user keeps nID 1 and takes the new user name, full name and ExternalID,
            // while State and Authentication stay NULL. The added user gets nID 2 with State 1 and
            // Authentication 3.
            Assert.Equal(new[] { "1|ann.lee|Ann Lee|ann@school.org|g-1||", "2|bob.ray|Bob Ray|bob@school.org|g-2|1|3" }, Users("nID, UserName, Full_Name, Email_1, ExternalID, State, Authentication"));
            // The matched user counts as synchronized and the new one as added, with no errors.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { importRule.TotalSynchronized, importRule.TotalAdded, importRule.Errors });
            Assert.Equal(new[] { "ann.lee", "bob.ray" }, Members("Users"));
        }

        [Fact]
        public void ALocationFoundByItsShortNameKnowsTheLevelsAboveItAndIsNotAddedAgain()
        {
            // Each row holds the full path, the short name and the level, from 1 to 3.
            _users.ExecuteNonQuery(@"INSERT INTO [tblLocation] VALUES (1, 'USA', 'USA', 1), (2, 'USA \ Springfield', 'Springfield', 2), (3, 'USA \ Springfield \ Lincoln High', 'Lincoln High', 3)");
            MqCensusSessionCore session = ProductData.OpenSession();
            VNLocation school = new VNLocationCollection(session, null).FirstWithAnyKey("Lincoln High");

            Assert.Equal(@"USA \ Springfield", school.GetLocationName((int)Role.Level.SiteCity));
            // Add finds the stored location and returns its nID 3 instead of inserting; the count
            // below shows that no row was added.
            Assert.Equal(3, school.Add());
            session.CloseSession();
            Assert.Equal(3, _users.ExecuteScalar("SELECT COUNT(*) FROM [tblLocation]"));
        }

        public class Geo { public string City { get; set; } }
        public class Address { public string Street { get; set; } public Geo Location { get; set; } }
        public class Person { public string Name { get; set; } public Address Home { get; set; } }

        [Fact]
        public void DataTableConverterNamesNestedValuesByTheirPath()
        {
            DataTable table = new DataTableConverter(true).Convert(new List<Person>
            {
                new Person { Name = "Ann", Home = new Address { Street = "1 Main St", Location = new Geo { City = "Springfield" } } },
                new Person { Name = "Bob", Home = new Address { Street = "2 Elm St" } }
            });

            // tSID comes first, and nested properties become columns named by their path; Bob's
            // missing Location still gets its column.
            Assert.Equal(new[] { "tSID", "Name", "Home.Street", "Home.Location.City" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "|Ann|1 Main St|Springfield", "|Bob|2 Elm St|" }, table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))));
        }

        public class Pupil { public string Name { get; set; } public int Grade { get; set; } public DateTime Born { get; set; } public List<string> Rooms { get; set; }
            public List<int> Marks { get; set; } public Pupil Buddy { get; set; } public Geo Home { get; set; } }

        [Fact]
        public void DataTableConverterKeepsNumbersDatesAndListsAsValues()
        {
            DateTime born = new DateTime(2009, 4, 2);
            DataTable table = new DataTableConverter(true).Convert(new List<Pupil>
            {
                new Pupil { Name = "Amy", Grade = 10, Born = born, Rooms = new List<string> { "101", "102" }, Marks = new List<int> { 7 }, Home = new Geo { City = "Springfield" } }
            });

            // Numbers, dates and lists stay one column each. Buddy, a Pupil, also stays a single
            // column, while Home is flattened into Home.City.
            Assert.Equal(new[] { "tSID", "Name", "Grade", "Born", "Rooms", "Marks", "Buddy", "Home.City" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The row holds only the first entry of Rooms, nothing for the int list Marks or the
            // null Buddy, and the date as its short date string, which depends on the current
            // culture.
            Assert.Equal(new[] { "|Amy|10|" + born.ToShortDateString() + "|101|||Springfield" }, table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))));
        }

        public class Device { public string Id { get; set; } public string Model { get; set; } public List<string> Macs { get; set; } public int Slots { get; set; } }

        /// <summary>Writes a device's Model, encoded, into the Manufacturer field too, as 005's GoogleDataConverter does</summary>
        private class ModelConverter : IDataFieldConverter
        {
            /// <summary>
            /// Only the Model property goes through Convert.
            /// </summary>
            public bool IsException(PropertyInfo sourcePropInfo) { return sourcePropInfo.Name == "Model"; }

            public string Convert(object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
            {
                // The same value is also written into Manufacturer; targetFieldName is left as it
                // is.
                additionalTargetFieldName = "Manufacturer";
                return Converter.RemoveSpecialCharacters((string)sourceValue);
            }
        }

        [Fact]
        public void ConverterWritesObjectsToAnAdoXmlFile()
        {
            // Manufacturer is passed as an extra column, and the null merge field list leaves tSID
            // as it is.
            new Converter(new ModelConverter()).ConvertToVNXML(new List<Device>
            {
                new Device { Id = "d1", Model = "HP & Co", Macs = new List<string> { "aa:bb", "cc:dd" }, Slots = 4 },
                new Device { Id = "d2", Macs = new List<string>() }
            }, new[] { "Manufacturer" }, _data.Root, "Devices.xml", null, "", "");

            DataTable file = XML.XMLADOFileToDataSet(Path.Combine(_data.Root, "Devices.xml")).Tables[0];
            // The extra column comes first, then tSID and the properties in declaration order.
            Assert.Equal(new[] { "Manufacturer", "tSID", "Id", "Model", "Macs", "Slots" }, file.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The field converter's value, which it encoded, is written as it is (not encoded again)
            string model = Converter.RemoveSpecialCharacters("HP & Co");
            // Macs keeps only its first entry. The second device has no Model, so Manufacturer is
            // empty too, and Slots shows its default 0.
            Assert.Equal(new[] { model + "||d1|" + model + "|aa:bb|4", "||d2|||0" }, file.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))));
        }
        [Fact]
        public void ConverterMergesTheGivenFieldsIntoTheTSID()
        {
            // Id and Slots are joined with "_" into tSID: d1 with 4 slots gives d1_4, and d2 with
            // Slots unset gives d2_0.
            new Converter(null).ConvertToVNXML(new List<Device> { new Device { Id = "d1", Slots = 4 }, new Device { Id = "d2" } }, null, _data.Root, "Merged.xml", new[] { "Id", "Slots" }, "tSID", "_");

            Assert.Equal(new[] { "d1_4", "d2_0" }, XML.XMLADOFileToDataSet(Path.Combine(_data.Root, "Merged.xml")).Tables[0].Rows.Cast<DataRow>().Select(r => r["tSID"]));
        }
    }

    /// <summary>
    /// A local stand-in of an outside HTTP server on 127.0.0.1 (a free port): answers each request with the JSON
    /// that the test's function gives for it (an empty body for ""), or 404 when it gives none; it keeps the requests it got.
    /// </summary>
    internal sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// A concurrent queue, because the listening loop adds to it on a pool thread while the
        /// test reads it.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public StandInServer(Func<HttpListenerRequest, string> answer)
        {
            Url = TestData.FreeUrl();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves one request at a time until Dispose closes the listener. GetContext then
            // throws, the catch swallows it, and the IsListening check ends the loop.
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext c = _listener.GetContext();
                        // Each request is recorded as method, path and query, the form the Graph
                        // test looks for.
                        Requests.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
                        string json = null;
                        try
                        {
                            // An exception from the answer function counts as no answer, so that
                            // request gets 404.
                            json = answer(c.Request);
                        }
                        catch (Exception)
                        {
                        }
                        // A null answer sends an empty body with 404, and "" sends an empty body
                        // with 200.
                        byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                        c.Response.StatusCode = json == null ? 404 : 200;
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
