// Stands in for Microsoft Graph (v1.0), the server that the Azure AD user import (004) calls through the client
// library (stubs/Microsoft.Graph). It answers the requests the import makes, from the users and groups of its data
// (Graph.json): each user is the JSON of Graph's user resource, its "manager" naming the id of its manager; each group
// lists the ids of its members.
//   GET <prefix>v1.0/groups?$filter=displayName eq '<name>'   the groups of that name
//   GET <prefix>v1.0/groups/<id>/members[?$select=a,b]        the group's members, PageSize a page, each with the
//                                                             selected properties, @odata.nextLink to the next page
//   GET <prefix>v1.0/users/<id>/manager                        the user's manager (404 when it has none)
// A request without a bearer token is refused (401), as Graph does; the token is Azure AD's, which it can't check.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIns;

namespace GraphServer
{
    public class Graph : JsonServer
    {
        public Graph(JObject data) : base(data)
        {
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8094/";
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Graph.json");
            new Graph(Read(file)).Start(prefix);
            Console.WriteLine("Microsoft Graph stand-in on " + prefix + "v1.0 with " + file);
            Thread.Sleep(Timeout.Infinite);
        }

        protected override JObject Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (!(request.Headers["Authorization"] ?? "").StartsWith("Bearer ") || request.Headers["Authorization"].Length <= 7)
                return Error(response, 401, "InvalidAuthenticationToken", "Access token is empty.");
            if (request.HttpMethod != "GET" || path[0] != "v1.0" || path.Length < 2)
                return Error(response, 400, "BadRequest", "Unsupported request.");
            if (path[1] == "groups" && path.Length == 2)
            {
                string filter = request.QueryString["$filter"];
                Match name = Regex.Match(filter ?? "", "^displayName eq '((?:[^']|'')*)'$");
                if (filter != null && !name.Success)
                    return Error(response, 400, "BadRequest", "Unsupported filter: " + filter);
                return new JObject(new JProperty("value", new JArray(_data["groups"]
                    .Where(g => filter == null || (string)g["displayName"] == name.Groups[1].Value.Replace("''", "'"))
                    .Select(g => new JObject(new JProperty("id", g["id"]), new JProperty("displayName", g["displayName"]))))));
            }
            JToken item = path.Length == 4 && (path[1] == "groups" || path[1] == "users") ? _data[path[1]].FirstOrDefault(i => (string)i["id"] == path[2]) : null;
            if (item == null)
                return Error(response, 404, "Request_ResourceNotFound", "Resource '" + (path.Length > 2 ? path[2] : path[1]) + "' does not exist.");
            if (path[1] == "groups" && path[3] == "members")
            {
                int skip = int.Parse(request.QueryString["$skiptoken"] ?? "0"), size = (int)_data["PageSize"];
                string select = request.QueryString["$select"];
                JToken[] members = item["members"].Select(id => User((string)id)).Where(u => u != null).ToArray();
                JObject page = new JObject(new JProperty("value", new JArray(members.Skip(skip).Take(size).Select(u => Selected(u, select)))));
                if (skip + size < members.Length)
                    page["@odata.nextLink"] = request.Url.GetLeftPart(UriPartial.Path) + "?" + (select == null ? "" : "$select=" + Uri.EscapeDataString(select) + "&")
                        + "$skiptoken=" + (skip + size);
                return page;
            }
            if (path[1] == "users" && path[3] == "manager")
            {
                JToken manager = User((string)item["manager"]);
                return manager == null ? Error(response, 404, "Request_ResourceNotFound", "Resource 'manager' does not exist.") : Selected(manager, null);
            }
            return Error(response, 400, "BadRequest", "Unsupported request.");
        }

        private JToken User(string id)
        {
            return _data["users"].FirstOrDefault(u => (string)u["id"] == id);
        }

        /// <summary>A user as Graph answers it: its type and its properties (those of $select when there is one)</summary>
        private static JObject Selected(JToken user, string select)
        {
            string[] names = select?.Split(',');
            JObject answer = new JObject(new JProperty("@odata.type", "#microsoft.graph.user"));
            foreach (JProperty property in ((JObject)user).Properties())
                if (property.Name != "manager" && (names == null || names.Contains(property.Name, StringComparer.OrdinalIgnoreCase)))
                    answer.Add(property.Name, property.Value);
            return answer;
        }

        protected override JObject Failure(HttpListenerResponse response, string message)
        {
            return Error(response, 500, "generalException", message);
        }

        private static JObject Error(HttpListenerResponse response, int status, string code, string message)
        {
            response.StatusCode = status;
            return JObject.FromObject(new { error = new { code, message } });
        }
    }
}
