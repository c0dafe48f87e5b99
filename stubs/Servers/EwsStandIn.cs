// Stand-in for Exchange Web Services: FindItem on the calendar folder over HTTPS with basic
// authentication, answering from a data file: {"items": [{"id", "subject", "location",
// "categories": [], "start", "end", "isAllDayEvent"}]}, times with an offset or local.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIns;

public static class EwsStandIn
{
	private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
	private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

	public static Task<StandInServer> StartAsync(string dataFile, string user, string password) =>
		StandInServer.StartAsync(true, "/ews/exchange.asmx", app => app.MapPost("/ews/exchange.asmx", async (HttpContext context) =>
		{
			var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			if (context.Request.Headers.Authorization.ToString() != expected)
			{
				context.Response.Headers.WWWAuthenticate = "Basic realm=\"ews\"";
				return Results.Unauthorized();
			}

			var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
			var view = request.Descendants(M + "FindItem").Single().Element(M + "CalendarView")!;
			var start = (DateTime)view.Attribute("StartDate")!;
			var end = (DateTime)view.Attribute("EndDate")!;
			var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;

			XElement message;
			if (end < start)
			{
				message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
					new XElement(M + "MessageText", "EndDate is earlier than StartDate"),
					new XElement(M + "ResponseCode", "ErrorCalendarEndDateIsEarlierThanStartDate"));
			}
			else
			{
				var items = JsonNode.Parse(File.ReadAllText(dataFile))!["items"]!.AsArray().Select(i => i!.AsObject())
					.Where(i => Time(i, "start") < end.ToUniversalTime() && Time(i, "end") > start.ToUniversalTime())
					.OrderBy(i => Time(i, "start"))
					.ToList();
				message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
					new XElement(M + "ResponseCode", "NoError"),
					new XElement(M + "RootFolder",
						new XAttribute("TotalItemsInView", items.Count),
						new XAttribute("IncludesLastItemInRange", items.Count <= max),
						new XElement(T + "Items", items.Take(max).Select(CalendarItem))));
			}

			var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
				new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
				new XElement(Soap + "Body", new XElement(M + "FindItemResponse", new XElement(M + "ResponseMessages", message))));
			return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
		}));

	private static DateTime Time(JsonObject item, string name) => DateTimeOffset.Parse((string)item[name]!).UtcDateTime;

	private static XElement CalendarItem(JsonObject item) => new(T + "CalendarItem",
		new XElement(T + "ItemId", new XAttribute("Id", (string)item["id"]!), new XAttribute("ChangeKey", "1")),
		new XElement(T + "Subject", (string?)item["subject"]),
		item["categories"] is JsonArray categories
			? new XElement(T + "Categories", categories.Select(c => new XElement(T + "String", (string?)c)))
			: null,
		new XElement(T + "Start", Time(item, "start")),
		new XElement(T + "End", Time(item, "end")),
		new XElement(T + "IsAllDayEvent", (bool?)item["isAllDayEvent"] ?? false),
		new XElement(T + "Location", (string?)item["location"] ?? ""));
}
