// Replacement of the maker's Office 365 calendar library (not served): a small client of the
// Microsoft Graph v1.0 calendar endpoints. The base address comes from the host setting
// Office365GraphBaseUrl (default: Graph's own).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Calendar
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonPropertyName("hexColor")] public string Color { get; set; }
        [JsonPropertyName("isDefaultCalendar")] public bool IsDefault { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    public class CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
    {
        public Office365Calendar Calendar => calendar;
        public CalendarItem[] Items => items;
    }

    public class Office365TimeZone
    {
        [JsonPropertyName("value")] public string TimeZone { get; set; }
    }

    public class EventTime(DateTime startTime, DateTime endTime)
    {
        public DateTime StartTime => startTime;
        public DateTime EndTime => endTime;
    }
}

namespace ManicTime.Office365Calendar
{
    public static class Office365DefaultCalendarColor
    {
        public static int Get() => unchecked((int)0xFF0078D4);
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times, turned from the mailbox time zone to local time and clipped to [from, to]; null outside it.</summary>
        public static EventTime GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
                return null;
            return new EventTime(start < from ? from : start, end > to ? to : end);
        }
    }

    public class DataAccessApi(GlobalAppSettings settings)
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private string BaseUrl => (settings.GetSnapshot().Get<string>(AppSettingKeys.Office365GraphBaseUrl) ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken) =>
            await GetAll<Models.Office365Calendar>(accessToken, BaseUrl + "/me/calendars", null).ToArrayAsync();

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            JsonSerializer.Deserialize<Office365TimeZone>(await Send(accessToken, BaseUrl + "/me/mailboxSettings/timeZone", null), Json);

        /// <summary>The calendar's items in the window, recurrences expanded, times in the mailbox time zone.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
        {
            var timeZone = (await GetCalendarTimeZoneSetting(accessToken)).TimeZone;
            var url = $"{BaseUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                      $"?startDateTime={start.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&endDateTime={end.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
            await foreach (var item in GetAll<CalendarItem>(accessToken, url, timeZone))
                yield return item;
        }

        private async IAsyncEnumerable<T> GetAll<T>(string accessToken, string url, string timeZone)
        {
            while (url != null)
            {
                using var page = JsonDocument.Parse(await Send(accessToken, url, timeZone));
                foreach (var item in page.RootElement.GetProperty("value").EnumerateArray())
                    yield return item.Deserialize<T>(Json);
                url = page.RootElement.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }
        }

        private static async Task<string> Send(string accessToken, string url, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph {(int)response.StatusCode} for {url}: {body}");
            return body;
        }
    }
}
