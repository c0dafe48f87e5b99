using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace Tests;

/// <summary>The Graph and EWS stand-ins on loopback, and the part loaded as the host loads it.</summary>
public sealed class ExchangeFixture : IDisposable
{
	private const string GraphData = """
		{"timeZone": "UTC", "events": [
		 {"id": "g1", "subject": "Planning", "isAllDay": false, "location": {"displayName": "Room A"}, "categories": ["Blue", "Work"],
		  "start": {"dateTime": "2026-12-14T09:00:00", "timeZone": "UTC"}, "end": {"dateTime": "2026-12-14T10:30:00", "timeZone": "UTC"}},
		 {"id": "g2", "subject": "Night shift", "isAllDay": false,
		  "start": {"dateTime": "2026-12-14T22:00:00", "timeZone": "UTC"}, "end": {"dateTime": "2026-12-15T02:00:00", "timeZone": "UTC"}},
		 {"id": "g3", "subject": "Holiday", "isAllDay": true,
		  "start": {"dateTime": "2026-12-15T00:00:00", "timeZone": "UTC"}, "end": {"dateTime": "2026-12-16T00:00:00", "timeZone": "UTC"}},
		 {"id": "g4", "subject": "Review", "isAllDay": false,
		  "start": {"dateTime": "2026-12-16T13:00:00", "timeZone": "UTC"}, "end": {"dateTime": "2026-12-16T14:00:00", "timeZone": "UTC"}}]}
		""";

	private const string EwsData = """
		{"items": [
		 {"id": "e1", "subject": "Budget", "location": "HQ", "categories": ["Finance"], "start": "2026-12-14T08:00:00", "end": "2026-12-14T09:00:00"},
		 {"id": "e2", "subject": "Offsite", "start": "2026-12-15T00:00:00", "end": "2026-12-16T00:00:00", "isAllDayEvent": true},
		 {"id": "e3", "subject": "Late call", "start": "2026-12-14T23:30:00", "end": "2026-12-15T00:30:00"}]}
		""";

	private readonly StandInServer graph;
	private readonly StandInServer ews;

	public ExchangeFixture()
	{
		var dataDir = TestHost.NewDataDir();
		// The Graph events are given in the local time zone, so the expected hours hold on any
		// machine. The EWS times have no offset and are read as local.
		File.WriteAllText(Path.Combine(dataDir, "graph.json"), GraphData.Replace("UTC", TimeZoneInfo.Local.Id));
		File.WriteAllText(Path.Combine(dataDir, "ews.json"), EwsData);
		// Fixture constructors can't be async, so the start is waited on with Result.
		graph = GraphStandIn.StartAsync(Path.Combine(dataDir, "graph.json")).Result;
		ews = EwsStandIn.StartAsync(Path.Combine(dataDir, "ews.json"), "alice", "s3cret").Result;
		Environment.SetEnvironmentVariable("GRAPH_ADDRESS", graph.Address);
		Environment.SetEnvironmentVariable("EWS_ADDRESS", ews.Address);
		Host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly, dataDir);
	}

	public Host.PluginHost Host { get; }

	public Finkit.ManicTime.Plugins.Timelines.Timeline Timeline(string properties) => Host.CreateTimeline("ExchangeCalendar", JObject.Parse(properties));

	public static string Office365 => """{"AccessToken": "token-1", "ValidUntilUtc": "2030-01-01T00:00:00Z", "SerializedTokenCache": [1, 2], "SerializedTokenCacheFormat": "MsalV3"}""";

	public static string Legacy(string password) =>
		$$"""{"AuthenticationType": "alice", "Password": "{{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password))}}"}""";

	/// <summary>
	/// Inactive activities are the all-day ones. Lines are sorted, so the order in which the part
	/// returns activities does not matter.
	/// </summary>
	public static string[] Lines(IEnumerable<Activity> activities) => activities
		.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName}{(a.IsActive ? "" : " (all day)")}")
		.OrderBy(l => l).ToArray();

	public void Dispose()
	{
		Host.Dispose();
		graph.DisposeAsync().AsTask().Wait();
		ews.DisposeAsync().AsTask().Wait();
	}
}

public class ExchangeCalendarTests(ExchangeFixture fixture) : IClassFixture<ExchangeFixture>
{
	private static readonly DateOnly Day = new(2026, 12, 14);

	[Fact]
	public void Office365DayViewShowsTheDaysEventsCutToTheDay()
	{
		Assert.IsType<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel>(
			fixture.Host.Registry.AddTimelineViewModelFactories[ExchangeCalendarLoaderPluginConstants.TimelineTypeName]());
		var timeline = fixture.Timeline(ExchangeFixture.Office365);

		// The 22:00 to 02:00 Night shift is cut at midnight: 22:00-00:00 on the 14th and
		// 00:00-02:00 on the 15th.
		Assert.Equal(new[] { "14 09:00-14 10:30 Planning (Room A) [Blue, Work]", "14 22:00-15 00:00 Night shift" },
			ExchangeFixture.Lines(fixture.Host.LoadDay(timeline, Day)));
		Assert.Equal(new[] { "15 00:00-15 02:00 Night shift", "15 00:00-16 00:00 Holiday (all day)" },
			ExchangeFixture.Lines(fixture.Host.LoadDay(timeline, Day.AddDays(1))));
	}

	[Fact]
	public void Office365ActivitiesOverARangeOfDays()
	{
		var timeline = fixture.Timeline(ExchangeFixture.Office365);

		// Over a range the Night shift is not split: 22:00 to 02:00 comes as one activity.
		Assert.Equal(new[]
		{
			"14 09:00-14 10:30 Planning (Room A) [Blue, Work]",
			"14 22:00-15 02:00 Night shift",
			"16 13:00-16 14:00 Review",
		}, ExchangeFixture.Lines(fixture.Host.Fetch(timeline, Day, Day.AddDays(2))));
	}

	[Fact]
	public void DayViewOfTwoTimelinesAtOnceGivesEachItsOwnEvents()
	{
		var office365 = fixture.Timeline(ExchangeFixture.Office365);
		var legacy = fixture.Timeline(ExchangeFixture.Legacy("s3cret"));
		var done = new TaskCompletionSource<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, Finkit.ManicTime.Client.Views.DayView.DayViewLoadResult>>();
		// Both timelines have the same type, so one BeginLoad of that loader carries both.
		fixture.Host.Registry.DayViewLoaders[office365.TypeName].BeginLoad(new() { [office365] = null, [legacy] = null },
			Day.ToDateTime(TimeOnly.MinValue), Day.AddDays(1).ToDateTime(TimeOnly.MinValue), (results, _) => done.SetResult(results));
		var loaded = done.Task.WaitAsync(TimeSpan.FromSeconds(100)).Result;

		Assert.Equal(new[] { "14 09:00-14 10:30 Planning (Room A) [Blue, Work]", "14 22:00-15 00:00 Night shift" },
			ExchangeFixture.Lines(loaded[office365].Activities));
		Assert.Equal(new[] { "14 08:00-14 09:00 Budget (HQ) [Finance]", "14 23:30-15 00:00 Late call" },
			ExchangeFixture.Lines(loaded[legacy].Activities));
	}

	[Fact]
	public void TimelineWithNeitherTokenNorPasswordIsAnError()
	{
		var error = Assert.Throws<Exception>(() => fixture.Host.LoadDay(fixture.Timeline("{}"), Day));
		Assert.Equal("ExchangeCalendar not supported credentialType", error.Message);
	}

	[Fact]
	public void LegacyTimelineShowsTheDaysItemsFromEws()
	{
		var timeline = fixture.Timeline(ExchangeFixture.Legacy("s3cret"));

		Assert.Equal(new[] { "14 08:00-14 09:00 Budget (HQ) [Finance]", "14 23:30-15 00:00 Late call" },
			ExchangeFixture.Lines(fixture.Host.LoadDay(timeline, Day)));
		Assert.Equal(new[] { "15 00:00-15 00:30 Late call", "15 00:00-16 00:00 Offsite (all day)" },
			ExchangeFixture.Lines(fixture.Host.LoadDay(timeline, Day.AddDays(1))));
		// Fetch from the 14th to the 14th covers that one day, so Late call ends at midnight.
		Assert.Equal(new[] { "14 08:00-14 09:00 Budget (HQ) [Finance]", "14 23:30-15 00:00 Late call" },
			ExchangeFixture.Lines(fixture.Host.Fetch(timeline, Day, Day)));
	}

	[Fact]
	public void LegacyWrongPasswordAndReversedRangeAreTheLoadersError()
	{
		Assert.Contains("unauthorized", Assert.ThrowsAny<Exception>(() =>
			fixture.Host.LoadDay(fixture.Timeline(ExchangeFixture.Legacy("wrong")), Day)).Message);

		var reversed = Assert.Throws<Exception>(() => fixture.Host.LoadDay(fixture.Timeline(ExchangeFixture.Legacy("s3cret")), Day, Day.AddDays(-5)));
		Assert.StartsWith("FindItem failed: ResponseCode: ErrorCalendarEndDateIsEarlierThanStartDate", reversed.Message);
	}

	[Fact]
	public void GetTimesConvertsFromTheMailboxTimeZoneAndCutsToTheWindow()
	{
		// The mailbox zone is fixed at +2 hours, apart from the machine's zone.
		var plusTwo = TimeZoneInfo.CreateCustomTimeZone("plus-two", TimeSpan.FromHours(2), "plus-two", "plus-two");
		CalendarItem Item(string start, string end) => new()
		{
			Start = new DateTimeTimeZone { DateTime = DateTime.Parse(start) },
			End = new DateTimeTimeZone { DateTime = DateTime.Parse(end) }
		};
		var windowStart = new DateTime(2026, 12, 14);
		var windowEnd = windowStart.AddDays(1);
		DateTime Local(string time) => TimeZoneInfo.ConvertTime(DateTime.Parse(time), plusTwo, TimeZoneInfo.Local);

		var inside = CalendarItemService.GetTimes(Item("2026-12-14T12:00", "2026-12-14T13:00"), plusTwo, windowStart, windowEnd);
		Assert.Equal((Local("2026-12-14T12:00"), Local("2026-12-14T13:00")), (inside.StartTime, inside.EndTime));

		// An item running from the 13th to the 16th is cut to the window's own start and end.
		var across = CalendarItemService.GetTimes(Item("2026-12-13T00:00", "2026-12-16T00:00"), plusTwo, windowStart, windowEnd);
		Assert.Equal((windowStart, windowEnd), (across.StartTime, across.EndTime));

		// Items wholly after or before the window give null.
		Assert.Null(CalendarItemService.GetTimes(Item("2026-12-20T12:00", "2026-12-20T13:00"), plusTwo, windowStart, windowEnd));
		Assert.Null(CalendarItemService.GetTimes(Item("2026-12-10T12:00", "2026-12-10T13:00"), plusTwo, windowStart, windowEnd));
	}
}
