/*
 * Supplies a timeline's calendar activities for a date range by handing the work to
 * ExchangeCalendarImporter.GetEvents and returning the activities sorted by end time. The
 * constructor stores the shared services. Enumerate then builds factories that create groups and
 * activities bound to the timeline. When the timeline has an access token, it copies that token
 * into the shared credentials. Finally it passes the range, the calendar service, the decrypt
 * function and the day-start shift to the importer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _calendarService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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
        /// This is a lazy iterator, so nothing runs until the caller starts enumerating, not even
        /// the credential update or the fetch.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            LocalDateTime from = new LocalDateTime(startDate);
            // The upper bound is built from endDate + 1, so the range handed to the importer
            // reaches one unit past endDate.
            LocalDateTime to = new LocalDateTime(endDate + 1);

            Func<Group> newGroup = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> newActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

            // Throws InvalidCastException if the timeline is not an ExchangeCalendarTimeline.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // The credentials object is shared, so without a token it keeps whatever was set
            // before.
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, newGroup, newActivity,
                from.ToDateTime(), to.ToDateTime(), _calendarService, _ipe.Decrypt,
                _globalAppSettings.GetSnapshot().GetDayStartShift());

            // OrderBy buffers every activity before the first one is yielded.
            foreach (var activity in activities.OrderBy(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
