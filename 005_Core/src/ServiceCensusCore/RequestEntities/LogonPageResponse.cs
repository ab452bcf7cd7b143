/*
 * Settings sent to the logon page: Google client ID and API key, and the Azure sign-in flag as
 * text.
 */
using System.Net.Http;

namespace ServiceCensusCore.RequestEntities
{
    public class LogonPageResponse
    {
        public string GoogleClientID { get; set; }

        public string GoogleAPIKey { get; set; }

        public string MSAzureAuthEnabled { get; set; }
    }
}
