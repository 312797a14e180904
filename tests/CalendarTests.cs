/*
 * Runs the Office 365 and Google calendar plug-ins inside a test host against a local calendar
 * server and checks the activities they produce. xUnit builds a fresh instance for each test, so
 * each test gets its own free port, host and server: the constructor points both plug-ins' base
 * URLs at that port, writes one calendar file with three calendars and starts the server on it,
 * and Dispose stops both. Tests create timelines by writing their properties to a JSON file, load
 * one day or fetch a range through the host, and compare the activities as sorted tuples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Tests;

/// <summary>The Office 365 and Google calendar timelines through the loaded plug-ins, against the local calendar server.</summary>
public sealed class CalendarTests : IDisposable
{
    /// <summary>
    /// The same value goes into the server's calendar data, each Office 365 timeline's properties
    /// and the Google token file.
    /// </summary>
    private const string Token = "local-token";
    /// <summary>
    /// Events given this zone id have wall-clock times equal to the expected local times, so At can
    /// state them directly; only w1 uses another zone.
    /// </summary>
    private static readonly string Local = TimeZoneInfo.Local.Id;
    private readonly TestHost test;
    private readonly CalendarServer server;

    public CalendarTests()
    {
        // A free port for each instance keeps tests that run at once from sharing a server.
        var url = $"http://127.0.0.1:{TestHost.FreePort()}/";
        test = new TestHost(new { Office365GraphBaseUrl = url + "v1.0", GoogleCalendarBaseUrl = url + "calendar/v3/" });
        // The anonymous object's property names become the JSON keys of the calendar file. Work is
        // the default calendar, and its events start before, cross and follow the midnight that
        // ends the loaded day; Secret in the other calendar appears in no expected result.
        var data = test.WriteFile("calendar.json", JsonSerializer.Serialize(new
        {
            accessToken = Token,
            mailboxTimeZone = "Pacific Standard Time",
            calendars = new object[]
            {
                new
                {
                    // The color strings become the group colors in the assertions, e.g. #3366FF
                    // gives 0x3366FF.
                    id = "work", name = "Work", color = "#3366FF", isDefault = true, events = new object[]
                    {
                        Event("w1", "Planning", "2026-12-18T09:00:00", "2026-12-18T10:30:00", "Pacific Standard Time", location: "Room 1", categories: ["Blue", "Red"]),
                        Event("w2", "Holiday", "2026-12-18T00:00:00", "2026-12-19T00:00:00", Local, isAllDay: true),
                        Event("w3", "Late", "2026-12-18T23:00:00", "2026-12-19T01:00:00", Local),
                        Event("w4", "Course", "2026-12-19T00:00:00", "2026-12-20T00:00:00", Local, isAllDay: true),
                        Event("w5", "Next day", "2026-12-19T12:00:00", "2026-12-19T13:00:00", Local),
                        Event("w6", "Far away", "2026-12-25T12:00:00", "2026-12-25T13:00:00", Local)
                    }
                },
                new { id = "home", name = "Home", color = "#22AA44", events = new[] { Event("h1", "Dentist", "2026-12-18T16:00:00", "2026-12-18T17:00:00", Local, description: "Check-up") } },
                new { id = "other", name = "Other", color = "#000000", events = new[] { Event("o1", "Secret", "2026-12-18T11:00:00", "2026-12-18T12:00:00", Local) } }
            }
        }));
        server = new CalendarServer(data, url);
    }

    /// <summary>
    /// Optional values left null still serialize as JSON nulls, so every event carries the same
    /// keys.
    /// </summary>
    private static object Event(string id, string subject, string start, string end, string timeZone, bool isAllDay = false,
        string location = null, string[] categories = null, string description = null) =>
        new { id, subject, start, end, timeZone, isAllDay, location, categories, description };

    public void Dispose()
    {
        server.Dispose();
        test.Dispose();
    }

    private static DateTime At(string localTime) => DateTime.Parse(localTime);

    /// <summary>
    /// Converts a Pacific wall-clock time to the machine's local time; the result depends on the
    /// machine's zone, which is why w1's expectations are built through this and not written out.
    /// </summary>
    private static DateTime Pacific(string time) =>
        TimeZoneInfo.ConvertTime(DateTime.Parse(time), TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"), TimeZoneInfo.Local);

    /// <summary>
    /// The last tick of the day, 23:59:59.9999999, which is where all-day events and events running
    /// past midnight end.
    /// </summary>
    private static DateTime EndOf(string day) => DateTime.Parse(day).AddDays(1).AddTicks(-1);

    /// <summary>
    /// Sorting by start, then by name, makes the comparison independent of the order the plug-in
    /// returns; the expected arrays are sorted with the same key.
    /// </summary>
    private static (string, string, int, DateTime, DateTime, bool)[] Rows(Activity[] activities) => activities
        .OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName)
        .Select(a => (a.DisplayName, a.Group.DisplayName, a.Group.Color, a.StartTime, a.EndTime, a.IsActive)).ToArray();

    /// <summary>
    /// Each timeline reads its own file under a fresh Guid name, so timelines in one test never
    /// share properties.
    /// </summary>
    private Finkit.ManicTime.Plugins.Timelines.Timeline Timeline(string sourceTypeName, object properties) =>
        test.Host.LoadTimeline(sourceTypeName, test.WriteFile(Guid.NewGuid() + ".json", JsonSerializer.Serialize(properties)));

    /// <summary>
    /// ValidUntilUtc lies far in the future, so token expiry does not come into play;
    /// SelectedCalendars lists calendar ids.
    /// </summary>
    private Finkit.ManicTime.Plugins.Timelines.Timeline Office365(string[] selected) => Timeline(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
        new { AccessToken = Token, ValidUntilUtc = "2100-01-01T00:00:00Z", SerializedTokenCache = Array.Empty<int>(), SelectedCalendars = selected });

    [Fact]
    public void Office365_day_view_shows_each_selected_calendars_events_of_the_day()
    {
        // Work and home are selected and other is not, so Secret is absent. Holiday spans the
        // whole day and is inactive; Late runs from 23:00 to 01:00 and is cut at EndOf the day;
        // Course and Next day fall on the following day and drop out. Planning's name joins
        // subject, location and categories.
        var activities = test.Host.LoadDay(Office365(["work", "home"]), At("2026-12-18"));

        Assert.Equal(new[]
        {
            ("Holiday", "Work", 0x3366FF, At("2026-12-18"), EndOf("2026-12-18"), false),
            ("Planning in Room 1. [Blue, Red]", "Work", 0x3366FF, Pacific("2026-12-18T09:00:00"), Pacific("2026-12-18T10:30:00"), true),
            ("Dentist", "Home", 0x22AA44, At("2026-12-18T16:00:00"), At("2026-12-18T17:00:00"), true),
            ("Late", "Work", 0x3366FF, At("2026-12-18T23:00:00"), EndOf("2026-12-18"), true)
        }.OrderBy(r => r.Item4).ThenBy(r => r.Item1), Rows(activities));
    }

    [Fact]
    public void Office365_fetch_over_several_days_gives_each_days_events_and_all_day_events()
    {
        // An empty selection yields only the default calendar, work: Dentist and Secret are
        // absent, and every activity shares one group with the plug-in's own name and color. Late
        // appears twice, 23:00 to midnight and then from 00:00 of the next day, where Course sorts
        // before it by name. Far away lies outside the range.
        var activities = test.Host.Fetch(Office365([]), At("2026-12-18"), At("2026-12-19"));

        Assert.All(activities, a => Assert.Equal(("Exchange Calendar", 0xFA6024), (a.Group.DisplayName, a.Group.Color)));
        Assert.Equal(["Holiday", "Planning in Room 1. [Blue, Red]", "Late", "Course", "Late", "Next day"],
            activities.OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName).Select(a => a.DisplayName));
        Assert.Equal((At("2026-12-19"), EndOf("2026-12-19"), false), activities.Where(a => a.DisplayName == "Course").Select(a => (a.StartTime, a.EndTime, a.IsActive)).Single());
    }

    [Fact]
    public void Office365_timeline_without_a_token_or_legacy_properties_reports_an_error()
    {
        // Properties holding only Color fail; the message sits in the innermost exception, hence
        // GetBaseException.
        var missing = Assert.ThrowsAny<Exception>(() => test.Host.LoadDay(Timeline(ExchangeCalendarLoaderPluginConstants.SourceTypeName, new { Color = 1 }), At("2026-12-18")));
        // Email, Password and ExchangeUrl are the legacy Exchange properties; the cast shows that
        // the host builds this plug-in's timeline type from them.
        var legacyTimeline = (ExchangeCalendarTimeline)Timeline(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            new { Email = "me@example.com", Password = "protected", ExchangeUrl = "https://mail.example.com" });
        // Loading through the host wraps the failure twice, and the innermost exception is
        // NotSupportedException.
        var legacy = Assert.ThrowsAny<Exception>(() => test.Host.LoadDay(legacyTimeline, At("2026-12-18")));
        var decrypted = new List<string>();
        // A recording decrypt delegate passed straight to the importer shows that the stored
        // password goes through decryption exactly once, as "protected", before the call fails.
        Assert.ThrowsAny<Exception>(() => ExchangeCalendarImporter.GetEvents(legacyTimeline, null, null, At("2026-12-18"), At("2026-12-19"), null,
            protectedValue => { decrypted.Add(protectedValue); return protectedValue; }, TimeSpan.Zero));

        Assert.Contains("doesn't contain any valid property", missing.GetBaseException().Message);
        Assert.IsType<NotSupportedException>(legacy.InnerException.InnerException);
        Assert.Equal(["protected"], decrypted);
    }

    private Finkit.ManicTime.Plugins.Timelines.Timeline Google()
    {
        // The token is written into the plug-in's own folder under the name Google's file data
        // store uses, the token type's full name, a dash and the key; the key timeline-1 matches
        // the TimelineKey of the timeline. Issued now with an expires_in of 3600, it is unexpired.
        Directory.CreateDirectory(test.PluginDir("ClientPlugins.Timelines.GoogleCalendar"));
        File.WriteAllText(Path.Combine(test.PluginDir("ClientPlugins.Timelines.GoogleCalendar"), "Google.Apis.Auth.OAuth2.Responses.TokenResponse-timeline-1"),
            JsonSerializer.Serialize(new { access_token = Token, token_type = "Bearer", expires_in = 3600, refresh_token = "refresh", IssuedUtc = DateTime.UtcNow }));
        return Timeline(GoogleCalendarPlugin.SourceTypeName, new { TimelineKey = "timeline-1", CalendarsToShow = new[] { "work", "home" } });
    }

    [Fact]
    public void Google_day_view_shows_the_chosen_calendars_timed_events_clipped_to_the_day()
    {
        // Unlike Office 365, the Google day view leaves out all-day events (Holiday here) and puts
        // the location in parentheses after the subject; Late is still cut at the end of the day.
        var activities = test.Host.LoadDay(Google(), At("2026-12-18"));

        Assert.Equal(new[]
        {
            ("Planning (Room 1)", "Work", 0x3366FF, Pacific("2026-12-18T09:00:00"), Pacific("2026-12-18T10:30:00"), true),
            ("Dentist", "Home", 0x22AA44, At("2026-12-18T16:00:00"), At("2026-12-18T17:00:00"), true),
            ("Late", "Work", 0x3366FF, At("2026-12-18T23:00:00"), EndOf("2026-12-18"), true)
        }.OrderBy(r => r.Item4), Rows(activities));
        // Description carries the event's description, and each group's DisplayKey equals its
        // DisplayName.
        Assert.Equal("Check-up", activities.Single(a => a.DisplayName == "Dentist").Description);
        Assert.All(activities, a => Assert.Equal(a.Group.DisplayName, a.Group.DisplayKey));
    }

    [Fact]
    public void Google_fetch_gives_each_days_events()
    {
        // Late appears once here, whereas the Office 365 fetch gives it once per day; the all-day
        // Holiday and Course are absent. Names are compared in sorted order because start times
        // are not checked.
        var activities = test.Host.Fetch(Google(), At("2026-12-18"), At("2026-12-19"));

        Assert.Equal(["Dentist", "Late", "Next day", "Planning (Room 1)"], activities.Select(a => a.DisplayName).Order());
    }

    [Fact]
    public void Registered_wizard_factories_create_the_view_models()
    {
        // Factories are keyed by source type name, and calling one yields that plug-in's
        // add-timeline view model.
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(test.Host.WizardFactories[ExchangeCalendarLoaderPluginConstants.SourceTypeName]());
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(test.Host.WizardFactories[GoogleCalendarPlugin.SourceTypeName]());
    }
}
