using System.Reflection;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class GoogleCalendarTests : IDisposable
{
	/// <summary>
	/// The spam calendar is left out of show-calendars, so s1 never shows. Work takes its colour
	/// through colorId 1 from the colors table; home gives backgroundColor directly.
	/// </summary>
	private const string Account = """
		{"calendars": [{"id": "work", "summary": "Work", "colorId": "1"},
		               {"id": "home", "summary": "Home", "backgroundColor": "#33aa55"},
		               {"id": "spam", "summary": "Spam", "backgroundColor": "#ff0000"}],
		 "colors": {"calendar": {"1": {"background": "#3366cc", "foreground": "#000000"}}},
		 "events": [
		  {"calendarId": "work", "id": "w1", "summary": "Standup", "location": "Room 1",
		   "start": {"dateTime": "2026-12-14T09:00:00"}, "end": {"dateTime": "2026-12-14T09:15:00"}},
		  {"calendarId": "work", "id": "w2", "summary": "Release",
		   "start": {"dateTime": "2026-12-14T23:00:00"}, "end": {"dateTime": "2026-12-15T01:00:00"}},
		  {"calendarId": "home", "id": "h1", "summary": "Holiday", "start": {"date": "2026-12-15"}, "end": {"date": "2026-12-16"}},
		  {"calendarId": "home", "id": "h2", "summary": "Dentist",
		   "start": {"dateTime": "2026-12-16T14:00:00"}, "end": {"dateTime": "2026-12-16T15:00:00"}},
		  {"calendarId": "spam", "id": "s1", "summary": "Spam",
		   "start": {"dateTime": "2026-12-14T10:00:00"}, "end": {"dateTime": "2026-12-14T11:00:00"}}]}
		""";

	private readonly Host.PluginHost host;
	private readonly GoogleCalendarTimeline timeline;

	public GoogleCalendarTests()
	{
		var dataDir = TestHost.NewDataDir();
		var accountFile = Path.Combine(dataDir, "account.json");
		File.WriteAllText(accountFile, Account);
		Environment.SetEnvironmentVariable("CALENDAR_API_DATA", accountFile);
		// the token an earlier sign-in stored for the timeline key
		var contentDir = Directory.CreateDirectory(Path.Combine(dataDir, typeof(GoogleCalendarPlugin).Assembly.GetName().Name!));
		// Google.Apis FileDataStore names a stored item by the type's full name, a dash and the
		// key. key-1 must match the timeline's TimelineKey.
		File.WriteAllText(Path.Combine(contentDir.FullName, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key-1"),
			"""{"access_token": "access", "token_type": "Bearer", "expires_in": 3599, "refresh_token": "refresh", "Issued": "2026-12-14T09:00:00+00:00", "IssuedUtc": "2026-12-14T09:00:00Z"}""");
		host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly, dataDir);
		timeline = (GoogleCalendarTimeline)host.CreateTimeline("GoogleCalendar",
			JObject.Parse("""{"TimelineKey": "key-1", "show-calendars": ["work", "home"]}"""));
	}

	private static string[] Lines(IEnumerable<Activity> activities) => activities
		.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} {a.Group.DisplayName}/{a.Group.DisplayKey} {a.Group.Color:X6}")
		.OrderBy(l => l).ToArray();

	[Fact]
	public void DayViewShowsTheChosenCalendarsEventsInTheirGroups()
	{
		Assert.IsType<ClientPlugins.Timelines.GoogleCalendar.Wizard.AddGoogleCalendarTimelineViewModel>(
			host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]());
		// The spam event at 10:00 is absent, and Release is cut at midnight on the day view.
		Assert.Equal(new[]
		{
			"14 09:00-14 09:15 Standup (Room 1) Work/Work 3366CC",
			"14 23:00-15 00:00 Release Work/Work 3366CC",
		}, Lines(host.LoadDay(timeline, new DateOnly(2026, 12, 14))));
	}

	[Fact]
	public void FetcherReturnsTheEventsOfEachDayOfTheRange()
	{
		Assert.Equal(new[]
		{
			"15 00:00-15 01:00 Release Work/Work 3366CC",
			"15 00:00-16 00:00 Holiday Home/Home 33AA55",
		}, Lines(host.Fetch(timeline, new DateOnly(2026, 12, 15), new DateOnly(2026, 12, 15))));

		// The fetcher goes day by day, so the 23:00 to 01:00 Release comes as two activities split
		// at midnight.
		Assert.Equal(new[]
		{
			"14 09:00-14 09:15 Standup (Room 1) Work/Work 3366CC",
			"14 23:00-15 00:00 Release Work/Work 3366CC",
			"15 00:00-15 01:00 Release Work/Work 3366CC",
			"15 00:00-16 00:00 Holiday Home/Home 33AA55",
			"16 14:00-16 15:00 Dentist Home/Home 33AA55",
		}, Lines(host.Fetch(timeline, new DateOnly(2026, 12, 14), new DateOnly(2026, 12, 16))));
	}

	[Fact]
	public void AllDayEventIsShownOnItsOwnDayOnly()
	{
		var importer = (GoogleCalendarImporter)host.Services.GetService(typeof(GoogleCalendarImporter))!;
		Activity[] Day(int day) => importer.GetEvents("key-1", () => new Finkit.ManicTime.Plugins.Groups.Group(), () => new Activity(),
			["home"], new DateTime(2026, 12, day), new DateTime(2026, 12, day + 1));

		// Holiday runs from the 15th to the 16th. Its end date is not a day of its own, so only
		// the 15th has it.
		Assert.Empty(Day(14));
		Assert.False(Assert.Single(Day(15)).IsActive);
		Assert.Equal("Dentist", Assert.Single(Day(16)).DisplayName);
	}

	[Fact]
	public void EditWizardWhoseCalendarListFailsShowsTheErrorAndDoesNotSave()
	{
		// Changed after the host loaded, yet the list load below fails on it.
		Environment.SetEnvironmentVariable("CALENDAR_API_DATA", "missing.json");
		var wizard = (AddGoogleCalendarTimelineViewModel)host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
		wizard.State = new() { EditedTimeline = timeline };
		wizard.OnViewLoaded(false);
		// The calendar list is loaded in the background, so the error is polled for.
		Assert.Contains("missing.json", TestHost.Eventually(() => wizard.Error).Message);

		// next, with no list, is the wizard's error (CanMoveToNextPage runs this on WPF's dispatcher)
		Assert.False((bool)typeof(AddGoogleCalendarTimelineViewModel).GetMethod("CanMoveToPageInternal", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(wizard, null)!);
		Assert.IsType<ArgumentException>(wizard.Error);
		// No updated timeline means the edit was not saved.
		Assert.Empty(wizard.State.UpdatedTimelines);
	}

	public void Dispose() => host.Dispose();
}
