// Stands in for Google's Admin SDK Directory API server (admin/directory/v1), the requests that the web app's G Suite
// jobs (005) make through stubs/GoogleDirectory at GOOGLE_DIRECTORY_BASE_URL: the customer, the customer's Chrome OS
// devices in pages (nextPageToken), moveDevicesToOu and a device's action. It answers from the customer and devices
// it holds (Directory.json) and keeps the moves and actions. A request must carry the bearer of the access token of
// its data (else 401, as Google answers a token it doesn't know); an unknown customer or device is answered 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GoogleDirectoryServer
{
    public class Customer
    {
        public string Id, CustomerDomain, OrganizationName;
    }

    /// <summary>A Chrome OS device; Status ACTIVE, DISABLED or DEPROVISIONED; RecentUsers the e-mails of its last users</summary>
    public class ChromeOsDevice
    {
        public string DeviceId, SerialNumber, Model, OrgUnitPath, Status, AnnotatedUser, AnnotatedAssetId, AnnotatedLocation, LastEnrollmentTime, LastSync, SupportEndDate;
        public List<string> RecentUsers = new List<string>();
    }

    public class DirectoryData
    {
        /// <summary>The access token that the stored Google token of the installation holds</summary>
        public string Token;
        /// <summary>The most devices a page holds (a smaller maxResults of the request wins)</summary>
        public int PageSize = 100;
        public Customer Customer = new Customer();
        public List<ChromeOsDevice> Devices = new List<ChromeOsDevice>();
    }

    public class DirectoryServer
    {
        private static readonly Dictionary<string, string> ActionStatus = new Dictionary<string, string> { { "disable", "DISABLED" }, { "reenable", "ACTIVE" }, { "deprovision", "DEPROVISIONED" } };
        private readonly DirectoryData _data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private string _basePath;

        public DirectoryServer(DirectoryData data)
        {
            _data = data;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8096/admin/directory/v1/";
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Directory.json");
            new DirectoryServer(new JavaScriptSerializer().Deserialize<DirectoryData>(File.ReadAllText(file))).Start(prefix);
            Console.WriteLine("Google Directory API stand-in on " + prefix + " with " + file);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Answers at the prefix, the base URL of the Directory API (http://127.0.0.1:PORT/admin/directory/v1/)</summary>
        public void Start(string prefix)
        {
            _basePath = new Uri(prefix).AbsolutePath;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                string[] path = request.Url.AbsolutePath.Substring(_basePath.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
                int status = 200;
                object answer;
                try
                {
                    string body = new StreamReader(request.InputStream).ReadToEnd();
                    lock (_data)
                        answer = request.Headers["Authorization"] != "Bearer " + _data.Token ? Error(ref status, 401, "Request had invalid authentication credentials.")
                            : Answer(request.HttpMethod, path, request.QueryString, body.Length > 0 ? _json.Deserialize<Dictionary<string, object>>(body) : null, ref status);
                }
                catch (Exception ex)
                {
                    answer = Error(ref status, 400, ex.Message);
                }
                string text = answer == null ? "" : _json.Serialize(answer);
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status + " " + text);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>The answer to a request (null for Google's empty body), the path split at its slashes under the base URL</summary>
        private object Answer(string method, string[] path, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> body, ref int status)
        {
            if (path.Length < 2 || path[1] != _data.Customer.Id || (path[0] != "customers" && path[0] != "customer"))
                return Error(ref status, 404, "Resource Not Found: customer");
            if (method == "GET" && path.Length == 2 && path[0] == "customers")
                return new Dictionary<string, object> { { "kind", "admin#directory#customer" }, { "id", _data.Customer.Id }, { "customerDomain", _data.Customer.CustomerDomain },
                    { "postalAddress", new Dictionary<string, object> { { "organizationName", _data.Customer.OrganizationName } } } };
            if (path.Length < 4 || path[0] != "customer" || path[2] != "devices" || path[3] != "chromeos")
                return Error(ref status, 404, "Not Found");
            if (method == "GET" && path.Length == 4)
                return Page(query);
            if (method == "POST" && path.Length == 5 && path[4] == "moveDevicesToOu")
            {
                List<ChromeOsDevice> devices = ((System.Collections.ArrayList)body["deviceIds"]).Cast<string>().Select(Device).ToList();
                if (devices.Contains(null))
                    return Error(ref status, 404, "Resource Not Found: deviceId");
                if (string.IsNullOrEmpty(query["orgUnitPath"]))
                    return Error(ref status, 400, "Invalid Input: orgUnitPath");
                devices.ForEach(d => d.OrgUnitPath = query["orgUnitPath"]);
                return null;
            }
            if (method == "POST" && path.Length == 6 && path[5] == "action")
            {
                ChromeOsDevice device = Device(path[4]);
                string action = Convert.ToString(body["action"]);
                if (device == null)
                    return Error(ref status, 404, "Resource Not Found: deviceId");
                if (!ActionStatus.ContainsKey(action))
                    return Error(ref status, 400, "Invalid Input: action");
                device.Status = ActionStatus[action];
                return null;
            }
            return Error(ref status, 404, "Not Found");
        }

        private ChromeOsDevice Device(string id)
        {
            return _data.Devices.FirstOrDefault(d => d.DeviceId == id);
        }

        /// <summary>A page of the devices in the order asked (orderBy, sortOrder), from the position of its pageToken</summary>
        private object Page(System.Collections.Specialized.NameValueCollection query)
        {
            IEnumerable<ChromeOsDevice> devices = _data.Devices;
            if (!string.IsNullOrEmpty(query["orderBy"]))
            {
                var field = typeof(ChromeOsDevice).GetFields().First(f => string.Equals(f.Name, query["orderBy"], StringComparison.OrdinalIgnoreCase));
                devices = devices.OrderBy(d => (string)field.GetValue(d), StringComparer.Ordinal);
            }
            if (query["sortOrder"] == "DESCENDING")
                devices = devices.Reverse();
            int from = string.IsNullOrEmpty(query["pageToken"]) ? 0 : int.Parse(query["pageToken"]);
            int size = Math.Min(_data.PageSize, string.IsNullOrEmpty(query["maxResults"]) ? 100 : int.Parse(query["maxResults"]));
            List<ChromeOsDevice> page = devices.Skip(from).Take(size).ToList();
            Dictionary<string, object> answer = new Dictionary<string, object> { { "kind", "admin#directory#chromeosdevices" } };
            // As Google does, a page without devices has no chromeosdevices
            if (page.Count > 0)
                answer["chromeosdevices"] = page.Select(Resource).ToList();
            if (from + size < _data.Devices.Count)
                answer["nextPageToken"] = (from + size).ToString();
            return answer;
        }

        /// <summary>A device as the Directory API writes it: camelCase, without the values it doesn't have</summary>
        private static Dictionary<string, object> Resource(ChromeOsDevice device)
        {
            Dictionary<string, object> resource = new Dictionary<string, object> { { "kind", "admin#directory#chromeosdevice" } };
            foreach (var field in typeof(ChromeOsDevice).GetFields().Where(f => f.FieldType == typeof(string) && f.GetValue(device) != null))
                resource[char.ToLowerInvariant(field.Name[0]) + field.Name.Substring(1)] = field.GetValue(device);
            if (device.RecentUsers.Count > 0)
                resource["recentUsers"] = device.RecentUsers.Select(e => new Dictionary<string, object> { { "type", "USER_TYPE_MANAGED" }, { "email", e } }).ToList();
            return resource;
        }

        private static object Error(ref int status, int code, string message)
        {
            status = code;
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
        }
    }
}
