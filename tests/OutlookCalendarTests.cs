using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
	[Fact]
	public void PluginRegistersTheTimelineAndItsLoaderReachesOutlook()
	{
		using var host = TestHost.Load(typeof(OutlookCalendarPlugin).Assembly);
		var registry = host.Registry;
		const string type = OutlookCalendarPlugin.TimelineTypeName;

		Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[type]());
		Assert.Equal(type, registry.SourceTypes[type].TypeName);
		Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[type]);
		var timeline = (OutlookCalendarTimeline)host.CreateTimeline("OutlookCalendar",
			JObject.Parse("""{"OutlookCalendars":[{"Name":"Work","Color":255,"OutlookCalendarId":"id-1"}],"UseCategories":false}"""));
		Assert.Equal("id-1", timeline.OutlookCalendars.Single().OutlookCalendarId);
		Assert.False(timeline.UseCategories);

		// COM doesn't run here: the loader reports the failure of the call to Outlook
		Assert.Throws<DllNotFoundException>(() => host.LoadDay(timeline, new DateOnly(2026, 12, 14)));
	}

	[Fact]
	public void OutlookColoursMapToTheirRgbValues()
	{
		Assert.Equal(0xBDECB6, OutlookGroups.MapOutlookColorToColor(0));
		Assert.Equal(0xEE725F, OutlookGroups.MapOutlookColorToColor(1));
		Assert.Equal(0xBF715E, OutlookGroups.MapOutlookColorToColor(25));
		// Only indices 0 to 25 map, and values on either side throw.
		Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
		Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
	}

	[Fact]
	public void CategoriesFindTheirGroupElseTheDefault()
	{
		var groups = new OutlookGroups();
		// With no groups and no default, a lookup throws rather than returning null.
		Assert.Throws<Exception>(() => groups.GetGroup("Red"));

		var red = new Group { DisplayName = "Red" };
		var blue = new Group { DisplayName = "Blue" };
		groups.Add(red);
		groups.Add(blue);
		var calendar = new Group { DisplayName = "Calendar" };
		var otherCalendar = new Group { DisplayName = "Other" };
		groups.SetDefaultGroup(calendar);
		// A second call replaces the default. The default is held apart from the collection, so it
		// never turns up when the groups are listed.
		groups.SetDefaultGroup(otherCalendar);

		Assert.DoesNotContain(calendar, groups);
		// Categories arrive as one comma-separated string. Names are trimmed, and the first listed
		// name that matches a group wins, whatever order the groups were added in.
		Assert.Same(blue, groups.GetGroup(" Blue , Red"));
		// Empty, null and unmatched categories all fall back to the current default.
		Assert.Same(otherCalendar, groups.GetGroup(""));
		Assert.Same(otherCalendar, groups.GetGroup(null));
		Assert.Same(otherCalendar, groups.GetGroup("Green"));
	}
}
