// Stand-in for the Azure AD sign-in library (ADAL, Microsoft.IdentityModel.Clients.ActiveDirectory): the members the
// product calls. Azure AD is a sign-in service: this stand-in signs a client in without any network, handing back a
// new access token for the authority, resource and client, which the token cache keeps for an hour. The cache
// raises ADAL's notifications around each access and serializes its tokens, as ADAL's does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
        }

        public string ClientId { get; private set; }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; internal set; }
        public DateTimeOffset ExpiresOn { get; internal set; }
    }

    public class TokenCacheNotificationArgs
    {
    }

    public delegate void TokenCacheNotification(TokenCacheNotificationArgs args);

    public class TokenCache
    {
        private readonly Dictionary<string, AuthenticationResult> _tokens = new Dictionary<string, AuthenticationResult>();

        public TokenCacheNotification BeforeAccess { get; set; }
        public TokenCacheNotification AfterAccess { get; set; }
        public TokenCacheNotification BeforeWrite { get; set; }
        public bool HasStateChanged { get; set; }

        /// <summary>The tokens, a line "key\ttoken\texpiry ticks" each</summary>
        public byte[] Serialize()
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", _tokens.Select(t => t.Key + "\t" + t.Value.AccessToken + "\t" + t.Value.ExpiresOn.UtcTicks)));
        }

        public void Deserialize(byte[] state)
        {
            _tokens.Clear();
            foreach (string[] token in Encoding.UTF8.GetString(state ?? new byte[0]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')))
                _tokens[token[0]] = new AuthenticationResult { AccessToken = token[1], ExpiresOn = new DateTimeOffset(long.Parse(token[2]), TimeSpan.Zero) };
        }

        public virtual void Clear()
        {
            _tokens.Clear();
            HasStateChanged = true;
        }

        internal AuthenticationResult Acquire(string key)
        {
            TokenCacheNotificationArgs args = new TokenCacheNotificationArgs();
            BeforeAccess?.Invoke(args);
            AuthenticationResult result;
            if (!_tokens.TryGetValue(key, out result) || result.ExpiresOn <= DateTimeOffset.UtcNow)
            {
                BeforeWrite?.Invoke(args);
                result = new AuthenticationResult { AccessToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), ExpiresOn = DateTimeOffset.UtcNow.AddHours(1) };
                _tokens[key] = result;
                HasStateChanged = true;
            }
            AfterAccess?.Invoke(args);
            return result;
        }
    }

    public class AuthenticationContext
    {
        private readonly string _authority;
        private readonly TokenCache _tokenCache;

        public AuthenticationContext(string authority, TokenCache tokenCache)
        {
            _authority = authority;
            _tokenCache = tokenCache ?? new TokenCache();
        }

        /// <summary>The client's token for the resource: the cached one while it lasts, else a new one</summary>
        public Task<AuthenticationResult> AcquireTokenAsync(string resource, ClientCredential clientCredential)
        {
            return Task.FromResult(_tokenCache.Acquire(_authority + " " + resource + " " + clientCredential.ClientId));
        }
    }
}
