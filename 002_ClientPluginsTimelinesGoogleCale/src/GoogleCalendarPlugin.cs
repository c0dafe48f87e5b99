/*
 * Wires the Google Calendar timeline into ManicTime when the plugin is built. It registers the
 * timeline type, its timeline and entity factories, and the add-timeline wizard view model. It
 * also registers the source type, the day view loader and the activity fetcher. Every registration
 * is keyed by the same string.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// SourceTypeName and TimelineTypeName hold the same value, so the source and timeline
        /// registrations share one key.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// This is a translation key, not display text. The lambdas below resolve it through the
        /// translator each time a name is needed.
        /// </summary>
        private const string DISPLAY_NAME = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // WithAllowMultipleInstances lets a user add more than one Google Calendar timeline.
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(DISPLAY_NAME))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    TimelineTypeName,
                    x => x.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Entities stored on this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName,
                createAddGoogleCalendarTimelineViewModel);

            // The source type is listed in the Automatic process category and links to the help
            // topic for adding a Google timeline.
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                    SourceTypeName,
                    () => translator.GetTranslation(DISPLAY_NAME),
                    (int)ProcessCategory.Automatic)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        }
    }
}
