/*
 * Supplies activities for a Google Calendar timeline one day at a time. For each day it asks the
 * importer for that day's events between consecutive day-start boundaries, which follow the
 * configured day start shift. Activities within a day come out with the latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DataStorage;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;
		private readonly GlobalAppSettings _globalAppSettings;

		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// The shift is read once per enumeration, and errors in the settings snapshot are
			// passed over so enumeration can still go on.
			DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift(ignoreSnapshotErrors: true);
			// Both bounds are inclusive, so when startDate is greater than endDate nothing is
			// yielded. Because this is an iterator, no events are fetched until the caller
			// enumerates.
			for (int i = startDate; i <= endDate; i++)
			{
				// These factories let the importer create new groups and activities bound to this
				// timeline.
				Func<Group> createGroup = () => _timelineEntityFactory.Create<Group>(timeline);
				Func<Activity> createActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

				// The timeline must be a GoogleCalendarTimeline or the cast throws. Day i spans
				// from its own start to the start of day i+1, and each day's events are sorted by
				// descending EndTime before being yielded.
				foreach (var e in _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
					     createGroup, createActivity,
					     ((GoogleCalendarTimeline)timeline).CalendarsToShow,
					     from: WindowsDayStartShiftHelper.AsStartDateTime(i, dayStartShift),
					     to: WindowsDayStartShiftHelper.AsStartDateTime(i + 1, dayStartShift)).OrderByDescending(a => a.EndTime))
				{
					yield return e;
				}
			}
		}
	}
}
