using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Plugins;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "CyveTor.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "CyveTor/OutlookCalendar";
        public const string TimelineTypeName = "CyveTor/OutlookCalendar";
    }
}
