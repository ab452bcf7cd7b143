/*
 * Checks the web app's G Suite endpoints and the integration service's G Suite sync against a
 * local directory server built from in-memory device data, which the endpoints both read and
 * change. The constructor builds the installation: a core view, a Users project, the Google, token
 * and Azure AD configuration items, and the import folder. It then starts the server, whose
 * address reaches the web app through an environment variable that Dispose clears. Tests call
 * endpoints through CoreWeb, then read the import file, the stores through Rows, or the device
 * list itself.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CyneZo;
using GoogleDirectoryServer;
using Google.Apis.Auth;
using MqCenCore;
using MqUtilsNET;
using Owin;
using RalmeVik;
using ServiceCensusCore;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The G Suite jobs of the web app (005) through MVC, against the stand-in of Google's Directory API (customer
    /// C01 of school.org, three Chrome OS devices in pages of two) with the Google token stored in the system, and
    /// RalmeVik's (008) G Suite sync; the users ann and the Azure AD and Google import rules are in the installation.
    /// </summary>
    public class GSuiteTests : IDisposable
    {
        private readonly ProductData _data = new ProductData();
        /// <summary>
        /// Three devices in pages of two make the import fetch a second page. The first device has
        /// padded model text, user fields and an enrollment time; the second has only an org unit;
        /// the third has neither.
        /// </summary>
        private readonly DirectoryData _google = new DirectoryData
        {
            Token = "at1", PageSize = 2,
            Customer = { Id = "C01", CustomerDomain = "school.org", OrganizationName = "Springfield Schools" },
            Devices =
            {
                new ChromeOsDevice { DeviceId = "d1", SerialNumber = "S1", Model = " Acer Chromebook 14 ", OrgUnitPath = "/Staff", AnnotatedUser = "ann@school.org", RecentUsers = { "ann@school.org", "bo@school.org" }, LastEnrollmentTime = "2019-08-27T19:28:35.599Z" },
                new ChromeOsDevice { DeviceId = "d2", SerialNumber = "S2", Model = "HP Chromebook", OrgUnitPath = "/Lab" },
                new ChromeOsDevice { DeviceId = "d3", SerialNumber = "S3", Model = "Acer C720" }
            }
        };
        private readonly DirectoryServer _directory;

        public GSuiteTests()
        {
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            // Runs only the last statement of the views script: the split on ';' leaves blank
            // pieces after the final semicolon, which the Trim check skips.
            _data.System.ExecuteNonQuery(File.ReadAllText(ProductData.Schema("005_Core", "Views.sql")).Split(';').Last(s => s.Trim().Length > 0));
            // User 1 has the address of the first device's annotated user, and the customer is
            // expected later as a new user with a higher nID.
            _data.AddProject(6, "Users", VNProject.ProjTemplate.Users, ProductData.Schema("MqCenCore", "Users.sql")).ExecuteNonQuery("INSERT INTO [tblUser] ([nID], [UserName], [Email_1]) VALUES (1, 'ann', 'ann@school.org')");
            // The token is issued now with a one-hour lifetime, so it has not expired while the
            // tests run; its access token equals the directory's Token.
            string token = "{\"access_token\":\"at1\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"rt1\",\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
            // Three items: the Google rule with client, secret and customer C01; the stored token;
            // and a third with Enabled 0 that holds the Azure AD client and tenant the sign-in
            // test expects.
            _data.Store("Settings").ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [EntityType], [SourceSystem], [Enabled], [ClientID], [SecretKey], [TenantID], [ImportAnnotatedFields], [Configuration]) VALUES "
                + "(1, 4, 1, 1, 2, 1, 'gclient', 'gsecret', 'C01', 1, NULL), (2, 4, 2, 2, 3, 1, NULL, NULL, NULL, NULL, '" + token + "'), (3, 4, 3, 1, 1, 0, 'aclient', NULL, 'T1', NULL, NULL)");
            // The folder the web app writes to (Import\ExternalData\ChromeOsDevices, one name on Linux) is the import rule's
            string import = Path.Combine(VIZORInstallation.ServerFolder(), "Import");
            Directory.CreateDirectory(Path.Combine(import, "ExternalData\\ChromeOsDevices"));
            // The link sits in the server folder under the whole backslash path as one name. It
            // points, relative to that folder, at the real nested folder, so both spellings reach
            // the same files. WaitForExit makes sure the link exists before any test runs.
            System.Diagnostics.Process.Start("ln", "-s \"Import/ExternalData\\ChromeOsDevices\" \"" + import + "\\ExternalData\\ChromeOsDevices\"").WaitForExit();
            string url = TestData.FreeUrl() + "admin/directory/v1/";
            _directory = new DirectoryServer(_google);
            _directory.Start(url);
            Environment.SetEnvironmentVariable("GOOGLE_DIRECTORY_BASE_URL", url);
        }

        public void Dispose()
        {
            _directory.Stop();
            Environment.SetEnvironmentVariable("GOOGLE_DIRECTORY_BASE_URL", null);
        }

        private string[] Rows(string store, string sql)
        {
            // Joins each row's values with '|'. DBNull prints as empty, which gives fields such as
            // '/Lab||'.
            return _data.Store(store).ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        [Fact]
        public void TheImportWritesEveryDeviceOfEveryPageToTheFileAddsTheirChoicesAndLinksTheCustomer()
        {
            Assert.Equal("/GSuite/IndexAsync", CoreWeb.Call("/GSuite/ChomeOSDevicesToXML").RedirectLocation);

            DataTable file = XML.XMLADOFileToDataSet(Path.Combine(VIZORInstallation.ServerFolder(), @"Import\ExternalData\ChromeOsDevices", "ChromeOSDevices.xml")).Tables[0];
            // Expected: the model trimmed, its first word split off as manufacturer, the annotated
            // address given as the user name, recent users joined with ';', and empty fields where
            // the directory had nothing.
            Assert.Equal(new[] { "d1|S1|Acer|Acer Chromebook 14|/Staff|ann|ann@school.org;bo@school.org", "d2|S2|HP|HP Chromebook|/Lab||", "d3|S3|Acer|Acer C720|||" },
                file.Rows.Cast<DataRow>().Select(r => string.Join("|", new[] { "tSID", "SerialNumber", "Manufacturer", "Model", "OrgUnitPath", "AnnotatedUser", "RecentUsers" }.Select(c => r[c]))));
            Assert.Equal(DateTime.Parse("2019-08-27T19:28:35.599Z").ToShortDateString(), file.Rows[0]["LastEnrollmentTime"]);
            Assert.Equal(new[] { "1|Acer", "2|HP" }, Rows("Inventory", "SELECT nID, tName FROM Manufacturers ORDER BY nID"));
            Assert.Equal(new[] { "Acer Chromebook 14|1", "HP Chromebook|2", "Acer C720|1" }, Rows("Inventory", "SELECT tName, nDependentFieldID FROM Models ORDER BY nID"));
            Assert.Equal(new[] { "/Staff", "/Lab" }, Rows("Inventory", "SELECT tName FROM OrganisationalUnits ORDER BY nID"));
            // The customer becomes one new user with the organisation name, domain and customer
            // id.
            Assert.Equal(new[] { "Springfield Schools|school.org|C01|3" }, Rows("Users", "SELECT Full_Name, Email_1, ExternalID, Category FROM tblUser WHERE nID > 1"));
        }

        [Fact]
        public void TwoDevicesMoveToTheOrgUnitInOneRequest()
        {
            Assert.Contains("OUs updated", CoreWeb.Call("/GSuite/UpdateDevicesOU", "{\"Devices\":[\"d1\",\"d2\"],\"OU\":\"/Staff/Lab 2\"}").Text);

            Assert.Equal(new[] { "/Staff/Lab 2", "/Staff/Lab 2", null }, _google.Devices.Select(d => d.OrgUnitPath));
        }

        [Fact]
        public void EachOfTwoDevicesIsDisabledAndAnUnknownOneIsNot()
        {
            Assert.Contains("\"Result\":true", CoreWeb.Call("/GSuite/DisableDevices", "{\"Devices\":[\"d1\",\"d2\"]}").Text);
            Assert.Contains("\"Result\":false", CoreWeb.Call("/GSuite/DisableDevices", "{\"Devices\":[\"d9\"]}").Text);

            Assert.Equal(new[] { "DISABLED", "DISABLED", null }, _google.Devices.Select(d => d.Status));
        }

        [Fact]
        public void AUserThatGoogleOrAzureADSignedInGetsALogonTokenOfTheirAccount()
        {
            // Google's certificates, as the library keeps them once fetched, sign the ID token, for the Google rule's client
            // when the web app started with the Google sign-in (SYS_GOOGLE_AUTHID 1)
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.SYS_GOOGLE_AUTHID, "1");
            new Startup().Configuration(new AppBuilder());
            // This key signs the test ID tokens. It is put into the library's certificate cache
            // under the address the library loads Google's certificates from, so verification uses
            // this key.
            RSA google = RSA.Create();
            Type verification = typeof(GoogleJsonWebSignature).Assembly.GetType("Google.Apis.Auth.SignedTokenVerification");
            // Private members reached by reflection: the verification class's static certificate
            // cache and, on its base type, the dictionary keyed by certificate address.
            object cache = verification.GetField("s_certificateCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ((IDictionary)cache.GetType().BaseType.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache))["https://www.googleapis.com/oauth2/v3/certs"] = Activator.CreateInstance(
                verification.GetNestedType("CertificateCacheBase", BindingFlags.NonPublic).GetNestedType("CachedCertificates", BindingFlags.NonPublic), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new AsymmetricAlgorithm[] { google }, DateTimeOffset.UtcNow }, null);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Builds header.claims in base64url, with the Google issuer, the user's address, the
            // given audience and an expiry 600 s after now. It then appends the RS256 signature,
            // SHA-256 with PKCS#1 padding, over the ASCII of that text.
            string IdToken(string audience)
            {
                string token = Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." + Base64Url("{\"iss\":\"https://accounts.google.com\",\"sub\":\"g1\",\"email\":\"ann@school.org\",\"aud\":\"" + audience + "\",\"iat\":" + now + ",\"exp\":" + (now + 600) + "}");
                return token + "." + Base64Url(google.SignData(Encoding.ASCII.GetBytes(token), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            string jwt = IdToken("gclient");

            string google1 = CoreWeb.Call("/GSuite/LogOn?id_token=" + jwt).RedirectLocation;
            // Replacing the last four characters with 'AAAA' breaks the signature, so the logon
            // page comes back without a token.
            Assert.Equal("/connect/logon.asp", CoreWeb.Call("/GSuite/LogOn?id_token=" + jwt.Substring(0, jwt.Length - 4) + "AAAA").RedirectLocation);
            // An ID token that Google issued to another app
            Assert.Equal("/connect/logon.asp", CoreWeb.Call("/GSuite/LogOn?id_token=" + IdToken("another-client")).RedirectLocation);

            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.AzureAuth, "1");
            AppBuilder app = new AppBuilder();
            new Startup().Configuration(app);
            Assert.Equal("True", CoreWeb.Call("/MSAuth/IsEnabled").Text);
            // Exactly one registration's first argument must be OpenID Connect options, and its
            // client must be that of configuration item 3.
            Assert.Equal("aclient", app.Middleware.Select(m => m.Value[0]).OfType<Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions>().Single().ClientId);
            // Sign-in returns a redirect to the identity endpoint and a cookie; the next call
            // sends that cookie and gets the token redirect.
            CoreWeb.Reply signedIn = CoreWeb.SignIn(app, "/MSAuth/GetIdentity", "ann@school.org");
            Assert.Equal("/MSAuth/GetIdentity", signedIn.RedirectLocation);
            string azure = CoreWeb.Call("/MSAuth/GetIdentity", app: app, cookies: signedIn.Cookies[0]).RedirectLocation;
            Assert.Equal("/connect/logon.asp", CoreWeb.Call("/MSAuth/GetIdentity", app: app, cookies: CoreWeb.SignIn(app, "/MSAuth/GetIdentity", "zoe@school.org").Cookies[0]).RedirectLocation);

            Assert.StartsWith("/connect/logon.asp?Token=", google1);
            Assert.StartsWith("/connect/logon.asp?Token=", azure);
            // The value after '=' in each redirect must be a stored token for the same user, one
            // row per sign-in, the two rows differing in the last column. Sorting both sides
            // ignores row order.
            Assert.Equal(new[] { google1.Split('=')[1] + "|ann|99", azure.Split('=')[1] + "|ann|0" }.OrderBy(r => r), Rows("System", "SELECT * FROM tblLogonTokens").OrderBy(r => r));
        }

        private static string Base64Url(string text)
        {
            return Base64Url(Encoding.UTF8.GetBytes(text));
        }

        private static string Base64Url(byte[] bytes)
        {
            // Base64url as JWTs use it: padding is removed and '+' and '/' are replaced. For
            // example, 'ab' encodes to 'YWI=' and becomes 'YWI'.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void RalmeVikSyncsTheDevicesThroughTheWebAppAndImportsThemWhenDueAndNotWhenTheRuleIsDisabled()
        {
            // Each request to the web API address is answered with the redirect the web app itself
            // returns for that path, so the sync runs the real import action; the requests are
            // recorded.
            using (StandInServer web = new StandInServer(r => CoreWeb.Call(r.Url.PathAndQuery).RedirectLocation))
            {
                _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.WebAPIURL, web.Url);
                // Item 5 is the sync task, stored with Enabled 0, Interval 24 and no LastRun.
                _data.Store("Settings").ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [EntityType], [SourceSystem], [Enabled], [Interval]) VALUES (5, 4, 5, 3, 2, 0, 24)");
                // Import rule 8 reads the folder the web app writes and keys records on tSID,
                // which the assertions find as ExternalID. Its mapping adds serial number,
                // manufacturer and model.
                _data.Store("ImportSettings").ExecuteNonQuery("INSERT INTO [tblImp_Rules] VALUES (8, 'GoogleChromebooks', 'ExternalData\\ChromeOsDevices', 1, 'tSID', 2)");
                _data.Store("ImportSettings").ExecuteNonQuery("INSERT INTO [tblImp_Mapping] VALUES (8, 'SerialNumber', 3), (8, 'Manufacturer', 4), (8, 'Model', 5)");

                new ServiceTasksExecuter().ExecuteAll();
                Assert.Empty(web.Requests);

                _data.Store("Settings").ExecuteNonQuery("UPDATE [ConfigurationItems] SET [Enabled] = 1 WHERE [nID] = 5");
                new ServiceTasksExecuter().ExecuteAll();
                // Once enabled, and with no last run, the task is due: one request, then the
                // written file imported into Assets.
                Assert.Equal(new[] { "GET /GSuite/ChomeOSDevicesToXML" }, web.Requests);
                Assert.Equal(new[] { "d1|S1|Acer|Acer Chromebook 14", "d2|S2|HP|HP Chromebook", "d3|S3|Acer|Acer C720" }, Rows("Inventory", "SELECT ExternalID, SerialNumber, Manufacturer, Model FROM Assets ORDER BY nID"));
                Assert.NotEqual(DBNull.Value, _data.Store("Settings").ExecuteScalar("SELECT [LastRun] FROM [ConfigurationItems] WHERE [nID] = 5"));
            }
        }
    }
}
