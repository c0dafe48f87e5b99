/*
 * Turns Google Calendar events into ManicTime activities for a requested time window. GetEvents
 * blocks on GoogleCalendarService for the events of the given calendar ids. It makes one group per
 * returned calendar, then one activity per kept event, and links each activity to its calendar's
 * group. Timed events are clipped to the window. All-day events are kept only when they cover the
 * whole window, and then they stretch across it as inactive entries.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Holds the calendar service and the app settings; GetEvents reads the current day-start shift
    /// from the settings on each call.
    /// </summary>
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Blocks on the service's task through Result, so the calling thread waits until every
        /// calendar has been fetched. The group and activity instances come from the caller's
        /// factories; this method only fills them in.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(g =>
                {
                    var group = createGroup();
                    group.SourceId = g.Id;
                    group.DisplayName = g.Title;
                    group.DisplayKey = group.DisplayName;
                    // The day-start shift is read from a fresh settings snapshot for each calendar
                    // and used below to turn from and to into start dates for the all-day check.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                    group.Color = g.Color;

                    return g.CalendarEvents
                        .Where(a =>
                        {
                            // An all-day event passes only if its start is not after the window's
                            // start date and its end is not before the window's end date, both
                            // under the day-start shift. Timed events always pass.
                            if (a.IsAllDay)
                            {
                                if (a.StartTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                                    return false;

                                return !(a.EndTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift));
                            }

                            return true;
                        })
                        .Select(a =>
                        {
                            var activity = createActivity();
                            // Joins the group's GroupId and the event id with a double underscore,
                            // so event ids are told apart per group.
                            activity.SourceId = $"{group.GroupId}__{a.Id}";
                            // For example, a summary of Standup with location Room 2 gives Standup
                            // (Room 2); an empty or null location adds nothing.
                            activity.DisplayName = a.Summary +
                                                   (!string.IsNullOrEmpty(a.Location) ? " (" + a.Location + ")" : "");
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(a.Description);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(a.Description);
                            if (a.IsAllDay)
                            {
                                // All-day entries are marked inactive and given exactly the
                                // requested window, not the event's own dates.
                                activity.IsActive = false;
                                activity.StartTime = from;
                                activity.EndTime = to;
                            }
                            else
                            {
                                // Clips to the window: for a 10:00–12:00 request, an event from
                                // 09:00 to 11:00 becomes 10:00–11:00.
                                activity.StartTime = (from > a.StartTime.DateTime) ? from : a.StartTime.DateTime;
                                activity.EndTime = (to < a.EndTime.DateTime) ? to : a.EndTime.DateTime;
                            }

                            activity.Group = group;
                            return activity;
                        });
                }).ToArray();
        }
    }
}
