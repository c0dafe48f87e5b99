/*
 * Obtains Microsoft Graph access tokens through MSAL and stores each result, with the serialized
 * token cache, in a shared Office365Credentials object. RefreshTokenSilentlyAsync first copies the
 * saved cache bytes from those credentials. It then either signs in interactively or builds a
 * client that loads those bytes before cache access and saves them after. The serializedTokenCache
 * field is shared by the cache callbacks and the final SetGlobalCredentials call, so it holds
 * whatever the last token acquisition wrote. Interactive sign-in is the fallback when MSAL reports
 * that user interaction is required.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;

        private byte[] serializedTokenCache;

        /// <summary>
        /// Label stored with the cache bytes; it matches SerializeMsalV3 in WriteTokenCache.
        /// </summary>
        private const string serializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        /// <summary>
        /// Registers only an after-access hook, so the interactive flow starts from an empty cache
        /// and never reads the saved bytes, but its new cache replaces the field.
        /// </summary>
        public async Task AuthenticateAsync()
        {
            var clientApplication = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Hooked before acquisition so the field already holds the updated cache when
            // SetGlobalCredentials runs; if MSAL reports no change, the previous bytes are stored
            // again.
            clientApplication.UserTokenCache.SetAfterAccess(WriteTokenCache);

            var authResult = await clientApplication
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync();

            globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, serializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            // Loaded before either branch so ReadTokenCache can restore it and so an unchanged
            // cache is written back as-is.
            serializedTokenCache = globalCredentials.serializedTokenCache;

            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }

                // Built without WithAuthority, so MSAL's default authority applies here, unlike
                // the interactive client.
                var clientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Set before GetAccountsAsync so the account list comes from the restored bytes.
                clientApplication.UserTokenCache.SetBeforeAccess(ReadTokenCache);

                var accounts = await clientApplication.GetAccountsAsync().ConfigureAwait(false);

                // Registered only after the accounts are listed, so only the silent token request
                // can change the field.
                clientApplication.UserTokenCache.SetAfterAccess(WriteTokenCache);

                // With an empty cache the account is null, which MSAL reports as
                // MsalUiRequiredException and which is handled below by interactive sign-in.
                var authResult = await clientApplication
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, serializedTokenCacheFormat);
            }
            catch (Exception ex)
            {
                // Other errors are logged and swallowed, leaving the credentials unchanged; an
                // exception from the interactive retry here reaches the caller.
                if (ex is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Tries the MSAL v3 format first, then ADAL v3; if both fail, the errors are logged and
        /// the cache stays empty, so the silent flow finds no account.
        /// </summary>
        void ReadTokenCache(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache is not null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception v2Ex)
                    {
                        ApplicationLog.WriteError(v2Ex);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the bytes only when MSAL reports a change; otherwise the loaded cache is kept.
        /// </summary>
        void WriteTokenCache(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
