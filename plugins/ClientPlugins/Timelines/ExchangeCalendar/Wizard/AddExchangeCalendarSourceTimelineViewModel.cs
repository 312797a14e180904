/*
 * A wizard page for setting up an Office 365 calendar timeline. The user signs in, loads the
 * account's calendars, ticks the ones to follow, and saves them as a calendar timeline. When an
 * existing timeline is being edited, loading the view copies its stored token into the shared
 * credentials and fills in the title and interval. It then starts the connection test on its own
 * and disables the test button. A connection test refreshes the token silently, fetches the
 * calendar list, and pre-checks calendars already saved on the timeline. It also switches the
 * visibility flags the view binds to. Moving forward runs validation and timeline creation on the
 * UI dispatcher, and Cancel stops a test that is still running.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Private fields

        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;

        /// <summary>
        /// Set only when an existing timeline is loaded. Its negation is the first argument to the
        /// silent token refresh, so it is true for new timelines and false when editing.
        /// </summary>
        private bool isEditMode;
        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Kept as text for binding. CreateTimeline parses it as seconds, and
        /// ValidateAndCreateTimeline resets empty or non-numeric input to "45".
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while a connection test is running, between its start and its finally
        /// block. OnCancel relies on this to decide whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        #endregion
        #region Public properties

        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set
            {
                testConnectionCommand = value;
            }
        }

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                // Each setter returns early on an equal value, so PropertyChanged fires only on a
                // real change.
                if (updateInterval == value)
                {
                    return;
                }
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value) return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        #endregion

        #region Constructor

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;
            Name = Translation.Current["OfficeCalendarTimelineSettingsPageName"];
            Title = Translation.Current["OfficeCalendarTimelineSettingsPageName"];
            UpdateInterval = "45";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // Starts enabled. OnViewLoaded disables it in edit mode, and a failed test enables it
            // again.
            TestConnectionCommand = new DelegateCommand(TestConnectionClicked) { CanExecute = true };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        #endregion

        #region Overrides 

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A null EditedTimeline means a new timeline is being created. Non-null means an
            // existing one is being edited.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["NewTimelineEditor"]
                    : State.EditedTimeline.DisplayName;

                // The edited timeline must be an ExchangeCalendarTimeline; any other type throws
                // InvalidCastException here.
                var calendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // Without a stored token, the shared credentials are left as they are.
                if (calendarTimeline.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
                }

                // Seconds are written with the invariant culture, so a two-minute interval shows
                // as "120".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                isEditMode = true;

                // TestConnectionClicked is async void and returns at its first await, so the next
                // line disables the button while the test is still running.
                TestConnectionClicked();

                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Runs a connection test. Every exception lands in the catch block, which records the
        /// error, shows the status panel and hides the calendar list. Because of
        /// ConfigureAwait(false), code after the first await may run on a thread-pool thread.
        /// </summary>
        private async void TestConnectionClicked()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                // A fresh source is created for each test, so OnCancel cancels only the refresh
                // that is currently running.
                cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                await authentication.RefreshTokenSilentlyAsync(!isEditMode, cancellationTokenSource.Token).ConfigureAwait(false);
                await LoadCalendars().ConfigureAwait(false);
                // Set only after both the token refresh and the calendar load have succeeded.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ApplicationLog.WriteError(ex);
                IsAuthSuccess = false;
                // Marshalled to the UI thread because the code after ConfigureAwait(false) may not
                // be running there.
                Application.Current.Dispatcher.Invoke(EnableTestConnection);
                CalendarListVisible = false;
                ConnectionStatusVisible = true;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later Cancel does nothing and does not close the page.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Fetches the calendar items, then marks those whose Id is in the timeline's saved
        /// selection. With saved ids {a, c} and fetched a, b, c, items a and c start checked.
        /// </summary>
        private async Task LoadCalendars()
        {
            // Casting a null EditedTimeline gives null, so a new timeline skips the pre-selection.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                EnumerableHelper.Each(CalendarList, a =>
                {
                    if (timeline.SelectedCalendars.Contains(a.Id))
                    {
                        a.IsChecked = true;
                    }
                });
            }
            CalendarListVisible = true;
        }

        /// <summary>
        /// Task.Run keeps the caller's await asynchronous. The work itself is sent back to the UI
        /// thread, because it shows a message box and updates bound properties.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(InternalCanMoveToNextPage);
        }

        private bool InternalCanMoveToNextPage()
        {
            return Application.Current.Dispatcher.Invoke(ValidateAndCreateTimeline);
        }

        /// <summary>
        /// There is no following page; this page is always the last.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a connection test is running. It cancels the token refresh, disposes the
        /// source and asks the host to close with Cancel, and otherwise does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
        #endregion

        #region Private methods 

        /// <summary>
        /// Returns the assigned value true so it fits Func&lt;bool&gt; for Dispatcher.Invoke.
        /// </summary>
        private bool EnableTestConnection()
        {
            return testConnectionCommand.CanExecute = true;
        }

        /// <summary>
        /// An edited timeline keeps its stored color. A new one gets a color built from three
        /// resource integers, passed as bytes to RgbValuesToColor.
        /// </summary>
        private int GetTimelineColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor((byte)ResourceArrays.GetInt(12), (byte)ResourceArrays.GetInt(13), (byte)ResourceArrays.GetInt(14));
        }

        /// <summary>
        /// Builds or updates the timeline: it reuses the edited one or creates one through the
        /// factory, copies the title, interval, credentials and color, then requires at least one
        /// checked calendar before adding or updating it in the wizard state. Any exception sets
        /// Error, clears IsAuthSuccess and returns false.
        /// </summary>
        private bool CreateTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(StringResources.GetString(19880), StringResources.GetString(19880));
                    timeline.SourceTypeName = StringResources.GetString(19880);
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title)
                    ? Translation.Current[StringResources.GetString(19866)]
                    : Title;
                // An empty value falls back to a resource integer. Otherwise int.Parse is used, so
                // "120" becomes two minutes, and non-numeric text throws into the catch block
                // below.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? ResourceArrays.GetInt(15) : int.Parse(UpdateInterval));
                timeline.AccessToken = credentials.AccessToken;
                // The expiry is stored on the timeline as an ISO 8601 string.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                timeline.Color = GetTimelineColor();
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove(StringResources.GetString(19921), out _);
                if (credentials.SerializedTokenCache != null)
                {
                    timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                    ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove(StringResources.GetString(19765), out _);
                    // Each byte is widened to an int, so bytes 0x01 and 0xFF become 1 and 255.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
                }
                timeline.SourceAddress = "";

                // The fields above are already written to the timeline object before this check.
                // On an edited timeline they stay changed even when the method returns false.
                var selectedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
                if (!selectedCalendars.Any())
                {
                    // Shows a modal message, then sets the flag so the inline hint also appears.
                    ViewHelper.ShowMessage(Application.Current.MainWindow,
                        Translation.Current[StringResources.GetString(19772)],
                        Translation.Current[StringResources.GetString(19720)],
                        MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(c => c.Id).ToArray();

                // A new timeline is added to the wizard state, and an existing one is updated in
                // place.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
                return true;
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread through InternalCanMoveToNextPage. Empty or non-numeric input such
        /// as "abc" is replaced with "45" before CreateTimeline parses it.
        /// </summary>
        private bool ValidateAndCreateTimeline()
        {
            // Validate UpdateInterval
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int _))
            {
                UpdateInterval = "45"; // Set default value
            }

            if (CreateTimeline())
            {
                return true;
            }

            // The status panel appears only for failures other than "no calendar selected",
            // because that case already shows its own message.
            ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;
            return false;
        }
        #endregion
    }
}
