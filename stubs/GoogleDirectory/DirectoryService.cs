// Stand-in for Google's Admin SDK Directory API client (Google.Apis.Admin.Directory.directory_v1), not served: the
// types and members that the web app's G Suite jobs call. Each request goes over HTTP, through the served Google.Apis
// core's HTTP client (with the service's credential, which signs the request), to the Directory API at the base URL of
// the environment variable GOOGLE_DIRECTORY_BASE_URL (http://127.0.0.1:PORT/ for a local stand-in; Google's own when it
// is not set). JSON bodies are read and written with Newtonsoft; a void method's answer is its body text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        internal readonly ConfigurableHttpClient HttpClient;

        public DirectoryService(BaseClientService.Initializer initializer)
        {
            CreateHttpClientArgs args = new CreateHttpClientArgs { ApplicationName = initializer.ApplicationName, GZipEnabled = false };
            if (initializer.HttpClientInitializer != null)
                args.Initializers.Add(initializer.HttpClientInitializer);
            // GZip is turned off whatever the initializer asks, while the real service takes
            // GZipEnabled from its initializer, where it defaults to true; the initializer's 503
            // back-off policy is not applied either.
            HttpClient = (initializer.HttpClientFactory ?? new HttpClientFactory()).CreateHttpClient(args);
            Chromeosdevices = new ChromeosdevicesResource(this);
            Users = new UsersResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
        }

        /// <summary>The base URL of the Directory API</summary>
        public static string BaseUri
        {
            // A static property that reads GOOGLE_DIRECTORY_BASE_URL on each use and ends it in
            // exactly one slash; the real DirectoryService.BaseUri is an instance property with
            // the API's fixed address.
            get { return (Environment.GetEnvironmentVariable("GOOGLE_DIRECTORY_BASE_URL") ?? "https://admin.googleapis.com/admin/directory/v1/").TrimEnd('/') + "/"; }
        }

        public ChromeosdevicesResource Chromeosdevices { get; }
        public UsersResource Users { get; }
        public CustomersResource Customers { get; }
        public DomainsResource Domains { get; }
    }

    /// <summary>A request of the Directory API: its method, path (under the base URL) with the query values set, and body</summary>
    public abstract class DirectoryRequest<T>
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };
        private readonly DirectoryService _service;
        private readonly HttpMethod _method;
        private readonly object _body;

        protected DirectoryRequest(DirectoryService service, HttpMethod method, object body)
        {
            _service = service;
            _method = method;
            _body = body;
        }

        protected abstract string Path { get; }

        /// <summary>The path with the query values that are set (an enum value as the API writes it)</summary>
        protected static string Query(string path, params object[] namesAndValues)
        {
            List<string> query = new List<string>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                string value = namesAndValues[i + 1] is Enum ? Name((Enum)namesAndValues[i + 1]) : namesAndValues[i + 1]?.ToString();
                if (value != null)
                    query.Add(namesAndValues[i] + "=" + Uri.EscapeDataString(value));
            }
            return query.Count == 0 ? path : path + "?" + string.Join("&", query);
        }

        private static string Name(Enum value)
        {
            string name = value.ToString();
            return name.ToUpperInvariant() == name ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        protected static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        public T Execute()
        {
            HttpRequestMessage request = new HttpRequestMessage(_method, DirectoryService.BaseUri + Path);
            if (_body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(_body, Json), Encoding.UTF8, "application/json");
            HttpResponseMessage response = _service.HttpClient.SendAsync(request).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new GoogleApiException("admin", "The Directory API answered " + (int)response.StatusCode + ": " + text);
            return typeof(T) == typeof(string) ? (T)(object)text : JsonConvert.DeserializeObject<T>(text);
        }
    }

    public class ChromeosdevicesResource
    {
        private readonly DirectoryService _service;

        public ChromeosdevicesResource(DirectoryService service)
        {
            _service = service;
        }

        public class ListRequest : DirectoryRequest<ChromeOsDevices>
        {
            private readonly string _customerId;

            public ListRequest(DirectoryService service, string customerId) : base(service, HttpMethod.Get, null)
            {
                _customerId = customerId;
            }

            public enum OrderByEnum { SerialNumber }
            public enum ProjectionEnum { FULL }
            public enum SortOrderEnum { ASCENDING }

            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }
            public SortOrderEnum? SortOrder { get; set; }
            public string PageToken { get; set; }

            protected override string Path
            {
                // Only these query values exist here; the real request also offers others such as
                // OrgUnitPath and Query.
                get { return Query("customer/" + Escape(_customerId) + "/devices/chromeos", "maxResults", MaxResults, "orderBy", OrderBy, "projection", Projection, "sortOrder", SortOrder, "pageToken", PageToken); }
            }
        }

        public class MoveDevicesToOuRequest : DirectoryRequest<string>
        {
            private readonly string _path;

            public MoveDevicesToOuRequest(DirectoryService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service, HttpMethod.Post, body)
            {
                _path = Query("customer/" + Escape(customerId) + "/devices/chromeos/moveDevicesToOu", "orgUnitPath", orgUnitPath);
            }

            protected override string Path { get { return _path; } }
        }

        public class ActionRequest : DirectoryRequest<string>
        {
            private readonly string _path;

            public ActionRequest(DirectoryService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service, HttpMethod.Post, body)
            {
                _path = "customer/" + Escape(customerId) + "/devices/chromeos/" + Escape(resourceId) + "/action";
            }

            protected override string Path { get { return _path; } }
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);
        }

        public ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(_service, body, customerId, resourceId);
        }
    }

    public class UsersResource
    {
        private readonly DirectoryService _service;

        public UsersResource(DirectoryService service)
        {
            _service = service;
        }

        public class ListRequest : DirectoryRequest<Users>
        {
            public ListRequest(DirectoryService service) : base(service, HttpMethod.Get, null)
            {
            }

            public enum OrderByEnum { Email }
            public enum ProjectionEnum { Full }

            public string Customer { get; set; }
            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }

            protected override string Path
            {
                get { return Query("users", "customer", Customer, "maxResults", MaxResults, "orderBy", OrderBy, "projection", Projection); }
            }
        }

        public ListRequest List()
        {
            return new ListRequest(_service);
        }
    }

    public class CustomersResource
    {
        private readonly DirectoryService _service;

        public CustomersResource(DirectoryService service)
        {
            _service = service;
        }

        public class GetRequest : DirectoryRequest<Customer>
        {
            private readonly string _path;

            public GetRequest(DirectoryService service, string customerKey) : base(service, HttpMethod.Get, null)
            {
                _path = "customers/" + Escape(customerKey);
            }

            protected override string Path { get { return _path; } }
        }

        public GetRequest Get(string customerKey)
        {
            return new GetRequest(_service, customerKey);
        }
    }

    public class DomainsResource
    {
        private readonly DirectoryService _service;

        public DomainsResource(DirectoryService service)
        {
            _service = service;
        }

        public class ListRequest : DirectoryRequest<Domains2>
        {
            private readonly string _path;

            public ListRequest(DirectoryService service, string customer) : base(service, HttpMethod.Get, null)
            {
                _path = "customer/" + Escape(customer) + "/domains";
            }

            protected override string Path { get { return _path; } }
        }

        public ListRequest List(string customer)
        {
            return new ListRequest(_service, customer);
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice
    {
        public class RecentUsersData
        {
            public string Email { get; set; }
        }

        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public string BootMode { get; set; }
        public string DeviceId { get; set; }
        public string ETag { get; set; }
        public string EthernetMacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string Kind { get; set; }
        [JsonProperty("lastEnrollmentTime")]
        public string LastEnrollmentTimeRaw { get; set; }
        [JsonIgnore]
        public DateTime? LastEnrollmentTime { get { return Utilities.GetDateTimeFromString(LastEnrollmentTimeRaw); } set { LastEnrollmentTimeRaw = Utilities.GetStringFromDateTime(value); } }
        [JsonProperty("lastSync")]
        public string LastSyncRaw { get; set; }
        [JsonIgnore]
        public DateTime? LastSync { get { return Utilities.GetDateTimeFromString(LastSyncRaw); } set { LastSyncRaw = Utilities.GetStringFromDateTime(value); } }
        public string MacAddress { get; set; }
        public string Meid { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OrderNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string OsVersion { get; set; }
        public string PlatformVersion { get; set; }
        public IList<RecentUsersData> RecentUsers { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        [JsonProperty("supportEndDate")]
        public string SupportEndDateRaw { get; set; }
        [JsonIgnore]
        public DateTime? SupportEndDate { get { return Utilities.GetDateTimeFromString(SupportEndDateRaw); } set { SupportEndDateRaw = Utilities.GetStringFromDateTime(value); } }
        public bool? WillAutoRenew { get; set; }
    }

    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        public IList<string> DeviceIds { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        public string Action { get; set; }
    }

    public class Customer
    {
        public class PostalAddressData
        {
            public string OrganizationName { get; set; }
        }

        public string CustomerDomain { get; set; }
        public PostalAddressData PostalAddress { get; set; }
    }

    public class Domains
    {
        public string DomainName { get; set; }
    }

    public class Domains2
    {
        public IList<Domains> Domains { get; set; }
    }

    /// <summary>
    /// Empty here, so every property of a listed user is dropped when read; the real User carries
    /// the account's name, email and other properties.
    /// </summary>
    public class User
    {
    }

    public class Users
    {
        [JsonProperty("users")]
        public IList<User> UsersValue { get; set; }
    }

    /// <summary>
    /// Empty, and this DirectoryService has no resource for mobile devices, unlike the real
    /// library's Mobiledevices.
    /// </summary>
    public class MobileDevice
    {
    }
}
