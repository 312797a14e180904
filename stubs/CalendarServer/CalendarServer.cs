// Local calendar server: stands in for the Microsoft Graph v1.0 and Google Calendar v3 endpoints that the
// calendar replacements call, answering from a JSON data file (see README). Run: CalendarServer <data.json> [url].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public class CalendarData
{
    public string AccessToken { get; set; }
    public string MailboxTimeZone { get; set; } = "UTC";
    public List<CalendarEntry> Calendars { get; set; } = new();
}

public class CalendarEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Color { get; set; }
    public string ColorId { get; set; }
    public bool IsDefault { get; set; }
    public List<EventEntry> Events { get; set; } = new();
}

public class EventEntry
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string TimeZone { get; set; } = "UTC";

    public DateTimeOffset StartUtc => ToUtc(Start);
    public DateTimeOffset EndUtc => ToUtc(End);

    private DateTimeOffset ToUtc(DateTime time) =>
        new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(TimeZone)));

    public bool Overlaps(DateTimeOffset from, DateTimeOffset to) => StartUtc < to && EndUtc > from;
}

public class CalendarServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener listener = new();
    private readonly string dataFile;

    public CalendarServer(string dataFile, string url)
    {
        this.dataFile = dataFile;
        listener.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
        listener.Start();
        Task.Run(Serve);
    }

    public static async Task Main(string[] args)
    {
        using var server = new CalendarServer(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5880/");
        Console.WriteLine($"calendar server on {server.listener.Prefixes.First()} answering from {args[0]}");
        await Task.Delay(-1);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        int status = 200;
        string body;
        try
        {
            var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), Json);
            // The token is checked only when the data file names one, so with AccessToken null
            // every request passes. The real Graph and Google endpoints refuse a request that has
            // no valid bearer token.
            if (data.AccessToken != null && context.Request.Headers["Authorization"] != "Bearer " + data.AccessToken)
                (status, body) = (401, "{\"error\":\"invalid token\"}");
            else
                body = Route(data, context.Request)?.ToJsonString();
            // Errors here are a flat {"error": text} object, unlike Graph and Google, whose error
            // is an object with code and message fields.
            if (body == null)
                (status, body) = (404, "{\"error\":\"not found\"}");
        }
        catch (Exception ex)
        {
            (status, body) = (500, JsonSerializer.Serialize(new { error = ex.Message }));
        }
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static JsonNode Route(CalendarData data, HttpListenerRequest request)
    {
        var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimEnd('/');
        var query = request.QueryString;
        Match match;
        if (path.EndsWith("/v1.0/me/calendars"))
            return Page(data.Calendars.Select(c => new JsonObject
            {
                ["id"] = c.Id, ["name"] = c.Name, ["hexColor"] = c.Color ?? "", ["isDefaultCalendar"] = c.IsDefault
            }));
        if (path.EndsWith("/v1.0/me/mailboxSettings/timeZone"))
            return new JsonObject { ["value"] = data.MailboxTimeZone };
        if ((match = Regex.Match(path, "/v1.0/me/calendars/([^/]+)/calendarView$")).Success)
        {
            // A missing startDateTime or endDateTime makes Parse throw, which yields 500 here;
            // Graph answers such a request with a 400 error.
            var from = DateTimeOffset.Parse(query["startDateTime"]);
            var to = DateTimeOffset.Parse(query["endDateTime"]);
            var prefer = Regex.Match(request.Headers["Prefer"] ?? "", "outlook.timezone=\"([^\"]+)\"");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(prefer.Success ? prefer.Groups[1].Value : "UTC");
            return Calendar(data, match.Groups[1].Value) is { } calendar
                ? Page(calendar.Events.Where(e => e.Overlaps(from, to)).Select(e => new JsonObject
                {
                    ["id"] = e.Id, ["subject"] = e.Subject, ["isAllDay"] = e.IsAllDay,
                    ["start"] = GraphTime(e.IsAllDay ? e.Start : TimeZoneInfo.ConvertTime(e.StartUtc, zone).DateTime, zone.Id),
                    ["end"] = GraphTime(e.IsAllDay ? e.End : TimeZoneInfo.ConvertTime(e.EndUtc, zone).DateTime, zone.Id),
                    ["location"] = new JsonObject { ["displayName"] = e.Location ?? "" },
                    ["categories"] = new JsonArray((e.Categories ?? []).Select(c => (JsonNode)c).ToArray())
                }))
                : null;
        }
        if (path.EndsWith("/calendar/v3/users/me/calendarList"))
            return new JsonObject { ["kind"] = "calendar#calendarList", ["items"] = new JsonArray(data.Calendars.Select(GoogleCalendar).ToArray()) };
        if ((match = Regex.Match(path, "/calendar/v3/users/me/calendarList/([^/]+)$")).Success)
            return Calendar(data, match.Groups[1].Value) is { } entry ? GoogleCalendar(entry) : null;
        if (path.EndsWith("/calendar/v3/colors"))
            return new JsonObject
            {
                ["kind"] = "calendar#colors",
                ["calendar"] = new JsonObject(data.Calendars.Where(c => c.ColorId != null && c.Color != null).DistinctBy(c => c.ColorId)
                    .Select(c => KeyValuePair.Create(c.ColorId, (JsonNode)new JsonObject { ["background"] = c.Color, ["foreground"] = "#000000" }))),
                ["event"] = new JsonObject()
            };
        if ((match = Regex.Match(path, "/calendar/v3/calendars/([^/]+)/events$")).Success)
        {
            var from = query["timeMin"] is { } min ? DateTimeOffset.Parse(min) : DateTimeOffset.MinValue;
            var to = query["timeMax"] is { } max ? DateTimeOffset.Parse(max) : DateTimeOffset.MaxValue;
            return Calendar(data, match.Groups[1].Value) is { } calendar
                ? new JsonObject
                {
                    ["kind"] = "calendar#events",
                    ["items"] = new JsonArray(calendar.Events.Where(e => e.Overlaps(from, to)).OrderBy(e => e.StartUtc).Select(e => (JsonNode)new JsonObject
                    {
                        ["id"] = e.Id, ["summary"] = e.Subject, ["location"] = e.Location, ["description"] = e.Description,
                        ["start"] = GoogleTime(e, e.Start, e.StartUtc), ["end"] = GoogleTime(e, e.End, e.EndUtc)
                    }).ToArray())
                }
                : null;
        }
        return null;
    }

    private static CalendarEntry Calendar(CalendarData data, string id) => data.Calendars.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Each list comes back whole in one response with no next-page link, unlike Graph and Google,
    /// which page long results.
    /// </summary>
    private static JsonObject Page(IEnumerable<JsonObject> items) => new() { ["value"] = new JsonArray(items.Select(i => (JsonNode)i).ToArray()) };

    private static JsonObject GraphTime(DateTime time, string zone) =>
        new() { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = zone };

    private static JsonObject GoogleTime(EventEntry e, DateTime time, DateTimeOffset utc) => e.IsAllDay
        ? new JsonObject { ["date"] = time.ToString("yyyy-MM-dd") }
        : new JsonObject { ["dateTime"] = utc.ToString("yyyy-MM-ddTHH:mm:ssZ") };

    private static JsonNode GoogleCalendar(CalendarEntry c) => new JsonObject
    {
        ["kind"] = "calendar#calendarListEntry", ["id"] = c.Id, ["summary"] = c.Name, ["description"] = c.Description,
        ["backgroundColor"] = c.Color, ["colorId"] = c.ColorId, ["primary"] = c.IsDefault
    };

    public void Dispose() => listener.Close();
}
