/*
 * Runs one wizard page that creates a new Google Calendar timeline or edits an existing one. For a
 * new timeline, the Authorize command signs in under a random per-instance UserId and then loads
 * that account's calendars. For an edited timeline, calendars load when the view loads, using the
 * timeline's key, and its saved selection is pre-checked. On moving forward, the checked calendar
 * ids are written to a timeline that is added to or updated in the shared wizard state. Errors go
 * through the Error property, and a token source exists only while a sign-in is pending so that
 * cancel can stop it.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A new value is made for each view model instance. It is the key for sign-in and calendar
        /// loading, and it becomes the new timeline's TimelineKey, which edits later pass to
        /// GetCalendarList.
        /// </summary>
        private readonly string UserId = Guid.NewGuid().ToString();

        private DelegateCommand connectionCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        private UserCredential credential;
        /// <summary>
        /// This is non-null only while Connect awaits sign-in. OnCancel relies on that to know
        /// whether anything can be cancelled.
        /// </summary>
        private CancellationTokenSource tokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get { return connectionCommand; }
            private set { connectionCommand = value; }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed rather than stored, so its binding is refreshed
                // here as well.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                // Every change, including clearing to null, is passed to ViewHelper.ShowError, and
                // the computed success flag is refreshed.
                ViewHelper.ShowError(WindowHost, error);

                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // Success needs either a timeline being edited or a credential from sign-in, plus
                // no recorded error. For example, a credential followed by a failed calendar load
                // gives false.
                if (State.EditedTimeline != null || credential != null)
                    return Error == null;

                return false;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[WizardText.Name];
            Title = Translation.Current[WizardText.Name];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            connectionCommand = new DelegateCommand(Connect);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Nothing awaits this async void override, so a calendar load failure is caught and stored
        /// in Error instead of escaping.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[WizardText.Name] : State.EditedTimeline.DisplayName;

                try
                {
                    await LoadCalendars();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Sign-in is offered only when creating a timeline. Editing reuses the stored key, so
            // the command is disabled.
            connectionCommand.CanExecute = State.EditedTimeline == null;
        }

        /// <summary>
        /// Clears the old error, shows progress and a cancel button, waits for sign-in, and then
        /// loads calendars only if a credential was obtained.
        /// </summary>
        private async void Connect()
        {
            Error = null;
            IsRefreshing = true;
            ShowCancelButton = true;
            // A fresh source is made for each attempt and dropped in the finally block, so cancel
            // has no effect once the attempt ends.
            tokenSource = new CancellationTokenSource();
            try
            {
                await Connect(tokenSource.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The credential is cleared on failure so that ConnectionSuccessful and page
                // validation both treat the account as not connected.
                credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                tokenSource = null;
            }
            if (credential != null)
            {
                try
                {
                    await LoadCalendars();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
            OnPropertyChanged(nameof(ConnectionSuccessful));
            // The status area is shown after every attempt, whether it succeeded, failed or was
            // cancelled.
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendars()
        {
            // The default of the class is null, so this branch is the new-timeline case keyed by
            // UserId.
            if (State.EditedTimeline == default(GoogleCalendarTimeline))
            {
                CalendarList = await googleCalendarService.GetCalendarList(UserId);
            }
            else
            {
                var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
                CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
                if (editedTimeline.CalendarsToShow != null)
                {
                    // Calendars whose id appears in the saved selection are pre-checked, and all
                    // others stay as loaded.
                    CalendarList.Each(x => { if (editedTimeline.CalendarsToShow.Contains(x.Id)) x.IsChecked = true; });
                }
            }
            CalendarListVisible = true;
        }

        private async Task<bool> Connect(CancellationToken cancellationToken)
        {
            credential = await googleCalendarService.GetCredentialsAsync(UserId, cancellationToken);
            return credential != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Validation is started on a pool thread and then marshalled back to the UI
            // dispatcher, because it sets bound properties and may show an error.
            return await Task.Factory.StartNew(ShowTimelinesOnUIThread);
        }

        private bool ShowTimelinesOnUIThread()
        {
            return Application.Current.Dispatcher.Invoke(() => HandleTimelinesOnUIThread());
        }

        private bool HandleTimelinesOnUIThread()
        {
            // The status area is hidden while validating and shown again only if validation fails.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline currentConnection;
            if (State.EditedTimeline == null && credential == null)
            {
                // this happens if timeline creation's Connect procedure failed, so that user cannot proceed
                return false;
            }
            else if (State.EditedTimeline == null)
            {
                // A new timeline gets the per-instance UserId as its key, so the credential stored
                // at sign-in matches later lookups.
                currentConnection = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
                currentConnection.TimelineKey = UserId;
                currentConnection.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                currentConnection.SourceAddress = "";
            }
            else
            {
                currentConnection = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // An empty title falls back to the localized wizard name.
            currentConnection.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[WizardText.Name];
            currentConnection.UpdateInterval = TimeSpan.FromMinutes(30);

            // get checked ids of checked calendars to show
            var calendarIds = (CalendarList ?? []).Where(calendarListItem => calendarListItem.IsChecked).Select(x => x.Id).ToArray();

            // At least one calendar must be checked. Otherwise an error is shown and the wizard
            // stays on this page.
            if (!calendarIds.Any())
            {
                Error = new ArgumentException("No shown calendars selected.");
                ConnectionStatusVisible = true;
                return false;
            }

            currentConnection.CalendarsToShow = calendarIds.Select(id => id).ToArray();

            // The edit-or-create case decides whether the shared state gains a new timeline or
            // updates the existing one.
            if (State.EditedTimeline == null)
                State.AddTimeline(currentConnection);
            else
                State.UpdateTimeline(currentConnection);

            return true;
        }

        /// <summary>
        /// This is the only page of the wizard, so there is no next page and the caller finishes
        /// after CanMoveToNextPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel acts only while sign-in is pending. It cancels the token, which Connect
            // swallows silently, and then closes the wizard with a Cancel result.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
