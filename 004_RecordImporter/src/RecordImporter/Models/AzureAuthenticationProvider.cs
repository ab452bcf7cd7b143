using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Globalization;
using System;
using MqUtilsNET;

namespace RecordImporter.Models
{
    /// <summary>
    /// Keeps ADAL's per-user token cache in the shared static list, keyed by webUserUniqueId,
    /// instead of a database.
    /// </summary>
    public class ADALTokenCache : TokenCache
    {
        private string User;
        private UserTokenCache Cache;

        /// <summary>
        /// Replaces the shared list with an empty one, so stored entries of all users are
        /// discarded. No notifications are attached here.
        /// </summary>
        public ADALTokenCache()
        {
            ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();
        }

        // constructor
        public ADALTokenCache(string user)
        {
            // associate the cache to the current user of the web app
            User = user;
            this.AfterAccess = AfterAccessNotification;
            this.BeforeAccess = BeforeAccessNotification;
            this.BeforeWrite = BeforeWriteNotification;
            // look up the entry in the DB
            if (ApplicationDbContext.UserTokenCacheList == null)
                ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();

            // Cache stays null when the user has no stored entry yet.
            Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            // place the entry in memory
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }

        // clean up the DB
        public override void Clear()
        {
            base.Clear();
            // Removes every stored entry for this user, not just the one held in Cache.
            ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
        }

        // Notification raised before ADAL accesses the cache.
        // This is your chance to update the in-memory copy from the DB, if the in-memory version is stale
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // While Cache is null the lookup repeats on each access until an entry exists.
            if (Cache == null)
            {
                // first time access
                Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            }
            else
            {   // retrieve last write from the DB
                var status = from e in ApplicationDbContext.UserTokenCacheList
                             where (e.webUserUniqueId == User)
                             select new
                             {
                                 LastWrite = e.LastWrite
                             };
                // if the in-memory copy is older than the persistent copy
                if (status.FirstOrDefault() != null && status.FirstOrDefault().LastWrite > Cache.LastWrite)
                // read from storage, update in-memory copy
                {
                    Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
                }
            }
            // The in-memory state is rebuilt from the held entry on every access, even when
            // nothing changed.
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }
        // Notification raised after ADAL accessed the cache.
        // If the HasStateChanged flag is set, ADAL changed the content of the cache
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if state changed
            if (this.HasStateChanged)
            {
                // LastWrite uses local time. BeforeAccess compares it with the stored copy to
                // detect newer data.
                Cache = new UserTokenCache
                {
                    webUserUniqueId = User,
                    cacheBits = this.Serialize(),
                    LastWrite = DateTime.Now
                };
                // update the DB and the lastwrite 
                if (Cache.UserTokenCacheId == 0)
                {
                    // Older entries for the user go first, so the list keeps at most one entry per
                    // user.
                    ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);
                }
                else
                {
                    ApplicationDbContext.UserTokenCacheList.Remove(Cache);
                    ApplicationDbContext.UserTokenCacheList.Add(Cache);
                }

                // Clearing the flag stops the same content from being stored again on the next
                // access.
                this.HasStateChanged = false;
            }
        }

        void BeforeWriteNotification(TokenCacheNotificationArgs args)
        {
            // if you want to ensure that no concurrent write take place, use this notification to place a lock on the entry
        }
    }

    public class AzureAuthenticationProvider : IAuthenticationProvider
    {
        private string _clientId = string.Empty;
        private string _appKey = string.Empty;
        private string _aadInstance = string.Empty;
        private string _tenantID = string.Empty;

        public AzureAuthenticationProvider(string clientId, string appKey, string aadInstance, string tenantID)
        {
            _clientId = clientId;
            _appKey = appKey;
            _aadInstance = aadInstance;
            _tenantID = tenantID;
            // The app key is left out of the log message.
            MqEventLog.LogInformation("AzureAuthenticationProvider AzureAuthenticationProvider was created with Client ID:" + clientId +
                "\nAAD Instance:" + aadInstance + "\nTenant ID:" + tenantID, MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// Errors are logged and swallowed. The method then returns without adding an Authorization
        /// header.
        /// </summary>
        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            try
            {
                MqEventLog.LogInformation("AzureAuthenticationProvider.AuthenticateRequestAsync: client Id=" + _clientId +
                    " aadInstance=" + _aadInstance + " tenantID=" + _tenantID, MqEventLog.EventLogLevel.Verbose);

                // Without this claim, userObjectId stays string.Empty and the token cache is keyed
                // by that value.
                Claim userClaim = ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
                string userObjectId = string.Empty;
                if (userClaim != null)
                {
                    userObjectId = userClaim.Value;
                }

                // _aadInstance is a format string whose {0} receives the tenant ID; "X/{0}" with
                // tenant "T" gives "X/T". Invariant culture keeps the result independent of
                // locale.
                string authority = string.Format(CultureInfo.InvariantCulture, _aadInstance, _tenantID);
                ClientCredential credential = new ClientCredential(_clientId, _appKey);
                AuthenticationContext authContext = new AuthenticationContext(authority, new ADALTokenCache(userObjectId));
                // Client-credential flow: the token is issued to the application itself, with
                // Graph as the resource.
                AuthenticationResult result = await authContext.AcquireTokenAsync("https://graph.microsoft.com/", credential);

                request.Headers.Add("Authorization", "Bearer " + result.AccessToken);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("AzureAuthenticationProvider -> AuthenticateRequestAsync: " + ex);
            }
        }
    }
}
