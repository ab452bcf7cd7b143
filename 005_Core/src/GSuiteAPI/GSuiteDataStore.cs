/*
 * Implements Google's IDataStore by keeping each value as a JSON string in the shared
 * SessionGsuite.Credentials list, matched by key. For keys that do not contain "oauth_",
 * StoreAsync also writes the JSON to one database configuration item. GetAsync reads from that
 * item only when the list has no entry for the key. The constructor must run before any store
 * method, because it creates the list that every method uses.
 */
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MqUtilsNET;
using Google.Apis.Auth.OAuth2;

namespace GSuiteAPI
{
    public class GSuiteDataStore : IDataStore
    {
        /// <summary>
        /// Matched with Contains, not StartsWith, so "abc_oauth_1" also counts. Keys containing it
        /// live only in the session list and never reach the database.
        /// </summary>
        private const string StateKeyPrefix = "oauth_";
        public GSuiteDataStore()
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.", MqEventLog.EventLogLevel.Info);
            // The list is shared by every instance, so an existing list and its entries are kept
            // rather than replaced.
            if (SessionGsuite.Credentials == null)
            {
                SessionGsuite.Credentials = new List<Item>();
            }
        }

        #region IDataStore Members

        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ", MqEventLog.EventLogLevel.Info);
            await Task.Run(() => 
            {
                // Empties the shared list for every instance. The database token is not touched,
                // so a later GetAsync for a token key can still load it.
                SessionGsuite.Credentials.Clear();
            });
        }

        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key, MqEventLog.EventLogLevel.Info);
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            await Task.Run(() => 
            {
                // When nothing matches, match is null and Remove just returns false, so deleting a
                // missing key does not fail.
                var match = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();
                SessionGsuite.Credentials.Remove(match);
            });
        }

        public Task<T> GetAsync<T>(string key)
        {
            // Stays default(T) when the key is an oauth key with no session entry, or when the
            // database returns an empty string.
            var returnValue = default(T);
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key, MqEventLog.EventLogLevel.Info);
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }

                // If a key appears twice, the first entry wins here, while StoreAsync's
                // SingleOrDefault throws for the same data.
                var match = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();

                if (match != null) // key found in session object
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key, MqEventLog.EventLogLevel.Info);
                    
                    returnValue = match != null ?JsonConvert.DeserializeObject<T>(match.Value) : default(T);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key, MqEventLog.EventLogLevel.Info);

                    string tokenFromDB = null;

                    // token saving and retrieval will not take place if it is 
                    // during the O-Auth process because the key will always have the state embedded into it,
                    // in fact only when the key actually is for tokens
                    if (!key.Contains(StateKeyPrefix))
                    {
                        // The loaded value is not added to the list, so each miss queries the
                        // database again.
                        tokenFromDB = GetTokenFromDB();
                        
                        if (!string.IsNullOrEmpty(tokenFromDB))
                        {
                            returnValue = JsonConvert.DeserializeObject<T>(tokenFromDB);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // The method is not async, so this exception, including the empty-key
                // ArgumentException, reaches the caller directly instead of through a faulted
                // task.
                throw;
            }
            
            return Task.FromResult<T>(returnValue);
        }

        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key, MqEventLog.EventLogLevel.Info);
                    var JsonValue = JsonConvert.SerializeObject(value);
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, storing value in key: " + key, MqEventLog.EventLogLevel.Info);

                    // Duplicate keys make this throw InvalidOperationException, which is logged
                    // and rethrown below.
                    var match = SessionGsuite.Credentials.Where(x => x.Key == key).SingleOrDefault();
                    if (match == null)
                    {
                        SessionGsuite.Credentials.Add(new Item { Key = key, Value = JsonValue });
                    }
                    else
                    {
                        match.Value = JsonValue;
                    }

                    if (!key.Contains(StateKeyPrefix))
                    {
                        // The bool result is ignored and SaveTokenInDB swallows its own errors, so
                        // StoreAsync still succeeds when the database write fails.
                        SaveTokenInDB(JsonValue);
                    }
                }
                catch(Exception e)
                {
                    MqEventLog.LogError(e);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + (e.InnerException != null ? e.InnerException.Message : e.Message));
                    throw e;
                }
            });
        }

        #endregion

        /// <summary>
        /// Returns the Configuration field of the first GoogleTokenConfig config item. It returns
        /// "" when no such item exists or any step throws, and GetAsync treats that as no token.
        /// </summary>
        private string GetTokenFromDB()
        {
            string retVal = "";
            MqCenCore.MqCensusSessionCore dbSession = null;

            try {
                dbSession = ServiceCensusCore.CenSessionFactory.CreateNew();
                // get token 
                var cfgItem = MqCenCore.ImportRuleCollection.GetFirst<MqCenCore.ImportRule>(MqCenCore.ImportRule.ImportEntityType.ConfigItem, MqCenCore.ImportRule.SourceSystemType.GoogleTokenConfig, dbSession);
                if (cfgItem != null)
                {
                    retVal = MqUtilsNET.MqCenUtils.IfNull(cfgItem.GetFieldValue(MqCenCore.ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, value retrieved.", MqEventLog.EventLogLevel.Info);
                }
                // The session is closed on both the success path and the error path. If this close
                // throws, the catch block calls it a second time.
                dbSession.CloseSession();
            } catch (Exception ex) {
                MqUtilsNET.MqEventLog.LogError(ex);
                dbSession?.CloseSession();
            }
            return retVal;
        }

        /// <summary>
        /// Only updates an existing item and never creates one. It returns false when no item is
        /// found or an exception is logged.
        /// </summary>
        private bool SaveTokenInDB(string token)
        {
            bool retVal = false;
            MqCenCore.MqCensusSessionCore dbSession = null;

            try {
                dbSession = ServiceCensusCore.CenSessionFactory.CreateNew();
                var cfgItem = MqCenCore.ImportRuleCollection.GetFirst<MqCenCore.ImportRule>(MqCenCore.ImportRule.ImportEntityType.ConfigItem, MqCenCore.ImportRule.SourceSystemType.GoogleTokenConfig, dbSession);
                if (cfgItem != null)
                {
                    // The field collection is built from the configuration-item project, so it
                    // carries only the Configuration value for the update.
                    var updatedValues = new MqCenCore.FieldValueCollection(dbSession.Projects.Get(MqCenCore.VNProject.ProjTemplate.ConfigurationItem));
                    updatedValues.Add(MqCenCore.ConfigurationItem.DtsFields.Configuration, token);
                    retVal = cfgItem.Update(updatedValues);
                }
                
                dbSession.CloseSession();
            } catch (Exception ex) {
                MqUtilsNET.MqEventLog.LogError(ex);
                dbSession?.CloseSession();
            }
            return retVal;
        }
    }
}
