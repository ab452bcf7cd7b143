/*
 * Connects to the Google Admin Directory API for one customer and uses it to read and manage
 * Chrome OS devices, and checks Google ID tokens for sign-in. The public OpenDirectoryService runs
 * OAuth through the MVC flow, using the first Google user import rule. On success it fills the
 * shared fields through Init and links the local system to an organization record for the
 * customer's domain. GetChromeOsDevices, ImportDevices, UpdateDevicesOU and DisableDevice rely on
 * those fields, so OpenDirectoryService must succeed on the same instance first.
 * ConfigureAuthentication stores the client ID in GlobalVariables, and IsValidToken reads it back
 * as the token audience.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Logging;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Requests;
using Google.Apis.Http;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Sample.MVC4;

using MqCenCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.IO;
using System.Xml.Serialization;

using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;
using System.Net.Http;
using System.Net.Sockets;

namespace GSuiteAPI
{
    /// <summary>
    /// Holds one directory connection and customer ID per instance. Calls that need the directory
    /// service work only after a successful OpenDirectoryService on the same object.
    /// </summary>
    public class GSuiteClient
    {
        /// <summary>
        /// Key under which ConfigureAuthentication stores the OAuth client ID in GlobalVariables
        /// and IsValidToken reads it back as the expected token audience.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

        /// <summary>
        /// Relative folder, combined with the server folder in Init, where ImportDevices writes its
        /// XML.
        /// </summary>
        private const string IMPORT_FOLDER_CHROMEBOOKS = @"Import\ExternalData\ChromeOsDevices";
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
   
        /// <summary>
        /// Query string parameter that GetLogonInfo(HttpRequestBase) reads the ID token from.
        /// </summary>
        private const string QRY_STR_TOKEN = "id_token";
        private const string ACTION_DEPROVISION = "deprovision";
        /// <summary>
        /// Action string sent to the Chrome OS device action endpoint by DisableDevice.
        /// </summary>
        private const string ACTION_DISABLE = "disable";

        /// <summary>
        /// Passed as the ApplicationName of every DirectoryService built in OpenDirectoryService.
        /// </summary>
        private const string ApplicationName = "VIZOR";
        
        /// <summary>
        /// Set by Init after authorization, or replaced by GetMobileDevices(DirectoryService);
        /// stays null until then, and GetChromeOsDevices and GetUsers then return null.
        /// </summary>
        private DirectoryService _directoryService;
        private string _customerID;
        private string _secretAPIkey;
        private string _importFilePath;
        /// <summary>
        /// Set only by the public OpenDirectoryService, even when no rule is found; ImportDevices
        /// hands it to the data converter.
        /// </summary>
        private ImportRule _importGSuiteRule;
        /// <summary>
        /// When true, GetChromeOsDevices returns the fixed list from GetChromeOsDevices_Sim and
        /// makes no API call, even without a directory service.
        /// </summary>
        public bool Simulation;
        public GSuiteClient()
        {

        }

        /// <summary>
        /// Stores the customer, key and service for later calls and builds the absolute import
        /// folder path; called only once authorization has produced a credential.
        /// </summary>
        private void Init(string customerID, string secretAPIkey, DirectoryService directoryService)
        {
            MqEventLog.LogInformation(@"GSuiteClient.Init, for customer ID:"+ customerID, MqEventLog.EventLogLevel.ApiTrace);
            _customerID = customerID;
            _secretAPIkey = secretAPIkey;
            _directoryService = directoryService;
            _importFilePath = Path.Combine(VIZORInstallation.ServerFolder(), IMPORT_FOLDER_CHROMEBOOKS);
        }
   
        public async Task<IList<MobileDevice>> GetMobileDevices()
        {
            IList<MobileDevice> mobileDevices=null;
            return mobileDevices;
        }
        /// <summary>
        /// Replaces the shared directory service with the one given, so later device calls on this
        /// instance use it, then delegates to the parameterless overload.
        /// </summary>
        public async Task<IList<MobileDevice>> GetMobileDevices(DirectoryService service)
        {
            _directoryService = service;
            IList<MobileDevice> mobileDevices = await GetMobileDevices();
            return mobileDevices;
        }
       
        /// <summary>
        /// Reads every Chrome OS device of _customerID, 50 per page, in ascending serial number
        /// order and with the full projection. It follows NextPageToken until it is empty. For
        /// example, 120 devices arrive as pages of 50, 50 and 20, ending with pageNo 3 and total
        /// 120. It returns null when there is no directory service or the first response is null.
        /// Any exception is logged and then rethrown to the caller.
        /// </summary>
        private  List<ChromeOsDevice> GetChromeOsDevices()
        {
            List<ChromeOsDevice> devices = null;
            try
            {
                if (!Simulation)
                {
                    if (_directoryService != null)
                    {
                        MqEventLog.LogInformation(@"GSuiteClient.GetChromeOsDevices, Getting list for customer ID:" + _customerID, MqEventLog.EventLogLevel.ApiTrace);
                        ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_customerID);
                        // Page size per request; the loop below gathers all pages, so this changes
                        // only the number of round trips.
                        request.MaxResults = 50;
                        request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                        request.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                        request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
                        ChromeOsDevices response = request.Execute();
                        int pageNo = 1;
                        if (response != null)
                        {
                            int total = 0;
                            devices = new List<ChromeOsDevice>();
                            while (response != null)
                            {
                                // A page with no devices can come back with a null list; it is
                                // replaced with an empty one so AddRange and Count below don't
                                // throw.
                                if (response.Chromeosdevices == null) response.Chromeosdevices = new List<ChromeOsDevice>();
                                devices.AddRange(response.Chromeosdevices);
                                total += response.Chromeosdevices.Count;
                                MqEventLog.LogInformation(@"GSuiteClient.GetChromeOsDevices, Getting " + response.Chromeosdevices.Count + " in one query page " + pageNo + ". from a running total of " + total + " devices, for customer ID:" + _customerID, MqEventLog.EventLogLevel.ApiTrace);
                                if (!string.IsNullOrEmpty(response.NextPageToken))
                                {
                                    // Reuses the same request object with the next token, so the
                                    // filters, order and page size set above stay the same on
                                    // every page.
                                    request.PageToken = response.NextPageToken;
                                    response = request.Execute();
                                    pageNo++;
                                }
                                else
                                {
                                    // No continuation token means the last page was read, and a
                                    // null response ends the loop.
                                    response = null;
                                }
                            }
                        }
                    }
                    // Logs with a null-conditional count, so a run without a directory service
                    // logs an empty total instead of throwing.
                    MqEventLog.LogInformation(@"GSuiteClient.GetChromeOsDevices, Got list for customer ID:" + _customerID + ", total items: " + devices?.Count, MqEventLog.EventLogLevel.ApiTrace);
                }
                else
                {
                    devices = GetChromeOsDevices_Sim();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
            return devices;
        }
       
        /// <summary>
        /// Builds six fixed devices in memory for simulation runs. They span several org unit paths
        /// and include empty location and user values, so the import path can be run without
        /// Google.
        /// </summary>
        private List<ChromeOsDevice> GetChromeOsDevices_Sim()
        {
            List<ChromeOsDevice> devices = new List<ChromeOsDevice>(); 

            ChromeOsDevice device1 = new ChromeOsDevice();
            device1.AnnotatedAssetId = "3455";
            device1.AnnotatedLocation = @"USA \ New York \ West Campus";
            device1.AnnotatedUser = "user1@yourcompany";
            device1.BootMode = "Verified";
            device1.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
            device1.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;";
            device1.EthernetMacAddress = "";
            device1.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device1.Kind = "admin#directory#chromeosdevice";
            device1.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device1.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device1.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device1.LastSync = DateTime.Parse("10/3/2019");
            device1.MacAddress = "d8f2ca758596";
            device1.Meid = "";
            device1.Model = "Samsung Chromebook Plus (V2)";
            device1.Notes = "notes 1, many notes";
            device1.OrderNumber = "";
            device1.OrgUnitPath = "/Staff/School1/School1 Staff";
            device1.OsVersion = "76.0.3809.136";
            device1.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device1.SerialNumber = "0WQF91BM500339D";
            device1.Status = "ACTIVE";
            device1.SupportEndDateRaw = "02/02/2021";
            device1.SupportEndDate = DateTime.Parse("02/02/2021");
            device1.WillAutoRenew = true;
            devices.Add(device1);

            ChromeOsDevice device2 = new ChromeOsDevice();
            device2.AnnotatedAssetId = "3457";
            device2.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
            device2.AnnotatedUser = "Sample User";
            device2.BootMode = "Verified";
            device2.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
            device2.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
            device2.EthernetMacAddress = "";
            device2.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device2.Kind = "admin#directory#chromeosdevice";
            device2.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device2.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device2.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device2.LastSync = DateTime.Parse("10/3/2019");
            device2.MacAddress = "d8f2ca768004";
            device2.Meid = "";
            device2.Model = "Samsung Chromebook Plus (V2)";
            device2.Notes = "notes 2, many notes";
            device2.OrderNumber = "";
            device2.OrgUnitPath = "/Staff/School1/School1 Staff";
            device2.OsVersion = "76.0.3809.136";
            device2.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device2.SerialNumber = "0WQF91BM500910R";
            device2.Status = "ACTIVE";
            device2.SupportEndDateRaw = "02/02/2021";
            device2.SupportEndDate = DateTime.Parse("02/02/2021");
            device2.WillAutoRenew = true;
            devices.Add(device2);

            ChromeOsDevice device3 = new ChromeOsDevice();
            device3.AnnotatedAssetId = "3459";
            device3.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
            device3.AnnotatedUser = "user2@yourcompany";
            device3.BootMode = "Verified";
            device3.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
            device3.ETag = "&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
            device3.EthernetMacAddress = "";
            device3.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device3.Kind = "admin#directory#chromeosdevice";
            device3.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device3.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device3.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device3.LastSync = DateTime.Parse("10/13/2019");
            device3.MacAddress = "489D7BD80DBA";
            device3.Meid = "";
            device3.Model = "Samsung Chromebook Plus (V2)";
            device3.Notes = "notes 3, many notes";
            device3.OrderNumber = "";
            device3.OrgUnitPath = "/Staff/School1/School1 Lost";
            device3.OsVersion = "76.0.3809.136";
            device3.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device3.SerialNumber = "6GZUG63H88LBNTE";
            device3.Status = "ACTIVE";
            device3.SupportEndDateRaw = "02/02/2021";
            device3.SupportEndDate = DateTime.Parse("02/02/2021");
            device3.WillAutoRenew = true;
            devices.Add(device3);

            ChromeOsDevice device4 = new ChromeOsDevice();
            device4.AnnotatedAssetId = "3460";
            device4.AnnotatedLocation = "";
            device4.AnnotatedUser = "user2@yourcompany";
            device4.BootMode = "Verified";
            device4.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";
            device4.ETag = "&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
            device4.EthernetMacAddress = "";
            device4.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device4.Kind = "admin#directory#chromeosdevice";
            device4.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device4.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device4.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device4.LastSync = DateTime.Parse("10/13/2019");
            device4.MacAddress = "F1BFA80A6BB8";
            device4.Meid = "";
            device4.Model = "Samsung Chromebook Plus (V2)";
            device4.Notes = "notes 4, many notes";
            device4.OrderNumber = "";
            device4.OrgUnitPath = @"/Staff/School1/School1 Repair";
            device4.OsVersion = "76.0.3809.136";
            device4.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device4.SerialNumber = "6GZUG63H88LBNTE";
            device4.Status = "ACTIVE";
            device4.SupportEndDateRaw = "02/02/2021";
            device4.SupportEndDate = DateTime.Parse("02/02/2021");
            device4.WillAutoRenew = true;
            devices.Add(device4);

            ChromeOsDevice device5 = new ChromeOsDevice();
            device5.AnnotatedAssetId = "3461";
            device5.AnnotatedLocation = "";
            device5.AnnotatedUser = "";
            device5.BootMode = "Verified";
            device5.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
            device5.ETag = "&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
            device5.EthernetMacAddress = "";
            device5.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device5.Kind = "admin#directory#chromeosdevice";
            device5.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device5.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device5.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device5.LastSync = DateTime.Parse("10/13/2019");
            device5.MacAddress = "7B0B39DCBA98";
            device5.Meid = "";
            device5.Model = "Samsung Chromebook Plus (V2)";
            device5.Notes = "notes 5, many notes";
            device5.OrderNumber = "";
            device5.OrgUnitPath = @"/Staff/School1/School1 Retired";
            device5.OsVersion = "76.0.3809.136";
            device5.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device5.SerialNumber = "6RXSKLD4SM3Z8VG";
            device5.Status = "ACTIVE";
            device5.SupportEndDateRaw = "02/02/2021";
            device5.SupportEndDate = DateTime.Parse("02/02/2021");
            device5.WillAutoRenew = true;
            devices.Add(device5);

            ChromeOsDevice device6 = new ChromeOsDevice();
            device6.AnnotatedAssetId = "3462";
            device6.AnnotatedLocation = @"USA \ New York \ Chelsea Office \ Ground Floor";
            device6.AnnotatedUser = "";
            device6.BootMode = "Verified";
            device6.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
            device6.ETag = "&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
            device6.EthernetMacAddress = "";
            device6.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device6.Kind = "admin#directory#chromeosdevice";
            device6.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device6.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device6.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device6.LastSync = DateTime.Parse("10/13/2019");
            device6.MacAddress = "77C4FBBD131E";
            device6.Meid = "";
            device6.Model = "Samsung Chromebook Plus (V2)";
            device6.Notes = "notes 6, many notes";
            device6.OrderNumber = "";
            device6.OrgUnitPath = @"/Staff/School1/School1 Stock";
            device6.OsVersion = "76.0.3809.136";
            device6.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device6.SerialNumber = "SNBK7BBY6PBCK7J";
            device6.Status = "ACTIVE";
            device6.SupportEndDateRaw = "02/02/2021";
            device6.SupportEndDate = DateTime.Parse("02/02/2021");
            device6.WillAutoRenew = true;
            devices.Add(device6);

            return devices;
        }
        
        /// <summary>
        /// Get users in order to find a device. 
        /// If needed http response here: https://developers.google.com/classroom/reference/rest/v1/UserProfile
        /// </summary>
        /// <returns></returns>
        public IList<User> GetUsers()
        {
            IList<User> users = null;
            try
            {
                if (_directoryService != null)
                {
                    UsersResource.ListRequest request = _directoryService.Users.List();
                    request.Customer = _customerID;
                    request.MaxResults = 10;
                    request.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                    request.Projection = UsersResource.ListRequest.ProjectionEnum.Full;
                    Users response = request.Execute();
                    users = response.UsersValue;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
           
            return users;
        }
      
        /// <summary>
        /// Fetches all devices through GetChromeOsDevices, or the simulated list, and converts them
        /// into an XML import file in the folder set by Init. Manufacturer is passed as an extra
        /// field. It depends on a prior OpenDirectoryService for the import rule and the path.
        /// </summary>
        public void ImportDevices(VNProject assetProject)
        {
            List<ChromeOsDevice> devices = GetChromeOsDevices();
            GoogleDataConverter converter = new GoogleDataConverter(assetProject, assetProject.Session, _importGSuiteRule);
            RecordImporter.Converter ci = new RecordImporter.Converter(converter);
            string[] additionalFields = { Asset.DtsFields.Manufacturer.Name };
            ci.ConvertToVNXML<ChromeOsDevice>(devices, additionalFields, _importFilePath, CHROMEBOOK_IMPORT_FILE, null, "", "");
        }
        /// <summary>
        /// Takes the ID token from the request's query string, passes it through MqCenUtils.IfNull,
        /// and validates it through the string overload.
        /// </summary>
        public ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            string idToken = MqCenUtils.IfNull(request.QueryString[QRY_STR_TOKEN]);
            return GetLogonInfo(idToken);
        }
        /// <summary>
        /// Always returns a non-null ExternalLogonInfo. When the token fails validation or mapping
        /// throws, the object keeps its default field values and the error is only logged. On
        /// success it maps the token claims: email becomes the user name and account email, Subject
        /// becomes ExternalID, and the name and picture come from the given, family and picture
        /// claims. The account is placed in the built-in Employees group.
        /// </summary>
        public ExternalLogonInfo GetLogonInfo(string token)
        {
            ExternalLogonInfo logonInfo = new ExternalLogonInfo();
            try
            {
                MqEventLog.LogInformation(@"GetLogonInfo. token received.", MqEventLog.EventLogLevel.ApiTrace);
                // Filled by IsValidToken through ref, and only read when that call returns true.
                Google.Apis.Auth.GoogleJsonWebSignature.Payload payload = null; 
                if (IsValidToken(token, ref payload ))
                {
                    MqEventLog.LogInformation(@"GetLogonInfo. token is valid. User ID:" + payload.Subject, MqEventLog.EventLogLevel.ApiTrace);
                    logonInfo.UserName = payload.Email;
                    logonInfo.UserAccount.UserName = logonInfo.UserName;
                    logonInfo.UserAccount.Email = payload.Email;
                    logonInfo.UserAccount.FirstName = payload.GivenName;
                    logonInfo.UserAccount.LastName = payload.FamilyName;
                    logonInfo.UserAccount.PictureURL = payload.Picture;
                    logonInfo.UserAccount.ExternalID = payload.Subject;
                    logonInfo.UserAccount.AuthenticationID = 99;
                    logonInfo.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return logonInfo;
        }

        /// <summary>
        /// Starts Google JSON Web Signature validation with the stored client ID as the only
        /// accepted audience, then blocks for up to 10000 ms (10 seconds). Completion within that
        /// time returns true and hands the payload back through ref. A timeout returns false and
        /// leaves payload unchanged. A rejected token makes Wait throw an AggregateException, which
        /// is logged, and the method returns false.
        /// </summary>
        public static bool IsValidToken(string token, ref Google.Apis.Auth.GoogleJsonWebSignature.Payload payload)
        {
            bool isValid = false;
            try
            {
                var tSource = Google.Apis.Auth.GoogleJsonWebSignature.ValidateAsync(token, new Google.Apis.Auth.GoogleJsonWebSignature.ValidationSettings { Audience = new[] { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) } });

                if (tSource.Wait(10000))
                {
                    MqEventLog.LogInformation(@"IsValidToken. token validated with result:" + tSource.Result);
                    payload = tSource.Result;
                    isValid = true;
                }
                else
                {
                    isValid = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return isValid;
        }

        /// <summary>
        /// Moves all given device IDs to newOU in one request for the current customer. An empty
        /// response string counts as success; a non-empty one is logged as an error and gives
        /// false. Exceptions are logged and also give false. It needs an open directory service.
        /// </summary>
        public bool UpdateDevicesOU(IList<string> devices, string newOU)
        {
            bool action = false;

            // Logs only the first ID and the count; with a null list both parts are empty because
            // of the null-conditional operators.
            MqEventLog.LogInformation(@"Directory Service opened, setting devices:"+ devices?.FirstOrDefault()+ " to OU:"+newOU+ "\nCount:"+ devices?.Count, MqEventLog.EventLogLevel.ApiTrace);
            try
            {
                ChromeOsMoveDevicesToOu updateRequest = new ChromeOsMoveDevicesToOu();
                updateRequest.DeviceIds = devices;
            
                ChromeosdevicesResource.MoveDevicesToOuRequest request = _directoryService.Chromeosdevices.MoveDevicesToOu(updateRequest, _customerID, newOU);
               
                string res = request.Execute();
                if (string.IsNullOrEmpty(res))
                {
                    action = true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.UpdateDevicesOU, Error: " + res);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return action;
        }
      
        /// <summary>
        /// Sends the disable action for one device of the current customer. As in UpdateDevicesOU,
        /// only an empty response string means success, and errors or exceptions are logged and
        /// return false.
        /// </summary>
        public bool DisableDevice(string deviceID)
        {
            bool action = false;

            MqEventLog.LogInformation(@"Directory Service opened, setting devices:" + deviceID, MqEventLog.EventLogLevel.ApiTrace);
            try
            {

                ChromeOsDeviceAction updateRequest = new ChromeOsDeviceAction();
               
                updateRequest.Action = ACTION_DISABLE;
                ChromeosdevicesResource.ActionRequest request = _directoryService.Chromeosdevices.Action(updateRequest, _customerID, deviceID);
                string res = request.Execute();
                if (string.IsNullOrEmpty(res))
                {
                    action =  true;
                }
                else
                {
                    MqEventLog.LogError("GSuiteClient.DisableDevice, Error: " + res);
                    action = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                action = false;
            }
            return action;
        }

        /// <summary>
        /// Reads the Google authentication setting from the session and stores it in
        /// GlobalVariables under the setting's name. Only when it equals 1 does it copy the
        /// ClientID of the first Google user import rule to the global client ID key that
        /// IsValidToken uses as audience. For any other value the stored client ID is left as it
        /// was. Failures are logged, not thrown.
        /// </summary>
        public void ConfigureAuthentication(MqCensusSessionCore session)
        {
            try
            {
                int authEnabled = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.SYS_GOOGLE_AUTHID));
                MqEventLog.LogInformation("GSuiteClient.Startup Initializing Authentication. Should enable?:" + authEnabled, MqEventLog.EventLogLevel.ApiTrace);
                GlobalVariables.Set(ConfigurationItemManager.Setting.SYS_GOOGLE_AUTHID.ToString(), authEnabled);
                if (authEnabled == 1)
                {
                    ImportRule importRule = ImportRuleCollection.GetFirst<ImportRule>(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.Google, session);
                    if (importRule != null)
                    {
                        MqEventLog.LogInformation(@"GSuiteClient.Startup Initializing Auth with params tenantId:" + importRule.ClientID, MqEventLog.EventLogLevel.ApiTrace);
                        GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, importRule.ClientID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Looks up the first Google user import rule, keeps it for ImportDevices, and authorizes
        /// with it. Without a rule, or on an error, it returns a failed response that redirects to
        /// the not-enabled page.
        /// </summary>
        public async Task<StandardResponse> OpenDirectoryService(MqCensusSessionCore session, Controller controller)
        {
            StandardResponse retValue = new StandardResponse { Result = false, Redirect = @"/connect/GSuite/NotEnabled.htm" };
            try
            {
                _importGSuiteRule = ImportRuleCollection.GetFirst<ImportRule>(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.Google, session);
                if (_importGSuiteRule != null)
                {
                    retValue = await OpenDirectoryService(_importGSuiteRule, controller, session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retValue;
        
        }
        /// <summary>
        /// Runs the OAuth authorization-code flow for an enabled rule, and returns one of three
        /// outcomes. With a credential, stored or just issued, it builds the DirectoryService, runs
        /// Init, reports success with an empty redirect and links the organization. Without one, it
        /// returns the Google authorization URI as the redirect for the caller to send the browser
        /// to. For a disabled rule, a null result or an exception, it keeps the default failed
        /// response with the not-enabled redirect.
        /// </summary>
        private async Task<StandardResponse> OpenDirectoryService(ImportRule importGSuite, Controller controller, MqCensusSessionCore session)
        {
            StandardResponse retValue = new StandardResponse { Result=false, Redirect = @"/connect/GSuite/NotEnabled.htm"};
            try
            {
                string externalClientID = importGSuite.ClientID;
                string customerID = importGSuite.TenantID;
                string gSuiteKey = importGSuite.SecretKey;
   
                if (importGSuite.Enabled)
                {
                    // The flow metadata is static on AuthResources and created only once, so later
                    // calls reuse the first client ID and secret even if the rule's values change.
                    if (AuthResources.AppFlowMetadata == null) AuthResources.AppFlowMetadata = new AppFlowMetadata(externalClientID, gSuiteKey);
                    MqEventLog.LogInformation("GSuite.GetDirectoryService, new AppFlowMetadata created.", MqEventLog.EventLogLevel.ApiTrace);
                    AuthorizationCodeMvcApp app = new AuthorizationCodeMvcApp(controller, AuthResources.AppFlowMetadata);

                    MqEventLog.LogInformation(@"GSuite.GetDirectoryService, Checking stored credentials or sending authorization to Google, Client ID:" + externalClientID, MqEventLog.EventLogLevel.ApiTrace);
                    // Either finds a stored credential for the controller's user or produces a
                    // redirect URI for consent; no token request happens here when a credential is
                    // already stored.
                    AuthorizationCodeWebApp.AuthResult result = await app.AuthorizeAsync(CancellationToken.None);
                    if (result != null)
                    {
                        if (result.Credential != null)
                        {
                            MqEventLog.LogInformation(@"GSuite.GetDirectoryService, Creating Directory Service with token issued on:" + result.Credential.Token.IssuedUtc + @" for user:" + result.Credential.UserId, MqEventLog.EventLogLevel.ApiTrace);
                            var service = new DirectoryService(new BaseClientService.Initializer
                            {
                                HttpClientInitializer = result.Credential,
                                ApplicationName = ApplicationName
                            });
                            // Init runs before success is reported, so the shared fields are ready
                            // for device calls once Result is true.
                            Init(customerID, gSuiteKey, service);
                            retValue.Result = true;
                            retValue.Redirect = "";
                            //link this system to the external organization
                            LinkToOrganization(session, service, customerID);
                        }
                        else
                        {
                            MqEventLog.LogInformation("GSuite.GetDirectoryService, Could not authenticate. Need to authenticate with URI:\n" + result.RedirectUri, MqEventLog.EventLogLevel.ApiTrace);

                            retValue.Redirect = result.RedirectUri;
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("GSuite.GetDirectory, Could not authenticate. Error in parameters\nfor aplication: VIZOR", MqEventLog.EventLogLevel.ApiTrace);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("GSuite.GetDirectory, Integration with Google is not enabled.", MqEventLog.EventLogLevel.ApiTrace);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retValue;
        }

        private void LinkToOrganization(MqCensusSessionCore session, DirectoryService directoryService, string customerID)
        {
            try
            {
                if (directoryService != null && !string.IsNullOrEmpty(customerID))
                {
                    string domain = "";
                    string customerName = "";
                    //Method 1: https://developers.google.com/admin-sdk/directory/v1/reference/customers
                    try
                    {
                        CustomersResource.GetRequest customersRequest = directoryService.Customers.Get(customerID);
                        Customer result = customersRequest.Execute();
                        domain = result.CustomerDomain;
                        // The domain is assigned before the postal address is read, so a missing
                        // address throws only after the domain is kept. The name then stays empty
                        // and the fallback name is used.
                        customerName = result.PostalAddress.OrganizationName;
                        MqEventLog.LogInformation(@"GSuite.LinkToOrganization, Customer domain from customers:" + domain, MqEventLog.EventLogLevel.ApiTrace);
                    }
                    catch(Exception ex)
                    {
                        MqEventLog.LogError($@"GSuite.LinkToOrganization, Using customers:{ex}");
                    }
                  
                    //Method 2: https://developers.google.com/admin-sdk/directory/v1/reference/domains
                    if (string.IsNullOrEmpty(domain))
                    {
                        try
                        {
                            DomainsResource.ListRequest domainRequest = directoryService.Domains.List(customerID);
                            Domains2 results = domainRequest.Execute();
                            // An empty domain list throws here; the catch logs it and the domain
                            // stays empty.
                            domain = results.Domains[0].DomainName;
                            MqEventLog.LogInformation(@"GSuite.LinkToOrganization, Customer domain from domains:" + domain, MqEventLog.EventLogLevel.ApiTrace);
                        }
                        catch (Exception ex)
                        {
                            MqEventLog.LogError($@"GSuite.LinkToOrganization, using domains:{ex}");
                        }
                    }
                    MqEventLog.LogInformation(@"GSuite.LinkToOrganization, Customer domain:" + domain, MqEventLog.EventLogLevel.ApiTrace);

                    OrganizationCollection oc = new OrganizationCollection(session);
                    //User id is an e-mail therefore we need just to take the domain suffix.
                    string userID = domain;
                    // A bare domain gets the info@ prefix so it can be matched as a member email;
                    // a value that already has an @ is used as it is.
                    if (!userID.Contains("@"))
                    {
                        userID = "info@" + userID;
                    }
                    UserAccount activeAccount = oc.FindFromMemberEmail(userID);
                    if (activeAccount != null)
                    {
                        MqEventLog.LogInformation(@"GSuite.LinkToOrganization, Already linked to the organization:" + activeAccount.Name, MqEventLog.EventLogLevel.ApiTrace);
                    }
                    else if (!string.IsNullOrEmpty(domain))
                    {
                        MqEventLog.LogInformation(@"GSuite.LinkToOrganization, No organization using the domain:" + domain, MqEventLog.EventLogLevel.ApiTrace);
                        OrganizationAccount newOrg = new OrganizationAccount();
                        newOrg.Email = domain;
                        newOrg.ExternalID = customerID;
                        if (string.IsNullOrEmpty(customerName)) customerName = "Organization: " + domain;
                        newOrg.Name = customerName;
                        int result = oc.Create(newOrg);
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
