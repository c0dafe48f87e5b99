// Stand-in for the Google Calendar API client library, which no registry serves here. It answers
// from a JSON file that stands for the account, named by the CALENDAR_API_DATA environment
// variable: {"calendars": [{"id", "summary", "description", "colorId", "backgroundColor"}],
// "colors": {"calendar": {"<id>": {"background"}}},
// "events": [{"calendarId", "id", "summary", "location", "description",
//             "start": {"dateTime"} or {"date": "yyyy-MM-dd"}, "end": ...}]}.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
	public class CalendarService
	{
		public CalendarService(BaseClientService.Initializer initializer)
		{
			var file = Environment.GetEnvironmentVariable("CALENDAR_API_DATA")
				?? throw new InvalidOperationException("CALENDAR_API_DATA names no account file.");
			var account = JsonConvert.DeserializeObject<Account>(File.ReadAllText(file))!;
			CalendarList = new CalendarListResource(account);
			Colors = new ColorsResource(account);
			Events = new EventsResource(account);
		}

		public CalendarListResource CalendarList { get; }
		public ColorsResource Colors { get; }
		public EventsResource Events { get; }

		public static class Scope
		{
			public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
		}

		internal class Account
		{
			public List<CalendarListEntry> Calendars { get; set; } = new();
			public Colors Colors { get; set; } = new();
			public List<AccountEvent> Events { get; set; } = new();
		}

		internal class AccountEvent : Event
		{
			public string CalendarId { get; set; }
		}
	}

	public class Request<T>(Func<T> execute)
	{
		public Task<T> ExecuteAsync() => Task.FromResult(execute());
	}

	public class CalendarListResource
	{
		private readonly CalendarService.Account account;

		internal CalendarListResource(CalendarService.Account account) => this.account = account;

		public Request<CalendarList> List() => new(() => new CalendarList { Items = account.Calendars });
	}

	public class ColorsResource
	{
		private readonly CalendarService.Account account;

		internal ColorsResource(CalendarService.Account account) => this.account = account;

		public Request<Colors> Get() => new(() => account.Colors);
	}

	public class EventsResource
	{
		private readonly CalendarService.Account account;

		internal EventsResource(CalendarService.Account account) => this.account = account;

		public ListRequest List(string calendarId) => new(account, calendarId);

		/// <summary>The calendar's events that overlap [TimeMinDateTimeOffset, TimeMaxDateTimeOffset).</summary>
		public class ListRequest
		{
			private readonly CalendarService.Account account;
			private readonly string calendarId;

			internal ListRequest(CalendarService.Account account, string calendarId)
			{
				this.account = account;
				this.calendarId = calendarId;
			}

			public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
			public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
			/// <summary>
			/// This stub ignores SingleEvents and returns events as stored. The Calendar API, when
			/// given true, expands recurring events into single instances.
			/// </summary>
			public bool? SingleEvents { get; set; }

			/// <summary>
			/// This stub returns every matching event in one page. The Calendar API pages its
			/// results and sets NextPageToken.
			/// </summary>
			public Task<Events> ExecuteAsync() => Task.FromResult(new Events
			{
				Items = account.Events
					.Where(e => e.CalendarId == calendarId
						&& (TimeMaxDateTimeOffset == null || Start(e.Start) < TimeMaxDateTimeOffset)
						&& (TimeMinDateTimeOffset == null || Start(e.End) > TimeMinDateTimeOffset))
					.ToList<Event>()
			});

			private static DateTimeOffset Start(EventDateTime time) =>
				time.DateTimeDateTimeOffset ?? new DateTimeOffset(DateTime.Parse(time.Date));
		}
	}
}

namespace Google.Apis.Calendar.v3.Data
{
	public class CalendarList
	{
		public IList<CalendarListEntry> Items { get; set; }
	}

	public class CalendarListEntry
	{
		public string Id { get; set; }
		public string Summary { get; set; }
		public string Description { get; set; }
		public string ColorId { get; set; }
		public string BackgroundColor { get; set; }
	}

	public class Colors
	{
		public IDictionary<string, ColorDefinition> Calendar { get; set; } = new Dictionary<string, ColorDefinition>();
	}

	public class ColorDefinition
	{
		public string Background { get; set; }
	}

	public class Events
	{
		public IList<Event> Items { get; set; }
	}

	public class Event
	{
		public string Id { get; set; }
		public string Summary { get; set; }
		public string Location { get; set; }
		public string Description { get; set; }
		public EventDateTime Start { get; set; }
		public EventDateTime End { get; set; }
	}

	public class EventDateTime
	{
		/// <summary>The day of an all-day event, as yyyy-MM-dd.</summary>
		public string Date { get; set; }

		[JsonProperty("dateTime")]
		public DateTimeOffset? DateTimeDateTimeOffset { get; set; }
	}
}
