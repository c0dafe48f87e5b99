// Stand-in for Microsoft Graph: the signed-in user's calendar view and mailbox time zone, from a
// data file: {"timeZone": "<mailbox time zone id>", "events": [{"id", "subject", "isAllDay",
// "start": {"dateTime", "timeZone"}, "end": {...}, "location": {"displayName"}, "categories": []}]}.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIns;

public static class GraphStandIn
{
	/// <summary>Small pages, so that a client must follow @odata.nextLink.</summary>
	private const int PageSize = 3;

	public static Task<StandInServer> StartAsync(string dataFile) => StandInServer.StartAsync(false, "/v1.0", app =>
	{
		app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext context) =>
			Authorized(context) ? Results.Json(new { value = (string?)Load(dataFile)["timeZone"] }) : Results.Unauthorized());

		app.MapGet("/v1.0/me/calendarView", (HttpContext context) =>
		{
			if (!Authorized(context))
				return Results.Unauthorized();
			var query = context.Request.Query;
			if (!DateTimeOffset.TryParse(query["startDateTime"], CultureInfo.InvariantCulture, out var start) ||
			    !DateTimeOffset.TryParse(query["endDateTime"], CultureInfo.InvariantCulture, out var end))
				return Results.BadRequest(new { error = new { code = "ErrorInvalidParameter", message = "startDateTime and endDateTime are required." } });

			var data = Load(dataFile);
			var mailboxZone = TimeZoneInfo.FindSystemTimeZoneById((string)data["timeZone"]!);
			var prefer = context.Request.Headers["Prefer"].ToString();
			var zone = prefer.StartsWith("outlook.timezone=") ? TimeZoneInfo.FindSystemTimeZoneById(prefer[17..].Trim('"')) : TimeZoneInfo.Utc;
			var events = data["events"]!.AsArray().Select(e => e!.AsObject())
				.Where(e => Utc(e, "start", mailboxZone) < end.UtcDateTime && Utc(e, "end", mailboxZone) > start.UtcDateTime)
				.OrderBy(e => Utc(e, "start", mailboxZone))
				.ToList();
			var skip = int.TryParse(query["$skip"], out var s) ? s : 0;
			var page = new JsonArray(events.Skip(skip).Take(PageSize).Select(e => (JsonNode)InZone(e, zone)).ToArray());
			var body = new JsonObject { ["value"] = page };
			if (skip + PageSize < events.Count)
				body["@odata.nextLink"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}" +
				                          QueryString.Create(query.Where(q => q.Key != "$skip").Append(new("$skip", (skip + PageSize).ToString())));
			return Results.Text(body.ToJsonString(), "application/json");
		});
	});

	private static bool Authorized(HttpContext context) =>
		context.Request.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ");

	private static JsonObject Load(string dataFile) => JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

	private static DateTime Time(JsonObject e, string name) =>
		DateTime.Parse((string)e[name]!["dateTime"]!, CultureInfo.InvariantCulture, DateTimeStyles.None);

	private static TimeZoneInfo Zone(JsonObject e, string name) =>
		TimeZoneInfo.FindSystemTimeZoneById((string?)e[name]!["timeZone"] ?? "UTC");

	/// <summary>An event time as UTC; an all-day event's days are the mailbox's.</summary>
	private static DateTime Utc(JsonObject e, string name, TimeZoneInfo mailboxZone) =>
		TimeZoneInfo.ConvertTimeToUtc(Time(e, name), (bool?)e["isAllDay"] == true ? mailboxZone : Zone(e, name));

	/// <summary>The event with its times in the asked time zone; an all-day event keeps its dates.</summary>
	private static JsonObject InZone(JsonObject e, TimeZoneInfo zone)
	{
		var copy = e.DeepClone().AsObject();
		if ((bool?)e["isAllDay"] != true)
			foreach (var name in new[] { "start", "end" })
				copy[name] = new JsonObject
				{
					["dateTime"] = TimeZoneInfo.ConvertTime(Time(e, name), Zone(e, name), zone).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"),
					["timeZone"] = zone.Id
				};
		return copy;
	}
}
