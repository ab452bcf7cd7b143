// Stands in for a PowerSchool server's REST API, the requests of the PowerSchool user import (004's
// PowerSchoolAuthentication and PowerSchoolImporter). It answers from the district of its data (PowerSchool.json):
// the plugin's ClientID and SecretKey, and the schools as PowerSchool's JSON, each with its students and staff.
//   POST <prefix>oauth/access_token   OAuth client credentials (Basic ClientID:SecretKey, grant_type=client_credentials):
//                                     a bearer token; another client or secret is refused (401)
//   GET <prefix>ws/v1/district/school                    the district's schools
//   GET <prefix>ws/v1/school/<id>/student[?q=a.b==X]     a school's students (those of the query), and
//   GET <prefix>ws/v1/school/<id>/staff                  its staff,
// each in pages (pagesize, page from 1); a page past the last one holds no list. A GET must carry a token it gave (401).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;

namespace PowerSchoolServer
{
    public class PowerSchool : JsonServer
    {
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public PowerSchool(JObject data) : base(data)
        {
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8095/";
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerSchool.json");
            new PowerSchool(Read(file)).Start(prefix);
            Console.WriteLine("PowerSchool stand-in on " + prefix + " with " + file);
            Thread.Sleep(Timeout.Infinite);
        }

        protected override JObject Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/oauth/access_token")
            {
                string client = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_data["ClientID"] + ":" + _data["SecretKey"]));
                if (request.Headers["Authorization"] != client || new StreamReader(request.InputStream).ReadToEnd() != "grant_type=client_credentials")
                    return Error(response, 401, "invalid_client");
                string token = Guid.NewGuid().ToString();
                _tokens.Add(token);
                return JObject.FromObject(new { access_token = token, token_type = "Bearer", expires_in = "2504956" });
            }
            if (!_tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
                return Error(response, 401, "Access denied: no valid access token");
            if (request.HttpMethod != "GET" || path.Length < 4 || path[0] != "ws" || path[1] != "v1")
                return Error(response, 404, "Not found");
            if (path.Length == 4 && path[2] == "district" && path[3] == "school")
                return Page(request, "schools", "school", _data["schools"].Select(s => new JObject(((JObject)s).Properties().Where(p => p.Name != "students" && p.Name != "staff"))));
            JToken school = path[2] == "school" && path.Length == 5 ? _data["schools"].FirstOrDefault(s => (string)s["id"] == path[3]) : null;
            if (school == null || (path[4] != "student" && path[4] != "staff"))
                return Error(response, 404, "Not found");
            IEnumerable<JToken> people = school[path[4] == "student" ? "students" : "staff"] ?? new JArray();
            // The query: conditions path==value, separated by ;
            foreach (string[] condition in (request.QueryString["q"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(new[] { "==" }, StringSplitOptions.None)))
                people = people.Where(p => (string)p.SelectToken(condition[0]) == condition[1]).ToArray();
            return path[4] == "student" ? Page(request, "students", "student", people) : Page(request, "staffs", "staff", people);
        }

        /// <summary>The page of the request (pagesize, page): {"list":{"item":[...]}}, {"list":{}} past the last one</summary>
        private static JObject Page(HttpListenerRequest request, string list, string item, IEnumerable<JToken> all)
        {
            int size = int.Parse(request.QueryString["pagesize"] ?? "100"), page = int.Parse(request.QueryString["page"] ?? "1");
            JToken[] items = all.Skip((page - 1) * size).Take(size).ToArray();
            JObject answer = new JObject();
            if (items.Length > 0)
                answer[item] = new JArray(items);
            return new JObject(new JProperty(list, answer));
        }

        protected override JObject Failure(HttpListenerResponse response, string message)
        {
            return Error(response, 500, message);
        }

        private static JObject Error(HttpListenerResponse response, int status, string message)
        {
            response.StatusCode = status;
            return JObject.FromObject(new { message });
        }
    }
}
