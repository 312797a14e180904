/*
 * Reads a Google account's calendar list and events through the Calendar API for a timeline key,
 * getting read-only OAuth access with tokens kept in a file store under the given path. Each
 * public call gets credentials, builds a new CalendarService and disposes it when the request
 * ends. Calendar colors are fetched on the first event request and cached in CalendarColors, which
 * is passed along with every later event query. Calendar list entries become unchecked wizard
 * items with a WPF background brush.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;
using CalendarListItem = ClientPlugins.Timelines.GoogleCalendar.Wizard.GoogleCalendarListItem;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Stays null until the first GetCalendarEvents call fills it; setting it back to null
        /// makes the next call fetch the colors again.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;
        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get => _calendarColors;
            set => _calendarColors = value;
        }

        public GoogleCalendarService(string keyPath, GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
            _clientSecret = GoogleCalendarPlugin.ClientSecret;
            _clientId = GoogleCalendarPlugin.ClientId;
            // The true flag makes keyPath a full folder path rather than one relative to the
            // user's application data folder.
            _dataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets { ClientId = _clientId, ClientSecret = _clientSecret };
                string[] scopes = { CalendarService.Scope.CalendarReadonly };

                // timelineKey is the user key in the data store, so each timeline keeps its own
                // stored token, and a missing token starts the browser consent flow.
                return await GoogleWebAuthorizationBroker
                    .AuthorizeAsync(secrets, scopes, timelineKey, cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (System.ArgumentException)
            {
                // Any ArgumentException from the broker is replaced by this general exception; the
                // original exception is not kept.
                throw new System.Exception("Please config config parameters in GoogleCalendarPlugin class");
            }
            
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, System.DateTime from, System.DateTime to,
            string[] calendarIds)
        {
            if (CalendarColors == null)
            {
                await LoadCalendarColors(timelineKey);
            }
            // Credentials are fetched again here even when LoadCalendarColors has just fetched
            // them, since each service instance is disposed after use.
            using var calendarService = await CreateGoogleCalendarService(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<CalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var calendarService = await CreateGoogleCalendarService(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(calendarService);
            
            // Every entry is mapped, so the array has the same count and order as the items Google
            // returned.
            return calendarList.Items.Select(CreateGoogleCalendarListItem).ToArray();
        }

        private async Task LoadCalendarColors(string timelineKey)
        {

            using var calendarService = await CreateGoogleCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        private async Task<CalendarService> CreateGoogleCalendarService(string timelineKey)
        {
            // No cancellation is passed, so a pending browser authorization can't be cancelled
            // from these callers.
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                BaseUri = _globalAppSettings.GetSnapshot().Get<string>(AppSettingKeys.GoogleCalendarBaseUrl),
                ApplicationName = GoogleCalendarPlugin.ApplicationName
            });
        }

        private Color ToMediaColor(int argb)
        {
            // The int is split into its four bytes, e.g. 0xFF336699 gives A=255, R=51, G=102,
            // B=153.
            var color = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private GoogleCalendarListItem CreateGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new SolidColorBrush(ToMediaColor(calendarListEntry.BackgroundColor.ToArgb()))
            };
        }
    }
}
