/*
 * Drives the single wizard page that adds or edits an Outlook calendar timeline. When the view
 * loads, it copies the edited timeline's title and category setting and lists the Outlook calendar
 * folders, checking those the timeline already holds; a listing failure is logged and exposed
 * through Error. When the wizard asks to move on, CreateTimeline runs on the UI dispatcher. It
 * refuses an empty selection, then fills either the edited timeline or a new one and hands it to
 * the wizard state. Each property raises PropertyChanged only when its value changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	readonly ITimelineFactory timelineFactory;
	string title;
	bool useCategories = true;
	Exception error;
	/// <summary>
	/// Starts empty rather than null so that CreateTimeline can still filter it after a failed
	/// listing; the user then gets the no-calendar-selected message.
	/// </summary>
	OutlookCalendarModelItem[] calendarList = [];

	public string Title {
		get => title;
		set {
			if (title == value)
				return;
			title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public bool UseCategories {
		get => useCategories;
		set {
			if (useCategories == value)
				return;
			useCategories = value;
			OnPropertyChanged(nameof(UseCategories));
		}
	}

	public Exception Error {
		get => error;
		set {
			if (error == value)
				return;
			error = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	public OutlookCalendarModelItem[] CalendarList {
		get => calendarList;
		set {
			if (calendarList == value)
				return;
			calendarList = value;
			OnPropertyChanged(nameof(CalendarList));
		}
	}

	public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
	{
		this.timelineFactory = timelineFactory;
		Name = Translation.Current["OutlookCalendarTimelineSettingsPageName"];
		Title = Translation.Current["OutlookCalendarTimelineSettingsPageName"];
		HelpTopic = WebTopics.HelpAddOutlookTimeline;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		// EditedTimeline is null when a timeline is being added, and the cast passes null through;
		// a timeline of another type would throw InvalidCastException here.
		var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
		if (timeline != null)
		{
			Title = timeline.DisplayName;
			UseCategories = timeline.UseCategories;
		}

		try
		{
			CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
				.Select(folder => new OutlookCalendarModelItem {
					OutlookCalendarFolder = folder,
					IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
				})
				.ToArray();
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			Error = ex;
		}
	}

	/// <summary>
	/// CreateTimeline shows a message box and changes State, so it is invoked on the UI dispatcher;
	/// Task.Run gives the caller the Task it expects.
	/// </summary>
	public override Task<bool> CanMoveToNextPage() =>
		Task.Run(() => Application.Current.Dispatcher.Invoke(CreateTimeline));

	public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

	public override bool IsLastPage => true;

	bool CreateTimeline()
	{
		var checkedFolders = CalendarList.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
		if (checkedFolders.Length == 0)
		{
			ViewHelper.ShowMessage(Application.Current.MainWindow,
				Translation.Current["OutlookCalendarNoCalendarSelected"],
				Translation.Current["OutlookCalendarTimelineSettingsPageName"],
				MessageButtons.Ok);
			// Returning false keeps the wizard on this page.
			return false;
		}

		// Reuses the timeline being edited; only when there is none does the factory create one
		// with the Outlook type and source names.
		var timeline = (OutlookCalendarTimeline)State.EditedTimeline ??
		               (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
		timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
		// A null or empty title falls back to the page name.
		timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendarTimelineSettingsPageName"] : Title;
		timeline.UseCategories = UseCategories;
		timeline.OutlookCalendars = checkedFolders
			.Select(folder => new OutlookCalendar {
				Name = folder.Name,
				OutlookCalendarId = folder.Id,
				Color = timeline.OutlookCalendars.FirstOrDefault(c => c.OutlookCalendarId == folder.Id)?.Color
				        ?? RandomColorGenerator.GetRandomColor(folder.Name)
			})
			.ToList();

		// The same object is either added as new or updated, depending on whether a timeline was
		// being edited when the page opened.
		if (State.EditedTimeline == null)
			State.AddTimeline(timeline);
		else
			State.UpdateTimeline(timeline);
		return true;
	}
}
