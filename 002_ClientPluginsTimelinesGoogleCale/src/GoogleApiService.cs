using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
        }

        /// <summary>
        /// For each chosen calendar, its events in the window, with the calendar's id, title and colour.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from,
            DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> calendarColors)
        {
            // The whole calendar list is fetched on each call. An id in calendarIds that the list
            // lacks gives no group, and groups follow the list's order, not calendarIds.
            var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items;
            var groups = new List<CalendarEventGroup>();
            foreach (var calendar in calendars.Where(c => calendarIds.Contains(c.Id)))
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMinDateTimeOffset = from;
                request.TimeMaxDateTimeOffset = to;
                // This asks for recurring events as single instances, each with its own times.
                request.SingleEvents = true;
                var events = await request.ExecuteAsync().ConfigureAwait(false);

                // The calendar's own colour wins, then its palette entry by ColorId. With neither,
                // Color is 0.
                var color = calendar.BackgroundColor ??
                            (calendar.ColorId != null && calendarColors.TryGetValue(calendar.ColorId, out var definition)
                                ? definition.Background
                                : null);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = color == null ? 0 : ColorHelper.ToArgb(color) & 0xFFFFFF,
                    CalendarEvents = events.Items.Select(ToCalendarEvent).ToArray()
                });
            }

            return groups.ToArray();
        }

        private static CalendarEvent ToCalendarEvent(Event e)
        {
            // Google gives an all-day event a date but no dateTime.
            var isAllDay = e.Start.DateTimeDateTimeOffset == null;
            return new CalendarEvent
            {
                Id = e.Id,
                Summary = e.Summary,
                Location = e.Location,
                Description = e.Description,
                IsAllDay = isAllDay,
                StartTime = isAllDay ? new DateTimeOffset(DateTime.Parse(e.Start.Date)) : e.Start.DateTimeDateTimeOffset.Value.ToLocalTime(),
                EndTime = isAllDay ? new DateTimeOffset(DateTime.Parse(e.End.Date)) : e.End.DateTimeDateTimeOffset.Value.ToLocalTime()
            };
        }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }

        /// <summary>Local time; an all-day event's starts and ends at midnight of its days.</summary>
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
