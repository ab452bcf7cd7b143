/*
 * Drives the controllers of ServiceCensusCore through the CoreWeb helpers on a new ProductData for
 * each test, then checks the replies and reads the stores to see what the requests wrote. The
 * constructor sends the event log into the data root and runs the view scripts on the system store
 * and the query and web-view scripts on Inventory. Only then does it insert the three assets,
 * because the scripts must have run first. Endpoints that need a signed-in user go through Post,
 * which starts the app with Azure AD sign-in on its first call, signs in ana, and reuses her
 * cookie for the rest of that test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using CyneZo;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Owin.Security.OAuth;
using MqCenCore;
using MqUtilsNET;
using Owin;
using ServiceCensusCore;
using ServiceCensusCore.Controllers;
using ServiceCensusCore.Models;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The jobs of the web app ServiceCensusCore (005), each through its controller as MVC runs it for a request, on an
    /// installation that each test builds, whose Inventory holds the assets 1 and 2 at location 5 and 3 at location 6.
    /// </summary>
    public class ServiceCoreTests
    {
        /// <summary>
        /// The address that the icon action redirects to when a view has no usable image.
        /// </summary>
        private const string DefaultIcon = "/connect/theme/images/images/sliconrec.png";

        private readonly ProductData _data = new ProductData();
        private readonly VNDataStore _inventory;

        public ServiceCoreTests()
        {
            // Each test logs into its own folder, so logs from different tests do not mix.
            MqEventLog.LogFile = Path.Combine(_data.Root, "MqEventLog.log");
            Run(_data.System, ProductData.Schema("005_Core", "Views.sql"));
            _inventory = _data.Store("Inventory");
            Run(_inventory, ProductData.Schema("MqCenCore", "Queries.sql"));
            Run(_inventory, ProductData.Schema("005_Core", "WebViews.sql"));
            _inventory.ExecuteNonQuery("INSERT INTO [Assets] ([nID], [Name], [SerialNumber], [Location]) VALUES (1, 'PC <1>', 'S1', 5), (2, 'PC2', 'S2', 5), (3, 'PC3', 'S3', 6)");
        }

        /// <summary>
        /// Statements are split on every ';', so a script must not contain one inside a literal;
        /// blank pieces such as the tail after the last ';' are skipped.
        /// </summary>
        private static void Run(VNDataStore store, string script)
        {
            foreach (string statement in File.ReadAllText(script).Split(';').Where(s => s.Trim().Length > 0))
                store.ExecuteNonQuery(statement);
        }

        /// <summary>
        /// Returns only the first column of each row, as the ID comparisons need.
        /// </summary>
        private object[] Column(string sql)
        {
            return _inventory.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]).ToArray();
        }

        /// <summary>
        /// Both are built on the first Post and kept for the rest of the test.
        /// </summary>
        private AppBuilder _app;
        private HttpCookie _signedIn;

        /// <summary>A POST of ana's, signed in with Azure AD</summary>
        private string Post(string url, string json)
        {
            if (_app == null)
            {
                _app = AzureADSignIn();
                _signedIn = CoreWeb.SignIn(_app, "/MSAuth/GetUser", "ana").Cookies[0];
            }
            return CoreWeb.Call(url, json, _app, cookies: _signedIn).Text;
        }

        [Fact]
        public void CurrencySumsAndProductsAreWrittenInTheCultureAndAnEmptyValueCountsAsZero()
        {
            // es-ES reads the comma as the decimal mark and ignores the currency sign: 1,50 + 2
            // gives 3,50.
            Assert.Equal("3,50", CoreWeb.Call("/VNMathCalc/APlusB_Curr?V1=1,50 €&V2=2&L=es-ES").Text);
            // An empty V1 counts as 0, so the sum is just V2.
            Assert.Equal("2", CoreWeb.Call("/VNMathCalc/APlusB_Curr?V1=&V2=2&L=es-ES").Text);
            // en-US with a dollar sign: 3 × 1.25 gives 3.75.
            Assert.Equal("3.75", CoreWeb.Call("/VNMathCalc/ATimesB_Curr?Q=3&V=$1.25&L=en-US").Text);
        }

        [Fact]
        public void TheChoiceListSQLOfAFieldOrATableListsItsValuesByNameAndThereIsNoneForAnUnknownProject()
        {
            _inventory.ExecuteNonQuery("INSERT INTO [AssetTypes] ([nID], [tName]) VALUES (1, 'Laptop'), (2, 'Cable'), (3, 'Desk')");
            _inventory.ExecuteNonQuery("INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType]) VALUES ('AssetTypes', 32)");
            string sql = CoreWeb.Call("/VNChoices/GetSQL?Proj=1&FID=7").Text;
            Assert.Equal(new object[] { "Cable", "Desk", "Laptop" }, _inventory.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(r => r["tName"]).ToArray());
            // Naming the table and the data-store type directly gives the same SQL as the field
            // lookup.
            Assert.Equal(sql, CoreWeb.Call("/VNChoices/GetSQL?Proj=1&TBL=AssetTypes&DS=32").Text);
            // An unknown project gives an empty reply instead of an error.
            Assert.Equal("", CoreWeb.Call("/VNChoices/GetSQL?Proj=99&FID=7").Text);
        }

        [Fact]
        public void TheDispatcherOpensAViewSessionOfTheRequestsTokenOrElseTheLogon()
        {
            _data.System.ExecuteNonQuery("INSERT INTO [tblViews] ([nID], [tName]) VALUES (4, 'Assets'), (5, 'Stock')");
            _data.System.ExecuteNonQuery("INSERT INTO [tblViewSessions] VALUES (1, 'T1', 'Inventory', 4), (2, 'T1', 'Inventory', 5), (3, 'T2', 'Inventory', 4)");
            // TokenCreator echoes the Token cookie of the request.
            Assert.Equal("T1", CoreWeb.Call("/TokenCreator", cookies: new HttpCookie("Token", "T1")).Text);
            // With T1 and view 5, the dispatcher reuses T1's existing Stock session 2, resolves
            // the view's name, and passes Issue along.
            Assert.Equal("http://127.0.0.1/connect/view.asp?VS=2&Project=Inventory&View=Stock&Issue=7&Token=T1",
                CoreWeb.Call("/URLDispatcher?Project=Inventory&View=5&Issue=7", current: true, cookies: new HttpCookie("Token", "T1")).RedirectLocation);
            // T2 has no session of Stock: a new one is made from its first
            Assert.Equal("http://127.0.0.1/connect/view.asp?VS=4&Project=Inventory&View=Stock&Token=T2", CoreWeb.Call("/URLDispatcher?Project=Inventory&View=Stock&Token=T2", current: true).RedirectLocation);
            // The new session row keeps the token, the project and the view's ID 4, which was
            // found from the name Stock.
            Assert.Equal(new object[] { "T2", "Inventory", 4 }, _data.System.ExecuteQuery("SELECT [tToken], [tProject], [nViewID] FROM [tblViewSessions] WHERE [nID] = 4").Tables[0].Rows[0].ItemArray);
            // Without a Token cookie, TokenCreator returns an empty string.
            Assert.Equal("", CoreWeb.Call("/TokenCreator").Text);
            // Without a token, the dispatcher sends the user to the logon page with UD=1 and the
            // request's project and view.
            Assert.Equal("/connect/logon.asp?UD=1&Project=Inventory&View=5", CoreWeb.Call("/URLDispatcher?Project=Inventory&View=5", current: true).RedirectLocation);
        }

        [Fact]
        public void TheResourcesOfAViewAreThoseOfTheCultureOfTheStartWithoutItsEdition()
        {
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.DefaultLanguageLCID, "es-ES_EDU");
            // Startup must run after the setting changes so that it reads the new culture.
            new Startup().Configuration(new AppBuilder());
            // The part after the underscore is dropped, leaving es-ES in both the folder and the
            // file name.
            Assert.Equal("/connect/Assets/localization/es-ES/Resourcesv.es-ES.js", CoreWeb.Call("/ViewUI/GetResources?view=Assets").RedirectLocation);
        }

        [Fact]
        public void TheIconOfAViewIsItsImageFileOrTheAddressARecordHoldsOrElseTheDefault()
        {
            string pic = Path.Combine(_data.Root, "pc.png");
            File.WriteAllBytes(pic, new byte[] { 1, 2, 3 });
            // View 4's image is a file path, and view 5's is a field reference that each record
            // resolves.
            _data.System.ExecuteNonQuery("INSERT INTO [tblViews] VALUES (4, 'Assets', '" + pic + "'), (5, 'Stock', '[Model]')");
            _inventory.ExecuteNonQuery("UPDATE [Assets] SET [Model] = '/connect/pics/pc2.png' WHERE [nID] = 2");
            CoreWeb.SessionState browser = new CoreWeb.SessionState();
            // A file path is served as the file's bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, Icon(browser, 1, 1, 4).Bytes);
            // Record 2's Model holds an address, so the reply redirects there.
            Assert.Equal("/connect/pics/pc2.png", Icon(browser, 1, 2, 5).RedirectLocation);
            // Record 1 has no Model, so the default icon is used.
            Assert.Equal(DefaultIcon, Icon(browser, 1, 1, 5).RedirectLocation);
            // An unknown project also falls back to the default.
            Assert.Equal(DefaultIcon, Icon(browser, 99, 1, 4).RedirectLocation);
        }

        private static CoreWeb.Reply Icon(CoreWeb.SessionState browser, int project, int id, int view)
        {
            // Calls GetImage directly on a new controller with the URL and the shared browser
            // session around it.
            return CoreWeb.Action(new ViewIconController(), "/ViewIcon/GetImage/" + id + "?project=" + project + "&View=" + view, c => c.GetImage(project, id), browser);
        }

        [Fact]
        public void TheDataOfAWebViewIsItsTemplateFilledWithTheRecordsValuesAndNothingForAnUnknownView()
        {
            // Attribute 1 is the template and attribute 2 the query, in which %1 takes the
            // requested ID.
            _inventory.ExecuteNonQuery("INSERT INTO [tblWebViewAttributes] VALUES (7, 1, '<asset name=\"[Name]\" serial=\"[SerialNumber]\"/>'), "
                + "(7, 2, 'SELECT [Name], [SerialNumber] FROM [Assets] WHERE [nID] = %1')");
            // Field values are XML-escaped when they go into the template.
            Assert.Equal("<asset name=\"PC &lt;1&gt;\" serial=\"S1\"/>", CoreWeb.Call("/VNWeb/GetData?ID=1&Proj=1&View=7").Text);
            Assert.Equal("<asset name=\"PC2\" serial=\"S2\"/>", CoreWeb.Call("/VNWeb/GetData?ID=2&Proj=1&View=7").Text);
            // View 8 has no attributes, so the reply is empty.
            Assert.Equal("", CoreWeb.Call("/VNWeb/GetData?ID=1&Proj=1&View=8").Text);
        }

        [Fact]
        public void TheRecordsFoundAtALocationAreAuditedNowAndAnUnknownProjectIsAnError()
        {
            string found = Post("/Resources/FindRecordsByLocation", "{\"UserName\":\"ana\",\"ProjectName\":\"Inventory\",\"LocationID\":5}");
            Assert.Contains("\"IdCollection\":[1,2]", found);
            // The query returns exactly 1 and 2, so asset 3, at location 6, was not audited.
            Assert.Equal(new object[] { 1, 2 }, Column("SELECT [nID] FROM [Assets] WHERE [LastAudit] > '" + DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss") + "' ORDER BY [nID]"));
            string unknown = Post("/Resources/FindRecordsByLocation", "{\"UserName\":\"ana\",\"ProjectName\":\"Nowhere\",\"LocationID\":6}");
            Assert.Contains("\"Result\":false", unknown);
            // An unknown project is reported in the JSON with Result false instead of as an HTTP
            // error.
            Assert.Contains("There is no project Nowhere", unknown);
        }

        [Fact]
        public void UpdateFieldsWritesTheValuesIntoTheRecordAndAnswersJSON()
        {
            // Without a sign-in: 401, and nothing written
            Assert.Equal(401, CoreWeb.Call("/Resources/UpdateFields", "{\"UserName\":\"ana\",\"ProjectName\":\"Inventory\",\"RecordId\":2,\"fieldValues\":\"3=S2-B\"}").StatusCode);
            // Confirms that the rejected call left the serial number unchanged.
            Assert.Equal("S2", _inventory.ExecuteScalar("SELECT [SerialNumber] FROM [Assets] WHERE [nID] = 2"));
            // fieldValues is a list of fieldID=value pairs separated by ';', with URL-encoded
            // values; field 3 maps to SerialNumber and field 4 to Manufacturer.
            Assert.Equal("{\"Result\":true,\"ErrorCodes\":null}", Post("/Resources/UpdateFields", "{\"UserName\":\"ana\",\"ProjectName\":\"Inventory\",\"RecordId\":2,\"fieldValues\":\"3=S2-B;4=Dell%20Inc\"}"));
            Assert.Equal(new object[] { "S2-B", "Dell Inc" }, _inventory.ExecuteQuery("SELECT [SerialNumber], [Manufacturer] FROM [Assets] WHERE [nID] = 2").Tables[0].Rows[0].ItemArray);
            Assert.Contains("There is no project Nowhere", Post("/Resources/UpdateFields", "{\"UserName\":\"ana\",\"ProjectName\":\"Nowhere\",\"RecordId\":2,\"fieldValues\":\"3=S\"}"));
        }

        [Fact]
        public void TheConfigurationSettingsOfARecordAreItsValuesOfTheFieldsGiven()
        {
            string settings = Post("/Resources/GetConfigurationSettings", "{\"UserName\":\"ana\",\"ProjectName\":\"Inventory\",\"RecordId\":1,\"fieldValues\":\"1=x;3=y\"}");
            // Each field ID gets the record's own value, URL-encoded, whatever value was sent ("PC
            // <1>" becomes PC%20%3C1%3E).
            Assert.Contains("\"Data\":\"1=PC%20%3C1%3E;3=S1\"", settings);
            // Without a RecordId there is no record, and Data is null.
            Assert.Contains("\"Data\":null", Post("/Resources/GetConfigurationSettings", "{\"UserName\":\"ana\",\"ProjectName\":\"Inventory\",\"fieldValues\":\"1=x\"}"));
        }

        [Fact]
        public void DeleteBatchDeletesTheRecordsOfTheProjectAndNoneOfAnUnknownOne()
        {
            // Without a sign-in: 401, and nothing deleted
            Assert.Equal(401, CoreWeb.Call("/ServiceCore/DeleteBatch", "{\"UserID\":1,\"Project\":1,\"RecordIDs\":[1,3]}").StatusCode);
            Assert.Equal(new object[] { 1, 2, 3 }, Column("SELECT [nID] FROM [Assets]"));
            // Records 1 and 3 are deleted; record 2 stays.
            Post("/ServiceCore/DeleteBatch", "{\"UserID\":1,\"Project\":1,\"RecordIDs\":[1,3]}");
            Assert.Equal(new object[] { 2 }, Column("SELECT [nID] FROM [Assets]"));
            Assert.Contains("\"Result\":false", Post("/ServiceCore/DeleteBatch", "{\"UserID\":1,\"Project\":99,\"RecordIDs\":[2]}"));
            Assert.Equal(new object[] { 2 }, Column("SELECT [nID] FROM [Assets]"));
        }

        [Fact]
        public void TheUserConfirmsInventoryRecordsOnlyAndTheyAreAuditedWithIt()
        {
            Assert.Contains("\"Result\":true", Post("/ServiceCore/UserConfirmation", "{\"UserID\":1,\"Project\":1,\"RecordIDs\":[2,3]}"));
            // Both records get a confirmation time equal to their LastAudit.
            Assert.Equal(new object[] { 2, 3 }, Column("SELECT [nID] FROM [Assets] WHERE [User_Confirmation] IS NOT NULL AND [LastAudit] = [User_Confirmation] ORDER BY [nID]"));
            Assert.Contains("\"Result\":false", Post("/ServiceCore/UserConfirmation", "{\"UserID\":1,\"Project\":3,\"RecordIDs\":[1]}"));
            Assert.Equal(new object[] { 2, 3 }, Column("SELECT [nID] FROM [Assets] WHERE [User_Confirmation] IS NOT NULL ORDER BY [nID]"));
        }

        [Fact]
        public void TheListOfASavedQueryHasTheColumnsOfItsLayoutForASignedInUserOnly()
        {
            // Query 10 keeps the assets at location 5, so the list holds assets 1 and 2.
            _inventory.ExecuteNonQuery("INSERT INTO [tblQueries] VALUES (10, 'At 5', '[Location] = 5')");
            _inventory.ExecuteNonQuery("INSERT INTO [tblLayoutFields] VALUES (2, 3, 2), (2, 1, 1)");
            const string list = "/ServiceCore/GetList?project=Inventory&QueryID=10&LayoutID=2";
            AppBuilder app = new AppBuilder();
            new Startup().Configuration(app);
            // Without AzureAuth nothing signs in
            Assert.Equal(401, CoreWeb.Call(list, app: app).StatusCode);
            app = AzureADSignIn();
            HttpCookie ana = CoreWeb.SignIn(app, list, "ana").Cookies[0];
            Assert.Equal("[{\"nID\":1,\"Name\":\"PC \\u003c1\\u003e\",\"Serial Number\":\"S1\"},{\"nID\":2,\"Name\":\"PC2\",\"Serial Number\":\"S2\"}]",
                CoreWeb.Call(list, app: app, cookies: ana).Text);
            // An unknown query gives an empty reply.
            Assert.Equal("", CoreWeb.Call("/ServiceCore/GetList?project=Inventory&QueryID=11&LayoutID=2", app: app, cookies: ana).Text);
            // Without the cookie, the 401 is challenged: to the sign-in page
            Assert.Equal("/signin-oidc?ReturnUrl=" + HttpUtility.UrlEncode(list), CoreWeb.Call(list, app: app).RedirectLocation);
        }

        /// <summary>The web app started with the Azure AD sign-in: the setting AzureAuth 1 and an Azure AD import rule</summary>
        private AppBuilder AzureADSignIn()
        {
            // Both the AzureAuth setting and the import rule with its client and tenant must be
            // stored before Startup runs, since Configuration reads them.
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.AzureAuth, "1");
            _data.Store("Settings").ExecuteNonQuery("INSERT INTO [ConfigurationItems] ([nID], [ItemType], [ItemID], [EntityType], [SourceSystem], [ClientID], [TenantID]) VALUES (9, 4, 9, 1, 1, 'aclient', 'T1')");
            AppBuilder app = new AppBuilder();
            new Startup().Configuration(app);
            return app;
        }

        [Fact]
        public void ARequestIsAuthenticatedWhenItCarriesTheCookieOfAnAzureADSignIn()
        {
            AppBuilder app = AzureADSignIn();
            HttpCookie cookie = CoreWeb.SignIn(app, "/MSAuth/GetUser", "ana@school.org").Cookies[0];
            // The sign-in cookie alone authenticates the request.
            Assert.Equal("True", CoreWeb.Call("/MSAuth/IsAuthenticated", app: app, cookies: cookie).Text);
            Assert.Equal("False", CoreWeb.Call("/MSAuth/IsAuthenticated", app: app).Text);
        }

        [Fact]
        public void TheUserIsTheNameGivenAtTheSignInUntilTheyLogOut()
        {
            AppBuilder app = AzureADSignIn();
            HttpCookie cookie = CoreWeb.SignIn(app, "/MSAuth/GetUser", "ana@school.org").Cookies[0];
            Assert.Equal("ana@school.org", CoreWeb.Call("/MSAuth/GetUser", app: app, cookies: cookie).Text);
            // LogOut answers with the cookie already expired.
            Assert.True(CoreWeb.Call("/MSAuth/LogOut", app: app, cookies: cookie).Cookies[cookie.Name].Expires < DateTime.Now);
            // After logout the old cookie is no longer accepted, and GetUser redirects.
            Assert.Equal(302, CoreWeb.Call("/MSAuth/GetUser", app: app, cookies: cookie).StatusCode);
        }

        [Fact]
        public void ClearingTheAzureADTokenCacheOfAUserKeepsTheTokensOfTheOthers()
        {
            // Each user gets a separate ADALTokenCache, and each cache receives a token.
            foreach (string user in new[] { "ana", "bo" })
                new AuthenticationContext("https://login.microsoftonline.com/T1", new ADALTokenCache(user)).AcquireTokenAsync("https://graph.microsoft.com", new ClientCredential("aclient", "secret")).Wait();
            new ADALTokenCache("ana").Clear();
            // Clearing ana's cache removes only her entry from the shared list.
            Assert.Equal(new[] { "bo" }, ApplicationDbContext.UserTokenCacheList.Select(c => c.webUserUniqueId));
        }

        [Fact]
        public void TheStartSetsTheDefaultCultureAndTheTokenServerOnlyWithTheServicesSession()
        {
            AppBuilder app = new AppBuilder();
            new Startup().Configuration(app);
            // With no setting stored, the culture defaults to en-US.
            Assert.Equal("en-US", GlobalVariables.Get("DefaultLanguageLCID"));
            // The first middleware is the OAuth token server, at /token, HTTPS only, with tokens
            // lasting one day.
            OAuthAuthorizationServerOptions server = (OAuthAuthorizationServerOptions)app.Middleware[0].Value[0];
            Assert.Equal(new object[] { "/token", false, TimeSpan.FromDays(1), typeof(AuthorizationProvider) },
                new object[] { server.TokenEndpointPath.Value, server.AllowInsecureHttp, server.AccessTokenExpireTimeSpan, server.Provider.GetType() });
            // Bearer authentication is registered right after the token server.
            Assert.IsType<OAuthBearerAuthenticationOptions>(app.Middleware[1].Value[0]);
            _data.ConfigurationItem(ConfigurationItemManager.ConfigurationItemType.Setting, (int)ConfigurationItemManager.Setting.DefaultLanguageLCID, "es-ES");
            new Startup().Configuration(new AppBuilder());
            Assert.Equal("es-ES", GlobalVariables.Get("DefaultLanguageLCID"));
            // Without the service logon file, Startup registers no middleware at all.
            File.Delete(VNLogonInfoFile.GetServiceLogonInfoFile());
            app = new AppBuilder();
            new Startup().Configuration(app);
            Assert.Empty(app.Middleware);
        }
    }
}
