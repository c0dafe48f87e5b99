/*
 * Loads calendar activities for several timelines for a day view, doing the work away from the
 * calling code and reporting through a callback. BeginLoad queues one work item that walks the
 * timelines in turn. For each one it sets the shared credentials from the timeline's access token
 * when present, then fetches events for the given local range through
 * ExchangeCalendarImporter.GetEvents. Each timeline's activities become a DayViewLoadResult with
 * no folders, and the whole dictionary goes to onLoadComplete with a null exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _calendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _calendarService = office365CalendarService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns as soon as the work item is queued, and onLoadComplete is invoked from that work
        /// item. Only the dictionary's keys are read; the timestamp values are ignored.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var results = new Dictionary<Timeline, DayViewLoadResult>();
                    // Timelines are fetched one after another, so a timeline with a token replaces
                    // the shared credentials left by the previous one before its own fetch.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        Func<Group> newGroup = () => _timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> newActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeTimeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                        // Unlike the activity fetcher, this passes the range through as given,
                        // with no one-unit extension of the end.
                        var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, newGroup, newActivity,
                            fromLocalTime, toLocalTime, _calendarService, _ipe.Decrypt,
                            _globalAppSettings.GetSnapshot().GetDayStartShift());

                        results[timeline] = new DayViewLoadResult(activities, new Folder[0], null);
                    }
                    onLoadComplete(results, null);
                }
                catch (Exception ex)
                {
                    // A failure on any timeline discards the results already gathered: every
                    // timeline is mapped to null and the exception is reported with them.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
                }
            });
        }
    }
}
