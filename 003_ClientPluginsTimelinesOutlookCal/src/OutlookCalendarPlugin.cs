/*
 * Registers a calendar timeline kind with the host when the plugin is constructed. It wires in the
 * timeline factory, entity factory, add-timeline view model factory, source type, day view loader
 * and activity fetcher. Every registration is keyed by the same type-name string, so the host can
 * find each piece for this one timeline kind. The dependencies arrive through the constructor, and
 * the wizard view model, loader and fetcher are the ones set up as services by the configurator in
 * this document.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        /// <summary>
        /// Same value as SourceTypeName. The view model, loader and fetcher registrations on the
        /// source registry are keyed by this constant, while the source type itself uses
        /// SourceTypeName.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translation is looked up when the name is
            // requested, not once here. WithAllowMultipleInstances lets more than one timeline of
            // this type exist.
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances();

            // Each factory call builds a new timeline that shares the single TimelineType above.
            // The type name is passed as both the specific and the generic type name, and the
            // display name falls back to the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(
                    timelineType,
                    TimelineTypeName,
                    TimelineTypeName,
                    x => x.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Entities on this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName,
                createAddOutlookCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterSourceType(new SourceType(
                    SourceTypeName,
                    () => translator.GetTranslation(NameTranslationKey),
                    (int)ProcessCategory.Automatic)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            // The loader and fetcher are the singleton instances injected above, so every timeline
            // of this type shares them.
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }
}
