/*
 * Loads Google Calendar events for the day view on a worker thread, one timeline at a time. Each
 * timeline's result goes to onLoadComplete in its own single-entry dictionary, and so does the
 * exception that stopped it. The callback can therefore run several times, and not on the caller's
 * thread.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;

		public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
		}

		/// <summary>
		/// Returns at once. Only the dictionary's keys are read, so the timestamp values play no
		/// part.
		/// </summary>
		public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (Timeline timeline in timelinesWithTimestamps.Keys)
					{
						// This per-timeline try lets one failing timeline report its error while
						// the loop goes on to the remaining timelines.
						try
						{
							Func<Group> createGroup = () => _timelineEntityFactory.Create<Group>(timeline);
							Func<Activity> createActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

							// The importer gets the local-time range as passed in. No folders are
							// produced.
							var loadResult = new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
								createGroup, createActivity,
								((GoogleCalendarTimeline)timeline).CalendarsToShow,
								fromLocalTime, toLocalTime), folders: new Folder[0], /*this timeline does not support ids using timestamps*/timestampOrId: null);

							onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>{{timeline, loadResult}}, null);
						}
						catch (Exception ex)
						{
							// A failed timeline is reported with a null result together with its
							// exception.
							onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>{{timeline, null}}, ex);
						}
					}
				}
				catch (Exception ex)
				{
					// A failure outside the per-timeline handler reports every timeline with a
					// null result. This can include timelines that were already reported.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
				}
			});
		}
	}
}
