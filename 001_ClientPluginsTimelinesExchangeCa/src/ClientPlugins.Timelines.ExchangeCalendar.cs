/*
 * Connects an Exchange or Office 365 calendar to ManicTime as a timeline and turns its calendar
 * items into activities. The plugin constructor registers the timeline type, the timeline and
 * entity factories, the add-timeline view model, the source type, the day-view loader and the
 * activity fetcher, and the service configurator registers the classes they depend on in the
 * container. ExchangeCalendarImporter fetches calendar items for a time range, picks the legacy
 * password path or the Office 365 token path, and maps each item it keeps to an Activity in one
 * shared group. ExchangeCalendarTimeline stores its settings, including token data and the
 * calendar id, in the timeline's Properties dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// The legacy check runs first, so a timeline holding both a password with an authentication
    /// type and an access token takes the legacy path. Both paths fetch one extra day before from
    /// and after to, and the converters then drop items that do not fall in the requested range.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Both keys must be present, or the code falls through to the access-token check.
        if (timeline.Properties.TryGetValue("Password", out var passwordValue) &&
            timeline.Properties.TryGetValue("AuthenticationType", out var authTypeValue))
        {
            // The stored password is passed through decryptPassword before it reaches the service.
            var calendarItems = ExchangeCalendarService.GetCalendarItems(
                (string)authTypeValue,
                decryptPassword((string)passwordValue),
                from.AddDays(-1),
                to.AddDays(1));
            return GetEventsLegacy(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // Result blocks the calling thread until the task finishes, and a failure surfaces as
            // an AggregateException.
            var calendarItems = office365CalendarService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
            // The mailbox time-zone setting is fetched so that item times can be converted with
            // the matching TimeZoneInfo.
            var timeZoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

            return ConvertCalendarItemsToActivities(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift,
                timeZoneSetting);
        }

        // Reached when the timeline has neither legacy credentials nor an access token.
        throw new Exception("ExchangeCalendar not supported credentialType");
    }

    private static Activity[] GetEventsLegacy(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        // Every activity from this call shares this single group, which has an empty source id and
        // name and a fixed RGB color.
        var group = getNewGroup();
        group.SourceId = "";
        group.DisplayName = "";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(128, 90, 213);
        var activities = new List<Activity>();
        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];
            // An all-day item is kept only if its local start equals from after GetShiftedTime
            // with dayStartShift is applied. All-day items for the padded neighbouring days fail
            // this test and are skipped.
            if (calendarItem.IsAllDayEvent &&
                from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                continue;
            // A timed item is kept only if it overlaps the range, meaning it ends after from and
            // starts before to. For example, with from 08:00 and to 17:00, an item from 07:00 to
            // 08:00 is skipped, and an item from 16:30 to 18:00 is kept.
            if (!calendarItem.IsAllDayEvent &&
                (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
                continue;

            var activity = getNewActivity();
            activity.SourceId = calendarItem.ItemId.Id;
            // The display name is the subject, then " (Location)" when a location is set, then "
            // [A, B]" when there are categories. For example, subject Standup, location Room 1 and
            // categories Work and Team give "Standup (Room 1) [Work, Team]".
            activity.DisplayName = calendarItem.Subject +
                                   (string.IsNullOrEmpty(calendarItem.Location)
                                       ? ""
                                       : $" ({calendarItem.Location})") +
                                   (calendarItem.Categories == null || calendarItem.Categories.Length == 0
                                       ? ""
                                       : $" [{string.Join(", ", calendarItem.Categories)}]");

            var subject = calendarItem.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

            // An all-day activity covers the whole requested range and is marked inactive.
            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Timed activities are clipped to the range. For example, an item from 16:30 to
                // 18:00 loaded with to at 17:00 becomes 16:30 to 17:00.
                activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
            }

            activity.Group = group;

            activities.Add(activity);
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Office 365 version of the conversion. Range filtering and clipping for timed items are
    /// delegated to CalendarItemService.GetTimes, and the group setup and display-name format match
    /// the legacy path.
    /// </summary>
    private static Activity[] ConvertCalendarItemsToActivities(Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItem[] calendarItems,
        DateTime startTime, DateTime endTime, TimeSpan dayStartShift,
        Office365TimeZone timeZoneSetting)
    {
        var group = getNewGroup();

        group.SourceId = "";
        group.DisplayName = "";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(128, 90, 213);

        var activities = new List<Activity>();
        // FindSystemTimeZoneById throws if the mailbox's time-zone id is not known on this
        // machine, which aborts the whole conversion.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);

        for (var i = 0; i < calendarItems.Length; i++)
        {
            var calendarItem = calendarItems[i];
            // Unlike the legacy path, Start.DateTime is compared as it is, without ToLocalTime.
            if (calendarItem.IsAllDay &&
                startTime.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                continue;

            // GetTimes gets the shifted range bounds and the mailbox time zone, and a null result
            // marks an item that does not fall in the range.
            var times = CalendarItemService.GetTimes(
                calendarItem,
                timeZoneInfo,
                startTime.GetShiftedTime(dayStartShift),
                endTime.GetShiftedTime(dayStartShift)
            );

            // A null result is ignored for all-day items, because their times come from the range
            // and not from times.
            if (!calendarItem.IsAllDay && (times == null)) continue;

            var activity = getNewActivity();
            activity.SourceId = calendarItem.Id;
            // Location may be null, so the null-conditional operator guards the emptiness check
            // before DisplayName is read.
            activity.DisplayName = calendarItem.Subject +
                                   (string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                                       ? ""
                                       : $" ({calendarItem.Location.DisplayName})") +
                                   (calendarItem.Categories == null || calendarItem.Categories.Count <= 0
                                       ? ""
                                       : $" [{string.Join(", ", calendarItem.Categories)}]");

            var subject = calendarItem.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

            if (!calendarItem.IsAllDay)
            {
                // times is not null here, because timed items with null times were skipped above.
                activity.StartTime = times.StartTime;
                activity.EndTime = times.EndTime;
            }
            else
            {
                // All-day activities use the unshifted range bounds, even though the shifted start
                // was used in the match test.
                activity.StartTime = startTime;
                activity.EndTime = endTime;
                activity.IsActive = false;
            }

            activity.Group = group;

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}

public class ExchangeCalendarLoaderPluginConstants
{
    /// <summary>
    /// The source type and timeline type share one string, and the plugin uses TimelineTypeName for
    /// every registration.
    /// </summary>
    public const string SourceTypeName = @"ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = @"ManicTime/ExchangeCalendar";
}  

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string DisplayNameConstant = @"ManicTime.Plugin.ExchangeCalendar.Name";

    /// <summary>
    /// All registration happens in the constructor, using the injected registries and services.
    /// </summary>
    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(DisplayNameConstant))
            .WithAllowMultipleInstances();

        // The factory builds a new ExchangeCalendarTimeline on each call.
        // WithAllowMultipleInstances above lets several such timelines exist at once.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(
                timelineType,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                x => x.TimelineType.GetDefaultDisplayName()
            ));

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Activities on this timeline are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        // Registers the source type under the automatic process category, with a help topic, an
        // icon and a translated description.
        sourceTypeRegistry.RegisterSourceType(new SourceType(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Name"),
                (int)ProcessCategory.Automatic)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Assets/Office365Calendar.svg")
            .WithGetDescription(() =>
                translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Source.Description")));

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            exchangeCalendarActivityFetcher);
    }
}

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The view model is transient, so each add-timeline flow gets a new instance. The services
        // below are singletons, so one instance each is shared by everything that resolves them.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton(typeof(Office365Authentication));
        services.AddSingleton(typeof(Office365Credentials));
        services.AddSingleton(typeof(DataAccessApi));
        services.AddSingleton(typeof(Office365CalendarService));
        services.AddSingleton(typeof(ExchangeCalendarActivityFetcher));
        services.AddSingleton(typeof(ExchangeCalendarDayViewLoader));
    }
}

/// <summary>
/// Every setting is read from and written to the base Properties dictionary under a string key, and
/// a missing key reads as the type's default value.
/// </summary>
public class ExchangeCalendarTimeline : Timeline
{
    public ExchangeCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public int Color
    {
        get => GetPropertyValueOrDefault<int>("Color");
        set => Properties["Color"] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>("AccessToken");
        set => Properties["AccessToken"] = value;
    }

    /// <summary>
    /// The token cache is persisted as an int array, with its format kept separately in
    /// SerializedTokenCacheFormat.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
        set => Properties["SerializedTokenCache"] = value;
    }

    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
        set => Properties["ValidUntilUtc"] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
        set => Properties["SerializedTokenCacheFormat"] = value;
    }

    /// <summary>
    /// Stored under the key "CalendarId", not under the property's own name.
    /// </summary>
    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>("CalendarId");
        set => Properties["CalendarId"] = value;
    }
}
