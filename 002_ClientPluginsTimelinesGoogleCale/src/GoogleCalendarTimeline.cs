/*
 * Timeline subclass that keeps two settings in its Properties dictionary: an int under
 * "group-color" and a string array under "show-calendars". Setters write straight into Properties
 * and getters read back through GetPropertyValueOrDefault.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public int GroupColor
    {
        get => GetPropertyValueOrDefault<int>("group-color");
        set => Properties["group-color"] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>("show-calendars");
        set => Properties["show-calendars"] = value;
    }

    /// <summary>
    /// Hands every argument unchanged to the Timeline base constructor and adds no setup of its
    /// own.
    /// </summary>
    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
