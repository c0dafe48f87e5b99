/*
 * Holds the current Graph access token, its UTC expiry, the account name and the serialized token
 * cache shared between authentication and the timeline. Values come either from an MSAL result or
 * from the strings saved in timeline options.
 */
using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] serializedTokenCache { get; private set; }

        internal string serializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Leaves serializedTokenCacheFormat null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            this.ValidUntilUtc = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.serializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // The expiry is converted to UTC so it matches the property's UTC meaning.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            this.serializedTokenCache = serializedTokenCache;
            this.serializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Email is not read from the options and keeps its previous value.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparseable expiry becomes MinValue, so it reads as already expired.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each char is cast to a byte, keeping its low 8 bits, so the string must hold one
            // char per cache byte.
            serializedTokenCache = timeline.SerializedTokenCache.Select(s => (byte)s).ToArray();
            serializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
