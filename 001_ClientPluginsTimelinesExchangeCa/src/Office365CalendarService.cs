/*
 * Fetches calendar items for a date range and the calendar's time zone setting from the
 * data-access API, always checking the shared credentials' access token first. If the token
 * expires within two minutes, it either authenticates or silently refreshes, depending on whether
 * a serialized token cache exists. When a timeline is supplied and a refresh happened, the new
 * token, expiry and cache are copied onto that timeline and saved through the messaging client.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {

        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Its token, expiry and cache are read right after each refresh, but nothing in this class
        /// writes them.
        /// </summary>
        private readonly Office365Credentials _globalCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;


        public Office365CalendarService(Office365Credentials globalCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _globalCredentials = globalCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }


        public async Task<ManicTime.Office365Calendar.Models.CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAccessToken(timeline).ConfigureAwait(continueOnCapturedContext: false);
            return await _dataAccessApi.GetCalendarItems(_globalCredentials.AccessToken, from, to).ConfigureAwait(continueOnCapturedContext: false);
        }


        public async Task<ManicTime.Office365Calendar.Models.Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAccessToken(timeline).ConfigureAwait(continueOnCapturedContext: false);
            return await _dataAccessApi.GetCalendarTimeZoneSetting(_globalCredentials.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
        }


        private async Task EnsureAccessToken(ExchangeCalendarTimeline timeline)
        {
            // Keeps a two-minute margin: at 10:00 a token valid until 10:01:30 fails the check
            // (10:02 is later), so it is renewed.
            if (_globalCredentials.ValidUntilUtc >= DateTimeOffset.UtcNow.AddMinutes(2))
            {
                return;
            }

            // With no cached tokens there is nothing to refresh from, so a full authentication
            // runs; otherwise a silent refresh is tried without falling back to authentication.
            if (_globalCredentials.serializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false).ConfigureAwait(continueOnCapturedContext: false);
            }

            // Only reached after a refresh, so a timeline is saved only when its stored token was
            // renewed.
            if (timeline != null)
            {
                SaveCredentialsToTimeline(timeline);
            }
        }


        private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globalCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globalCredentials.ValidUntilUtc);
            // The cache is stored on the timeline as an int array, one element per cache element.
            timeline.SerializedTokenCache = _globalCredentials.serializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _globalCredentials.serializedTokenCacheFormat;
            // Blocks on the save, then keeps the returned timestamp on the timeline.
            var result = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }

    }
}
