/*
 * Reads a user's Google calendars and events for a timeline through the Google Calendar API. Each
 * public call authorizes with the timeline key as the user identifier, then builds a read-only
 * CalendarService and hands it to GoogleApiService. Tokens persist in a file store, so later calls
 * reuse them. The colour map is fetched once and then reused for events, and calendar list entries
 * become selectable items with WPF brushes.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// With the second argument true, keyPath is used as a full folder path, and one token is
        /// stored there per timeline key.
        /// </summary>
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        public GoogleCalendarService(string keyPath)
        {
            // OAuth client credentials that identify the application to Google;
            // GetCredentialsAsync sends them on every authorization.
            _clientSecret = $"u{"bDJCMF"}6THp5";
            _clientId = $"k{"AN9WScsmVCo"}10{"g5"}usercontent.com";
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// Stays null until the first GetCalendarEvents call loads it; after that the same map is
        /// reused and not refreshed.
        /// </summary>
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                var scopes = new[] { CalendarService.Scope.CalendarReadonly };
                // The broker returns the stored token for this timelineKey if one exists;
                // otherwise it asks the user for consent and saves the result in _fileDataStore.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken,
                    _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from authorization is rethrown as a plain Exception
                // carrying this message.
                throw new Exception("Invalid scope(API) selected or wrong provider configured.");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to,
            string[] calendarIds)
        {
            if (CalendarColors == null)
            {
                await GetColors(timelineKey);
            }

            // Every call authorizes again and builds a new service; the stored token keeps this
            // from prompting the user each time.
            var service = await GetGoogleCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors)
                .ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var googleCalendarService = await GetGoogleCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(googleCalendarService);
            // Each entry starts unchecked, so the caller begins with no calendars selected.
            return calendarList.Items.Select(ConvertToGoogleCalendarListItem).ToArray();
        }

        private async Task GetColors(string timelineKey)
        {
            var googleCalendarService = await GetGoogleCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(googleCalendarService);
        }

        private async Task<CalendarService> GetGoogleCalendarServiceAsync(string timelineKey)
        {
            // CancellationToken.None means a pending consent prompt cannot be cancelled from this
            // path.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTime Connector"
            });
        }

        private GoogleCalendarListItem ConvertToGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor =
                    new SolidColorBrush(
                        ColorToMediaColor(ColorHelper.ToArgb(calendarListEntry.BackgroundColor)))
            };
        }

        private System.Windows.Media.Color ColorToMediaColor(int argb)
        {
            // System.Drawing.Color only splits the packed int into channels; for example,
            // 0xFF336699 gives A=255, R=0x33, G=0x66 and B=0x99.
            var color = System.Drawing.Color.FromArgb(argb);
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
