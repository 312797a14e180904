// Replacement of the maker's Google calendar library (not served): hands on to Google.Apis.Calendar.v3.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>One calendar's events, with the calendar's title and colour.</summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service) =>
            service.CalendarList.List().ExecuteAsync();

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
            (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

        /// <summary>Single events (recurrences expanded) of the given calendars in [from, to), grouped per calendar.</summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var groups = new List<CalendarEventGroup>();
            foreach (var calendarId in calendarIds ?? [])
            {
                var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                var events = new List<Event>();
                do
                {
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange(page.Items ?? []);
                    request.PageToken = page.NextPageToken;
                } while (request.PageToken != null);

                var background = calendar.BackgroundColor ??
                                 (calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var color) ? color.Background : null);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar.SummaryOverride ?? calendar.Summary,
                    Color = background == null ? ColorHelper.RgbValuesToColor(66, 133, 244) : ColorHelper.ToRgb(background),
                    CalendarEvents = events.Select(e => new CalendarEvent
                    {
                        Id = e.Id,
                        Summary = e.Summary,
                        Location = e.Location,
                        Description = e.Description,
                        IsAllDay = e.Start?.Date != null,
                        StartTime = ToTime(e.Start),
                        EndTime = ToTime(e.End)
                    }).ToArray()
                });
            }
            return groups.ToArray();
        }

        private static DateTimeOffset ToTime(EventDateTime time) =>
            time?.DateTime is { } dateTime ? new DateTimeOffset(dateTime.ToLocalTime())
            : time?.Date is { } date ? new DateTimeOffset(DateTime.Parse(date))
            : default;
    }
}
