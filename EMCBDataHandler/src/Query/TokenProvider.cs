using System;
using System.Threading;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using Microsoft.Extensions.Caching.Memory;

namespace EMCBDataHandler.Query
{
    /// <summary>
    /// Provides AccessTokens. This object caches AccessTokens and doesn't request a new AccessToken until it is expired.
    /// </summary>
    public class TokenProvider
    {
        /// <summary>
        /// Gets the Configurator this object is using.
        /// </summary>
        private Configurator Configurator { get; }

        /// <summary>
        /// Gets the Cache this object is using.
        /// </summary>
        private MemoryCache Cache { get; }

        /// <summary>
        /// Creates a new TokenProvider from the Configurator.
        /// </summary>
        /// <param name="configurator">Provides configuration information.</param>
        public TokenProvider(Configurator configurator)
        {
            Configurator = configurator;
            // A private cache per instance, so tokens are shared only by callers that use the same
            // TokenProvider.
            Cache = new MemoryCache(new MemoryCacheOptions());
        }

        /// <summary>
        /// Obtains an AccessToken appropriate for the application.
        /// </summary>
        /// <param name="clientID">The Azure client ID.</param>
        /// <param name="clientSecret">The Azure client secret.</param>
        /// <param name="username">The EMPlatform username.</param>
        /// <param name="password">The EMPlatform password.</param>
        /// <returns>An AccessToken for the EM Platform API.</returns>
        public async Task<AccessToken> GetTokenAsync(string clientID, string clientSecret, string username, string password, CancellationToken cancellationToken = default)
        {
            var tokenURL = await Configurator.GetAzureTokenURLAsync();

            // The key includes every input, so changing the URL or any credential misses the cache
            // and fetches a fresh token.
            if (Cache.TryGetValue((
                tokenURL,
                clientID,
                clientSecret,
                username,
                password), out AccessToken token))
                return token;

            var newToken = await AccessToken.CreateAsync(tokenURL, clientID, clientSecret, username, password, cancellationToken);
            // Entries expire five minutes before the token does, so a cached token still has at
            // least that much life when returned. Expiration is read as UTC.
            var tokenExpiration = new DateTimeOffset(newToken.Expiration.AddMinutes(-5), System.TimeSpan.Zero); // Allow for a margin of error.
            // Two concurrent misses for the same key both request a token; the later Set simply
            // overwrites the earlier one.
            Cache.Set((
                tokenURL,
                clientID,
                clientSecret,
                username,
                password), newToken, tokenExpiration);
            return newToken;
        }
    }
}
