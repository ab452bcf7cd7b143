using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Microsoft.IdentityModel.Clients.ActiveDirectory;


namespace ServiceCensusCore.Models
{
    /// <summary>
    /// Keeps each user's token cache in the shared static ApplicationDbContext.UserTokenCacheList.
    /// Every read or change of that list happens under CacheListLock.
    /// </summary>
    public class ADALTokenCache : TokenCache
    {
        private string User;
        private UserTokenCache Cache;
        /// <summary>
        /// Static because the list is shared by every instance. One lock object must guard it
        /// across all users.
        /// </summary>
        private static readonly object CacheListLock = new object();

        // constructor
        public ADALTokenCache()
        {
            // Initialise the list
            lock (CacheListLock)
            {
                // This constructor only makes sure the shared list exists. It sets no user and
                // hooks no notifications.
                if (ApplicationDbContext.UserTokenCacheList == null)
                {
                    ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();
                }
            }
        }
        public ADALTokenCache(string user)
        {
            User = user;
            // The handlers are hooked up before Deserialize below. Any entry found is loaded into
            // memory right away; with no stored entry, null is passed.
            AfterAccess = AfterAccessNotification;
            BeforeAccess = BeforeAccessNotification;
            BeforeWrite = BeforeWriteNotification;

            lock (CacheListLock)
            {
                // Initialise the list
                if (ApplicationDbContext.UserTokenCacheList == null)
                {
                    ApplicationDbContext.UserTokenCacheList = new List<UserTokenCache>();
                }

                // look up the entry in the DB
                Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
            }
            // place the entry in memory
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }

        // clean up the database
        public override void Clear()
        {
            // The in-memory tokens are cleared first, then every stored entry for this user is
            // removed.
            base.Clear();
            lock (CacheListLock)
            {
                ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
            }
        }

        // Notification raised before ADAL accesses the cache.
        // This is your chance to update the in-memory copy from the DB, if the in-memory version is stale
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (CacheListLock)
            {
                // On first access the stored entry is loaded. After that it is reloaded only when
                // the stored LastWrite is newer than the copy held here.
                if (Cache == null)
                {
                    // first time access
                    Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
                }
                else
                {   // retrieve last write from the DB
                    var status = ApplicationDbContext.UserTokenCacheList
                    .Where(c => c.webUserUniqueId == User)
                    .Select(e => new
                    {
                        LastWrite = e.LastWrite
                    });
                    var latest = status.FirstOrDefault();
                    // if the in-memory copy is older than the persistent copy
                    if (latest != null && latest.LastWrite > Cache.LastWrite)
                    {   // read from from storage
                        Cache = ApplicationDbContext.UserTokenCacheList.FirstOrDefault(c => c.webUserUniqueId == User);
                    }
                }
            }
            // place the entry in memory
            this.Deserialize((Cache == null) ? null : Cache.cacheBits);
        }
        // Notification raised after ADAL accessed the cache.
        // If the HasStateChanged flag is set, ADAL changed the content of the cache
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (HasStateChanged)
            {
                Cache = new UserTokenCache
                {
                    webUserUniqueId = User,
                    cacheBits = this.Serialize(),
                    LastWrite = DateTime.Now
                };

                lock (CacheListLock)
                {
                    if (Cache.UserTokenCacheId == 0)
                    {
                        // Every entry for the user is removed before the add, so the list holds at
                        // most one entry per user and FirstOrDefault finds the latest one.
                        ApplicationDbContext.UserTokenCacheList.RemoveAll(c => c.webUserUniqueId == User);
                        ApplicationDbContext.UserTokenCacheList.Add(Cache);
                    }
                    else
                    {
                        ApplicationDbContext.UserTokenCacheList.Remove(Cache);
                        ApplicationDbContext.UserTokenCacheList.Add(Cache);
                    }
                }

                // The flag is reset so that an access which changes nothing does not store the
                // cache again.
                HasStateChanged = false;
            }
        }

        /// <summary>
        /// Nothing is stored here; persisting is done in AfterAccessNotification once
        /// HasStateChanged is set.
        /// </summary>
        void BeforeWriteNotification(TokenCacheNotificationArgs args)
        {
            // no need to write here
        }
    }
}
