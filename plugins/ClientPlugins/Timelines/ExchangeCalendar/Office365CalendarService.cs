/*
 * Reads Office 365 calendars and their events for calendar timelines, renewing the shared
 * credentials before remote calls. The public fetches first run the authentication check, which
 * signs in or refreshes when the token expires within ten minutes, and then pass the current
 * access token to the data access API. When a timeline is given, renewed credentials are copied
 * onto it and the timeline is saved, taking the saved copy's timestamp. Activity import turns a
 * range of day numbers into shifted day boundaries and hands each day to the importer, passing
 * this service along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _office365Authentication;
        /// <summary>
        /// Token, expiry and token cache are read from this object at each use, so every call sees
        /// whatever values it holds at that moment.
        /// </summary>
        private readonly Office365Credentials _office365Credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _office365Api;

        public Office365CalendarService(Office365Credentials globCredentials,
                                        Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _office365Credentials = globCredentials;
            _office365Authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _office365Api = dataAccessApi;
        }

        /// <summary>
        /// Yields one entry per chosen calendar, and each calendar's items are fully collected
        /// before it is yielded, so a consumer always receives complete lists.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await AuthenticateAsync(timeline).ConfigureAwait(false);
            var calendars = await _office365Api.GetCalendars(_office365Credentials.AccessToken).ConfigureAwait(false);
            var selectedCalendarIds = timeline?.SelectedCalendars;
            // A null timeline or an empty selection both fall back to calendars flagged default;
            // with selection ["a"] and calendars a and b, only a is returned, and selected ids
            // missing from the account yield nothing.
            var filteredCalendars = selectedCalendarIds is { Length: > 0 }
                ? calendars.Where(cal => selectedCalendarIds.Contains(cal.Id)).ToList()
                : calendars.Where(cal => cal.IsDefault).ToList();

            foreach (var calendar in filteredCalendars)
            {
                var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();
                yield return new CalendarWithItems(calendar, items);
            }

            // As an iterator, this reads the access token only when enumeration starts, not when
            // the method is called.
            async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime start, DateTime end)
            {
                await foreach (var item in _office365Api.GetCalendarItemsForCalendar(_office365Credentials.AccessToken, calendarId, start, end).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        /// <summary>The timeline's events, day by day from day <paramref name="from"/> to day <paramref name="to"/>.</summary>
        public Task<Activity[]> GetActivitiesAsync(Timeline timeline, Office365Credentials credentials, IPE passwordEncryption,
            GlobalAppSettings globalAppSettings, int from, int to, Func<Activity> createActivity, Func<Group> getDefaultGroup)
        {
            // The cast throws if the timeline is not an ExchangeCalendarTimeline.
            var calendarTimeline = (ExchangeCalendarTimeline)timeline;
            // A token stored on the timeline is copied into the given credentials before
            // importing.
            if (calendarTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
            }

            TimeSpan dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            // The range includes both ends: from 5 to 7 gives three days 5, 6 and 7; to equal to
            // from minus one gives no days, and anything lower makes Enumerable.Range throw. The
            // day start shift is read once and applies to every day.
            return Task.Run(() => Enumerable.Range(from, to - from + 1)
                .SelectMany(day => ExchangeCalendarImporter.GetEvents(calendarTimeline, getDefaultGroup, createActivity,
                    WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                    this, passwordEncryption.Decrypt, dayStartShift))
                .ToArray());
        }

        public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await AuthenticateAsync(timeline).ConfigureAwait(false);
            return await _office365Api.GetCalendars(_office365Credentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);
            // Calendars without a color get the default calendar color, and every item starts
            // unchecked.
            return calendars.Select(cal => new Office365CalendarViewModelItem
            {
                Id = cal.Id,
                Name = cal.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(cal.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(cal.Color))
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await AuthenticateAsync(timeline).ConfigureAwait(false);
            return await _office365Api.GetCalendarTimeZoneSetting(_office365Credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task AuthenticateAsync(ExchangeCalendarTimeline timeline, CancellationToken ct = default)
        {
            // Renewal starts when the token expires less than ten minutes from now: valid until
            // 12:05 at 12:00 triggers it, valid until 12:15 does not, and then nothing is saved to
            // the timeline.
            if (_office365Credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(10)))
            {
                // Without a token cache a full sign-in is needed; with one, a silent refresh is
                // tried.
                if (_office365Credentials.SerializedTokenCache == null)
                {
                    await _office365Authentication.AuthenticateAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    await _office365Authentication.RefreshTokenSilentlyAsync(false, ct).ConfigureAwait(false);
                }

                // Callers without a timeline, such as the view-model listing, keep renewed
                // credentials only in the shared object.
                if (timeline != null)
                {
                    SaveCredentialsToTimeline(timeline);
                }
            }
        }

        private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _office365Credentials.AccessToken;
            timeline.ValidUntilUtc = _office365Credentials.ValidUntilUtc.FormatIso8601();
            // Each byte of the token cache is stored as one int.
            timeline.SerializedTokenCache = _office365Credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = _office365Credentials.SerializedTokenCacheFormat;
            // Blocks until the save completes, then keeps the saved timestamp so the timeline
            // object matches the stored one.
            var calendarTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = calendarTimeline.Timestamp;
        }
    }
}
