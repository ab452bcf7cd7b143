// Stand-in for the Microsoft Graph client library (Microsoft.Graph v1-v4 and Microsoft.Graph.Core): the request
// builders, pages and entities that the product calls. It really calls Graph: GETs authenticated by the
// IAuthenticationProvider, whose JSON answers it reads with Newtonsoft, following @odata.nextLink for the next
// page. Its base URL is Graph's own unless the environment variable GRAPH_BASE_URL names another (a local server).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// The client hands out request builders whose URLs grow from BaseUrl by path segments (an
    /// escaped ID, then /members or /manager), and Request() turns one into a GraphRequest. Filter
    /// and Select append escaped query options to that URL and return the same request. GetAsync
    /// then has the client authenticate and send the GET, and builds the answer by the asked type:
    /// a groups page, a members page that carries the next link as its NextPageRequest, or a single
    /// directory object.
    /// </summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DirectoryObject
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        public string Id { get; set; }
        public DateTimeOffset? DeletedDateTime { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    /// <summary>Graph v1.0's user resource: its plain-valued properties, as the library types them, and its manager</summary>
    public class User : DirectoryObject
    {
        public string AboutMe { get; set; }
        public bool? AccountEnabled { get; set; }
        public string AgeGroup { get; set; }
        public DateTimeOffset? Birthday { get; set; }
        public IEnumerable<string> BusinessPhones { get; set; }
        public string City { get; set; }
        public string CompanyName { get; set; }
        public string ConsentProvidedForMinor { get; set; }
        public string Country { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public string CreationType { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public DateTimeOffset? EmployeeHireDate { get; set; }
        public string EmployeeId { get; set; }
        public DateTimeOffset? EmployeeLeaveDateTime { get; set; }
        public string EmployeeType { get; set; }
        public string ExternalUserState { get; set; }
        public DateTimeOffset? ExternalUserStateChangeDateTime { get; set; }
        public string FaxNumber { get; set; }
        public string GivenName { get; set; }
        public DateTimeOffset? HireDate { get; set; }
        public IEnumerable<string> ImAddresses { get; set; }
        public IEnumerable<string> Interests { get; set; }
        public bool? IsResourceAccount { get; set; }
        public string JobTitle { get; set; }
        public DateTimeOffset? LastPasswordChangeDateTime { get; set; }
        public string LegalAgeGroupClassification { get; set; }
        public string Mail { get; set; }
        public string MailNickname { get; set; }
        public string MobilePhone { get; set; }
        public string MySite { get; set; }
        public string OfficeLocation { get; set; }
        public string OnPremisesDistinguishedName { get; set; }
        public string OnPremisesDomainName { get; set; }
        public string OnPremisesImmutableId { get; set; }
        public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }
        public string OnPremisesSamAccountName { get; set; }
        public string OnPremisesSecurityIdentifier { get; set; }
        public bool? OnPremisesSyncEnabled { get; set; }
        public string OnPremisesUserPrincipalName { get; set; }
        public IEnumerable<string> OtherMails { get; set; }
        public string PasswordPolicies { get; set; }
        public IEnumerable<string> PastProjects { get; set; }
        public string PostalCode { get; set; }
        public string PreferredDataLocation { get; set; }
        public string PreferredLanguage { get; set; }
        public string PreferredName { get; set; }
        public IEnumerable<string> ProxyAddresses { get; set; }
        public IEnumerable<string> Responsibilities { get; set; }
        public IEnumerable<string> Schools { get; set; }
        public string SecurityIdentifier { get; set; }
        public bool? ShowInAddressList { get; set; }
        public DateTimeOffset? SignInSessionsValidFromDateTime { get; set; }
        public IEnumerable<string> Skills { get; set; }
        public string State { get; set; }
        public string StreetAddress { get; set; }
        public string Surname { get; set; }
        public string UsageLocation { get; set; }
        public string UserPrincipalName { get; set; }
        public string UserType { get; set; }
        public DirectoryObject Manager { get; set; }
    }

    /// <summary>
    /// The groups page has no NextPageRequest in this stub, unlike the library's, so only the first
    /// page of groups is ever read.
    /// </summary>
    public interface IGraphServiceGroupsCollectionPage : IList<Group>
    {
    }

    public interface IGroupMembersCollectionWithReferencesPage : IList<DirectoryObject>
    {
        GraphRequest<IGroupMembersCollectionWithReferencesPage> NextPageRequest { get; }
    }

    class GraphServiceGroupsCollectionPage : List<Group>, IGraphServiceGroupsCollectionPage
    {
    }

    class GroupMembersCollectionWithReferencesPage : List<DirectoryObject>, IGroupMembersCollectionWithReferencesPage
    {
        public GraphRequest<IGroupMembersCollectionWithReferencesPage> NextPageRequest { get; set; }
    }

    public class GraphServiceClient
    {
        private readonly IAuthenticationProvider _authenticationProvider;
        private readonly HttpClient _httpClient;

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, HttpClient httpClient = null)
        {
            _authenticationProvider = authenticationProvider;
            _httpClient = httpClient ?? new HttpClient();
            BaseUrl = (Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');
        }

        public string BaseUrl { get; set; }

        public GraphRequestBuilder<IGraphServiceGroupsCollectionPage> Groups
        {
            get { return new GraphRequestBuilder<IGraphServiceGroupsCollectionPage>(this, BaseUrl + "/groups"); }
        }

        public GraphCollectionRequestBuilder Users
        {
            get { return new GraphCollectionRequestBuilder(this, BaseUrl + "/users"); }
        }

        internal async Task<T> GetAsync<T>(string url)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            await _authenticationProvider.AuthenticateRequestAsync(request);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            // A failed status throws HttpRequestException here, whereas the library throws its
            // ServiceException carrying Graph's error code.
            response.EnsureSuccessStatusCode();
            JObject json = JObject.Parse(await response.Content.ReadAsStringAsync());
            object result;
            if (typeof(T) == typeof(IGraphServiceGroupsCollectionPage))
            {
                GraphServiceGroupsCollectionPage groups = new GraphServiceGroupsCollectionPage();
                groups.AddRange(json["value"].ToObject<List<Group>>());
                result = groups;
            }
            else if (typeof(T) == typeof(IGroupMembersCollectionWithReferencesPage))
            {
                GroupMembersCollectionWithReferencesPage members = new GroupMembersCollectionWithReferencesPage();
                members.AddRange(json["value"].Select(m => ToDirectoryObject((JObject)m)));
                if (json["@odata.nextLink"] != null)
                    members.NextPageRequest = new GraphRequest<IGroupMembersCollectionWithReferencesPage>(this, (string)json["@odata.nextLink"]);
                result = members;
            }
            else
                result = ToDirectoryObject(json);
            return (T)result;
        }

        private static DirectoryObject ToDirectoryObject(JObject json)
        {
            // Only users get a derived type here, while the library picks the type named by
            // @odata.type for any entity. So a member that is a group comes back as a plain
            // DirectoryObject in this stub rather than a Group.
            return (string)json["@odata.type"] == "#microsoft.graph.user" ? json.ToObject<User>() : json.ToObject<DirectoryObject>();
        }
    }

    /// <summary>A collection of Graph, whose items are reached by their ID</summary>
    public class GraphCollectionRequestBuilder
    {
        protected readonly GraphServiceClient Client;
        protected readonly string Url;

        internal GraphCollectionRequestBuilder(GraphServiceClient client, string url)
        {
            Client = client;
            Url = url;
        }

        public GraphItemRequestBuilder this[string id]
        {
            get { return new GraphItemRequestBuilder(Client, Url + "/" + Uri.EscapeDataString(id)); }
        }
    }

    /// <summary>A resource of Graph that is requested as a T</summary>
    public class GraphRequestBuilder<T> : GraphCollectionRequestBuilder
    {
        internal GraphRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GraphRequest<T> Request()
        {
            return new GraphRequest<T>(Client, Url);
        }
    }

    /// <summary>A group or user of Graph: its members and its manager</summary>
    public class GraphItemRequestBuilder : GraphCollectionRequestBuilder
    {
        internal GraphItemRequestBuilder(GraphServiceClient client, string url) : base(client, url)
        {
        }

        public GraphRequestBuilder<IGroupMembersCollectionWithReferencesPage> Members
        {
            get { return new GraphRequestBuilder<IGroupMembersCollectionWithReferencesPage>(Client, Url + "/members"); }
        }

        public GraphRequestBuilder<DirectoryObject> Manager
        {
            get { return new GraphRequestBuilder<DirectoryObject>(Client, Url + "/manager"); }
        }
    }

    public class GraphRequest<T>
    {
        private readonly GraphServiceClient _client;
        private string _url;

        internal GraphRequest(GraphServiceClient client, string url)
        {
            _client = client;
            _url = url;
        }

        public GraphRequest<T> Filter(string value)
        {
            return Query("$filter", value);
        }

        public GraphRequest<T> Select(string value)
        {
            return Query("$select", value);
        }

        private GraphRequest<T> Query(string name, string value)
        {
            _url += (_url.Contains("?") ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);
            return this;
        }

        public Task<T> GetAsync()
        {
            return _client.GetAsync<T>(_url);
        }
    }
}
