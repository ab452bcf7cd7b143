using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using MqUtilsNET;

namespace ProxyElbetix.Entities.Helpers
{
    public enum SessionStatus
    {
        New,
        Expired
    }

    /// <summary>
    /// SessionResources: the session token of the Elbetix service, shared by every call of the process.
    /// </summary>
    public static class SessionResources
    {
        public static string Token;
    }

    /// <summary>
    /// RESTServiceCaller: posts a request as JSON to a resource of the Elbetix service and reads its JSON answer. A call
    /// in the session sends the token in the header Token; the token comes from the logon resource (wsCCLogin).
    /// </summary>
    public class RESTServiceCaller
    {
        /// <summary>Logs on when there is no session yet (New) or the service ended it (Expired); true when there is a token</summary>
        public bool ValidateSession(SessionStatus status)
        {
            try
            {
                if (status == SessionStatus.Expired || string.IsNullOrEmpty(SessionResources.Token))
                {
                    LoginResponse login = GetPostResponse<LoginRequest, LoginResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCLogin,
                        new LoginRequest() { usuario = ServiceResource.User, password = ServiceResource.Password },
                        false);
                    SessionResources.Token = login.RespuestaWsCCLogin.Token;
                    MqEventLog.LogInformation("RESTServiceCaller.ValidateSession, Logon " + status + ": " + login.RespuestaWsCCLogin.Resultado, MqEventLog.EventLogLevel.verbose);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                SessionResources.Token = null;
            }

            return !string.IsNullOrEmpty(SessionResources.Token);
        }

        public R GetPostResponse<T, R>(string baseURL, string resource, T data, bool inSession)
        {
            return new JavaScriptSerializer().Deserialize<R>(GetPostResponse<T>(baseURL, resource, data, inSession));
        }

        /// <summary>The answer as the service sent it</summary>
        public string GetPostResponse<T>(string baseURL, string resource, T data, bool inSession)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (inSession)
                    client.Headers["Token"] = SessionResources.Token;
                return client.UploadString(baseURL + resource, VNString.JSON_Serialize(data));
            }
        }
    }
}
