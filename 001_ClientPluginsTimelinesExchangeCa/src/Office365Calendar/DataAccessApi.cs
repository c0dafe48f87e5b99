using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json.Linq;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// The signed-in user's calendar in Microsoft Graph. GRAPH_ADDRESS, if set, points it at another
    /// Graph address than Graph's own.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// One client is shared by every instance and call. The token and Prefer header go on each
        /// request, never on the client, so calls don't share them.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Trailing slashes are cut so that appending "/me/..." never produces a double slash.
        /// </summary>
        private readonly string graphAddress =
            (Environment.GetEnvironmentVariable("GRAPH_ADDRESS") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        /// <summary>The events that overlap the window, every page, with times in the mailbox's time zone.</summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            // The time zone is read first so that every page below carries the mailbox's zone in
            // its Prefer header.
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var items = new List<CalendarItem>();
            // new DateTimeOffset takes a Utc Kind as +00:00 and any other Kind as the machine's
            // local offset. Escaping keeps the "+" of an offset from being read as a space.
            var address = $"{graphAddress}/me/calendarView" +
                          $"?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}" +
                          $"&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}";
            // Graph pages the view. nextLink carries the full query, so each link is fetched as is
            // until a page has none.
            while (address != null)
            {
                var page = await Get(accessToken, address, timeZone.TimeZone).ConfigureAwait(false);
                items.AddRange(page["value"]!.ToObject<CalendarItem[]>()!);
                // A missing nextLink casts to null and ends the loop.
                address = (string)page["@odata.nextLink"];
            }

            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            var setting = await Get(accessToken, $"{graphAddress}/me/mailboxSettings/timeZone", null).ConfigureAwait(false);
            // This is null when Graph gives no value; the later requests then carry no Prefer
            // header.
            return new Office365TimeZone { TimeZone = (string)setting["value"] };
        }

        private static async Task<JObject> Get(string accessToken, string address, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is read first so that the error holds Graph's own message.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph answered {(int)response.StatusCode}: {body}");
            return JObject.Parse(body);
        }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end as local times, cut to the window, or null when it falls outside.
        /// The item's times are in the given time zone.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem calendarItem, TimeZoneInfo timeZone, DateTime windowStart, DateTime windowEnd)
        {
            var start = ToLocal(calendarItem.Start.DateTime, timeZone);
            var end = ToLocal(calendarItem.End.DateTime, timeZone);
            // Touching edges don't count, so an item ending exactly at windowStart is outside.
            // With a 09:00–10:00 window, an item from 08:30 to 09:30 gives 09:00–09:30.
            if (end <= windowStart || start >= windowEnd)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < windowStart ? windowStart : start,
                EndTime = end > windowEnd ? windowEnd : end
            };
        }

        /// <summary>
        /// Kind is cleared because ConvertTime throws when a Utc or Local Kind disagrees with the
        /// given source zone.
        /// </summary>
        private static DateTime ToLocal(DateTime time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
    }
}

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>A Graph event.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    /// <summary>Graph writes an event's times without an offset, in the time zone the client prefers.</summary>
    public class DateTimeTimeZone
    {
        /// <summary>
        /// Any Kind set from the JSON is ignored by ToLocal.
        /// </summary>
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
