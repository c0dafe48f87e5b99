/*
 * Loads calendar events for the day view without blocking the caller. BeginLoad queues a worker
 * item that goes through the timelines one by one and fetches events for the full requested local
 * time range. It reports each timeline separately through onLoadComplete, so the callback may fire
 * several times, from the worker thread. A failing timeline gets a null result together with its
 * exception, and the loop then moves on to the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;

        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns immediately, and all fetching and callbacks happen on the queued
            // work item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // This per-timeline try also catches an invalid cast when a key is not an
                        // OutlookCalendarTimeline, so the other timelines still load.
                        try
                        {
                            var outlookTimeline = (OutlookCalendarTimeline)timeline;

                            // The result is a single-entry dictionary for this timeline, holding
                            // the events, an empty collection and null. The timestamp values in
                            // the input dictionary are not read.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    a => a,
                                    _ => new DayViewLoadResult(
                                        OutlookCalendarImporter.GetEvents(
                                            outlookTimeline.OutlookCalendars,
                                            outlookTimeline.UseCategories,
                                            () => timelineEntityFactory.Create<Group>(outlookTimeline),
                                            () => timelineEntityFactory.Create<Activity>(outlookTimeline),
                                            fromLocalTime,
                                            toLocalTime,
                                            (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift()),
                                        [],
                                        null)),
                                null);
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.WriteError(e);
                            // On an error, the callback receives a null result for this timeline
                            // and the exception.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null),
                                e);
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    // This runs when something escapes the per-timeline handling, such as the
                    // callback throwing inside the inner catch. Every key then gets a null result,
                    // including timelines already reported.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null),
                        e);
                }
            });
        }
    }
}
