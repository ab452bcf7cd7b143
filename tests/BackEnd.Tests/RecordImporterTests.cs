using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The record importers (004) as the integration service (008) calls them, on an installation with a Users
    /// project, against local stand-ins of Microsoft Graph and PowerSchool; and the converters they rest on.
    /// </summary>
    public class RecordImporterTests
    {
        private readonly ProductData _data = new ProductData();
        private readonly VNDataStore _users;

        public RecordImporterTests()
        {
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            _users = _data.AddProject(6, "Users", VNProject.ProjTemplate.Users, ProductData.Schema("MqCenCore", "Users.sql"));
            // The system's users data store (groups, locations): the Users project's database here
            _data.System.ExecuteNonQuery("INSERT INTO [tblDataStores] VALUES (0, " + (int)VNDataStore.DataStoreType.cenUsers + ", 'Users', '.', 0, '', '', 0)");
            _users.ExecuteNonQuery("INSERT INTO [tblGroup] VALUES (1, 'Users'), (2, 'Staff'), (3, 'Aides')");
        }

        private static MqCensusSessionCore OpenSession()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            return session;
        }

        /// <summary>A user import rule (a configuration item of the Settings project), due unless it ran lastRun</summary>
        private int Rule(ImportRule.SourceSystemType source, string serviceURL, string uniqueFields, string mappedFields, string lastRun = "NULL")
        {
            VNDataStore settings = _data.Store("Settings");
            int id = (int)settings.ExecuteScalar("SELECT COUNT(*) FROM [ConfigurationItems]") + 1;
            settings.ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [Interval], [LastRun], [EntityType], [SourceSystem], [Enabled], "
                + "[ClientID], [SecretKey], [ServiceURL], [TenantID], [UniqueFields], [MappedFields], [ImportAuthType]) VALUES (" + id + ", 4, " + id + ", 24, " + lastRun + ", 1, "
                + (int)source + ", 1, 'plugin', 's3cret', '" + serviceURL + "', 'school.org', '" + uniqueFields + "', '" + mappedFields + "', 3)");
            return id;
        }

        private string[] Users(string columns)
        {
            return _users.ExecuteQuery("SELECT " + columns + " FROM [tblUser] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))).ToArray();
        }

        private string[] Members(string group)
        {
            return _users.ExecuteQuery("SELECT m.[tUserName] FROM [tblGroupMembers] m JOIN [tblGroup] g ON g.[nID] = m.[nGroupID] WHERE g.[tName] = '" + group + "' ORDER BY m.[tUserName]")
                .Tables[0].Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
        }

        private static string GraphUser(string id, string given, string surname, string mail)
        {
            return "{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"" + id + "\",\"displayName\":\"" + given + " " + surname + "\",\"givenName\":\"" + given
                + "\",\"surname\":\"" + surname + "\",\"mail\":" + (mail == null ? "null" : "\"" + mail + "\"") + ",\"userPrincipalName\":\"" + given.ToLower() + "@school.onmicrosoft.com\"}";
        }

        [Fact]
        public void AzureADImportAddsTheMembersOfTheMappedGroupsPageByPageWithTheirManager()
        {
            int rule = Rule(ImportRule.SourceSystemType.MicrosoftAzure, "https://login.microsoftonline.com/{0}", "Id", "1=UserPrincipalName;3=GivenName;5=Surname;6=Mail;8=Manager;9=Id");
            _data.Store("ImportSettings").ExecuteNonQuery("INSERT INTO [tblImp_MappingGroup] VALUES (" + rule + ", 'Staff', 2), (" + rule + ", 'Teachers'' Aides', 3)");
            // Graph answers a request with a bearer token; the first page of a group's members links to the next
            Dictionary<string, string> graph = new Dictionary<string, string>();
            using (StandInServer server = new StandInServer(r => (r.Headers["Authorization"] ?? "").StartsWith("Bearer ")
                && graph.TryGetValue(Uri.UnescapeDataString(r.Url.PathAndQuery).Split(new[] { "?$select" }, StringSplitOptions.None)[0], out string json) ? json : null))
            {
                graph["/v1.0/groups?$filter=displayName eq 'Staff'"] = "{\"value\":[{\"id\":\"g1\",\"displayName\":\"Staff\"}]}";
                graph["/v1.0/groups?$filter=displayName eq 'Teachers'' Aides'"] = "{\"value\":[{\"id\":\"g2\",\"displayName\":\"Teachers' Aides\"}]}";
                graph["/v1.0/groups/g1/members"] = "{\"value\":[" + GraphUser("u1", "Ann", "Lee", "ann@school.org") + "," + GraphUser("u2", "Bob", "Ray", null) + "],"
                    + "\"@odata.nextLink\":\"" + server.Url + "v1.0/groups/g1/members?$skiptoken=2\"}";
                graph["/v1.0/groups/g1/members?$skiptoken=2"] = "{\"value\":[" + GraphUser("u3", "Cy", "Poe", "cy@school.org") + "]}";
                graph["/v1.0/groups/g2/members"] = "{\"value\":[" + GraphUser("u4", "Dee", "Fox", "dee@school.org") + "]}";
                graph["/v1.0/users/u1/manager"] = "{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"u9\",\"displayName\":\"Boss Lady\"}";
                Environment.SetEnvironmentVariable("GRAPH_BASE_URL", server.Url + "v1.0");
                MqCensusSessionCore session = OpenSession();
                new MSGraphImporter().GetUsers(session);
                session.CloseSession();
                Environment.SetEnvironmentVariable("GRAPH_BASE_URL", null);
                Assert.Contains("GET /v1.0/groups/g1/members?$select=UserPrincipalName,GivenName,Surname,Mail,Manager,Id", server.Requests.Select(Uri.UnescapeDataString));
            }

            Assert.Equal(new[] { "ann@school.onmicrosoft.com|Ann Lee|ann@school.org|Boss Lady|u1", "bob@school.onmicrosoft.com|Bob Ray|bob@school.onmicrosoft.com||u2",
                "cy@school.onmicrosoft.com|Cy Poe|cy@school.org||u3", "dee@school.onmicrosoft.com|Dee Fox|dee@school.org||u4" }, Users("UserName, Full_Name, Email_1, Supervisor, ExternalID"));
            Assert.Equal(new[] { "ann@school.onmicrosoft.com", "bob@school.onmicrosoft.com", "cy@school.onmicrosoft.com" }, Members("Staff"));
            Assert.Equal(new[] { "dee@school.onmicrosoft.com" }, Members("Aides"));
            Assert.Equal(4, Members("Users").Length);
            Assert.NotEqual(DBNull.Value, _data.Store("Settings").ExecuteScalar("SELECT [LastRun] FROM [ConfigurationItems] WHERE [nID] = " + rule));
        }

        private static string Page(HttpListenerRequest request, string list, string item, params string[] items)
        {
            int size = int.Parse(request.QueryString["pagesize"]);
            string[] page = items.Skip((int.Parse(request.QueryString["page"]) - 1) * size).Take(size).ToArray();
            return "{\"" + list + "\":{" + (page.Length == 0 ? "" : "\"" + item + "\":[" + string.Join(",", page) + "]") + "}}";
        }

        private static string PowerSchool(HttpListenerRequest r)
        {
            if (r.HttpMethod == "POST")
                return r.Url.AbsolutePath == "/oauth/access_token" && r.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("plugin:s3cret"))
                    && new StreamReader(r.InputStream).ReadToEnd() == "grant_type=client_credentials" ? "{\"access_token\":\"ps-token\",\"token_type\":\"Bearer\",\"expires_in\":\"3600\"}" : null;
            if (r.Headers["Authorization"] != "Bearer ps-token")
                return null;
            switch (r.Url.AbsolutePath)
            {
                case "/ws/v1/district/school":
                    return Page(r, "schools", "school", "{\"id\":\"7\",\"name\":\"Lincoln High\",\"addresses\":{\"physical\":{\"street\":\"1 Main St\",\"city\":\"Springfield\"}}}",
                        "{\"id\":\"8\",\"name\":\"Oak Elementary\"}");
                case "/ws/v1/school/7/student":
                    return Page(r, "students", "student",
                        "{\"id\":\"s1\",\"student_username\":\"amy.b\",\"name\":{\"first_name\":\"Amy\",\"last_name\":\"Bell\"},\"contact_info\":{\"email\":\"amy@lincoln.edu\"},\"schedule_setup\":{\"home_room\":\"101\"}}",
                        "{\"id\":\"s2\",\"student_username\":\"max.c\",\"name\":{\"first_name\":\"Max\",\"last_name\":\"Cole\"},\"schedule_setup\":{\"home_room\":\"102\"}}");
                case "/ws/v1/school/7/staff":
                    return Page(r, "staffs", "staff", "{\"id\":\"t1\",\"teacher_username\":\"ms.dunn\",\"name\":{\"first_name\":\"Eva\",\"last_name\":\"Dunn\"},\"emails\":{\"work_email\":\"dunn@lincoln.edu\"}}");
                case "/ws/v1/school/8/student":
                    return Page(r, "students", "student", "{\"id\":\"s3\",\"student_username\":\"zoe.k\",\"name\":{\"first_name\":\"Zoe\",\"last_name\":\"King\"},\"schedule_setup\":{\"home_room\":\"201\"}}");
                case "/ws/v1/school/8/staff":
                    return Page(r, "staffs", "staff");
            }
            return null;
        }

        private const string PowerSchoolMapping = "1=student_username;1=teacher_username;3=name.first_name;5=name.last_name;6=contact_info.email;6=emails.work_email;7=schedule_setup.home_room;9=id";

        [Fact]
        public void PowerSchoolImportAddsTheSchoolsPlacesAndTheirStudentsAndStaff()
        {
            using (StandInServer server = new StandInServer(PowerSchool))
            {
                Rule(ImportRule.SourceSystemType.PowerSchool, server.Url, "id", PowerSchoolMapping);
                MqCensusSessionCore session = OpenSession();
                new PowerSchoolConnector().ImportUsers(session);
                session.CloseSession();
            }

            const string school = @"USA \ Springfield \ Lincoln High";
            Assert.Equal(new[] { "USA", @"USA \ Springfield", school, school + @" \ 1", school + @" \ 1 \ 101", school + @" \ 1 \ 102" },
                _users.ExecuteQuery("SELECT [tName] FROM [tblLocation] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(new[] { "amy.b|Amy Bell|amy@lincoln.edu|5|" + school + "|1|s1", "max.c|Max Cole|max.c|6|" + school + "|1|s2", "ms.dunn|Eva Dunn|dunn@lincoln.edu||" + school + "|2|t1" },
                Users("UserName, Full_Name, Email_1, Location, School, Category, ExternalID").Take(3));
            // A school without an address has no places, but its students are imported all the same
            Assert.Equal(@"zoe.k|USA \ Oak Elementary|201", Users("UserName, School, Location").Last());
        }

        [Fact]
        public void ARuleThatIsNotDueImportsNothing()
        {
            using (StandInServer server = new StandInServer(PowerSchool))
            {
                Rule(ImportRule.SourceSystemType.PowerSchool, server.Url, "id", PowerSchoolMapping, "'" + DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                MqCensusSessionCore session = OpenSession();
                new PowerSchoolConnector().ImportUsers(session);
                session.CloseSession();
                Assert.Empty(server.Requests);
            }
            Assert.Empty(Users("nID"));
        }

        [Fact]
        public void UserImportRuleUpdatesTheUserItMatchesAndAddsTheOther()
        {
            int rule = Rule(ImportRule.SourceSystemType.MicrosoftAzure, "", "Guid", "1=Login;3=First;5=Last;6=Email;9=Guid");
            // The user match fields (setting 418): a user with the same Email_1 is the same user
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, 418, "[Email_1]");
            _users.ExecuteNonQuery("INSERT INTO [tblUser] ([nID], [UserName], [Full_Name], [Email_1]) VALUES (1, 'annl', 'Ann Old', 'ann@school.org')");
            DataTable records = new DataTable();
            foreach (string column in new[] { "Login", "First", "Last", "Email", "Guid" })
                records.Columns.Add(column);
            records.Rows.Add("ann.lee", "Ann", "Lee", "ann@school.org", "g-1");
            records.Rows.Add("bob.ray", "Bob", "Ray", "bob@school.org", "g-2");

            MqCensusSessionCore session = OpenSession();
            ImportRule importRule = ImportRuleCollection.Load<ImportRule>(ImportRule.ImportEntityType.UserEntity, ImportRule.SourceSystemType.MicrosoftAzure, session).Single();
            new UserImportRule(session, importRule).Import(records);
            session.CloseSession();

            Assert.Equal(new[] { "1|ann.lee|Ann Lee|ann@school.org|g-1||", "2|bob.ray|Bob Ray|bob@school.org|g-2|1|3" }, Users("nID, UserName, Full_Name, Email_1, ExternalID, State, Authentication"));
            Assert.Equal(new[] { 1, 1, 0 }, new[] { importRule.TotalSynchronized, importRule.TotalAdded, importRule.Errors });
            Assert.Equal(new[] { "ann.lee", "bob.ray" }, Members("Users"));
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

            Assert.Equal(new[] { "tSID", "Name", "Home.Street", "Home.Location.City" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "|Ann|1 Main St|Springfield", "|Bob|2 Elm St|" }, table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))));
        }

        public class Device { public string Id { get; set; } public string Model { get; set; } public List<string> Macs { get; set; } public int Slots { get; set; } }

        /// <summary>Writes a device's Model, encoded, into the Manufacturer field too, as 005's GoogleDataConverter does</summary>
        private class ModelConverter : IDataFieldConverter
        {
            public bool IsException(PropertyInfo sourcePropInfo) { return sourcePropInfo.Name == "Model"; }

            public string Convert(object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
            {
                additionalTargetFieldName = "Manufacturer";
                return Converter.RemoveSpecialCharacters((string)sourceValue);
            }
        }

        [Fact]
        public void ConverterWritesObjectsToAnAdoXmlFile()
        {
            new Converter(new ModelConverter()).ConvertToVNXML(new List<Device>
            {
                new Device { Id = "d1", Model = "HP & Co", Macs = new List<string> { "aa:bb", "cc:dd" }, Slots = 4 },
                new Device { Id = "d2", Macs = new List<string>() }
            }, new[] { "Manufacturer" }, _data.Root, "Devices.xml", null, "", "");

            DataTable file = XML.XMLADOFileToDataSet(Path.Combine(_data.Root, "Devices.xml")).Tables[0];
            Assert.Equal(new[] { "Manufacturer", "tSID", "Id", "Model", "Macs", "Slots" }, file.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The field converter's value, which it encoded, is written as it is (not encoded again)
            string model = Converter.RemoveSpecialCharacters("HP & Co");
            Assert.Equal(new[] { model + "||d1|" + model + "|aa:bb|4", "||d2|||0" }, file.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v.IfNull()))));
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
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public StandInServer(Func<HttpListenerRequest, string> answer)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext c = _listener.GetContext();
                        Requests.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
                        string json = null;
                        try
                        {
                            json = answer(c.Request);
                        }
                        catch (Exception)
                        {
                        }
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
