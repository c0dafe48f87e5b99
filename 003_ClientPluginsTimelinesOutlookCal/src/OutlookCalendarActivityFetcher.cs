/*
 * Lazily turns a range of integer days into calendar activities, visiting the days from last to
 * first. For each day it asks OutlookCalendarImporter for the events between that day's start and
 * the next day's start, both computed with the configured day-start shift. Groups and activities
 * are created through the entity factory for the given timeline. Within a day, events come out
 * latest end time first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;

        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Iterator code runs on the first MoveNext, so the shift is read at that point and
            // then reused for every day.
            var dayStartShift = (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift();

            // With startDate 10 and endDate 12, days 12, 11 and 10 are visited in that order; if
            // startDate exceeds endDate, nothing is yielded.
            for (var currentDate = endDate; currentDate >= startDate; currentDate--)
            {
                var events = OutlookCalendarImporter.GetEvents(
                    ((OutlookCalendarTimeline)timeline).OutlookCalendars,
                    ((OutlookCalendarTimeline)timeline).UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    currentDate.AsStartDateTime(dayStartShift),
                    (currentDate + 1).AsStartDateTime(dayStartShift),
                    dayStartShift);

                // Sorting each day by descending end time keeps the whole sequence running newest
                // to oldest.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
