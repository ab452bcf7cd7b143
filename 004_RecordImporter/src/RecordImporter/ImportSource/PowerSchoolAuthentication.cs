using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MqUtilsNET;

namespace RecordImporter.ImportSource
{
    /// <summary>
    /// PowerSchoolAuthentication: signs a plugin in to PowerSchool (OAuth client credentials) for the bearer token of its API calls.
    /// </summary>
    public static class PowerSchoolAuthentication
    {
        /// <summary>The access token of the client at the PowerSchool server (serviceURL ends with /)</summary>
        public static async Task<string> GetAccessToken(string serviceURL, string clientID, string secretKey)
        {
            using (HttpClient httpClient = new HttpClient { BaseAddress = new Uri(serviceURL) })
            {
                // Basic credentials are the Base64 of the UTF-8 text "clientID:secretKey".
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientID + ":" + secretKey)));
                HttpResponseMessage response = await httpClient.PostAsync("oauth/access_token", new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded"));
                string answer = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new MqException("PowerSchoolAuthentication.GetAccessToken, " + response.StatusCode + ": " + answer);
                // Returns null when the answer has no access_token member.
                return (string)JObject.Parse(answer)["access_token"];
            }
        }
    }
}
