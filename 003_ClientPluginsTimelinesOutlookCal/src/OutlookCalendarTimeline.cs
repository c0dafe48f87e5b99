/*
 * Extends the host timeline with two settings kept in its property bag: the selected calendars and
 * whether categories are used. When the bag has no value, each getter writes a default back
 * through its setter, so the default is stored on first read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var list = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
                if (list == null)
                {
                    // Assigning through the setter stores this same list in Properties, so items
                    // the caller adds to the returned list are kept.
                    list = OutlookCalendars = new List<OutlookCalendar>();
                }
                return list;
            }
            set => Properties[nameof(OutlookCalendars)] = value;
        }
        public bool UseCategories
        {
            get
            {
                var useCategories = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
                if (useCategories == null)
                {
                    // A missing value defaults to true and is written back; only a stored value
                    // reaches GetValueOrDefault.
                    return UseCategories = true;
                }
                return useCategories.GetValueOrDefault();
            }
            set => Properties[nameof(UseCategories)] = value;
        }
        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
