/*
 * Pairs one calendar folder with a checked flag for the wizard list, and raises change
 * notifications only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	bool isChecked;
	OutlookCalendarFolder outlookCalendarFolder;

	public bool IsChecked {
		get => isChecked;
		set {
			if (isChecked == value)
				return;

			isChecked = value;

			OnPropertyChanged(nameof(IsChecked));
		}
	}

	public OutlookCalendarFolder OutlookCalendarFolder {
		get => outlookCalendarFolder;
		set {
			// Compares references, so assigning a different but equal folder object still raises a
			// notification.
			if (ReferenceEquals(outlookCalendarFolder, value))
				return;

			outlookCalendarFolder = value;

			OnPropertyChanged(nameof(OutlookCalendarFolder));
		}
	}

	protected void OnPropertyChanged(string propertyName) =>
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

	/// <summary>
	/// The empty delegate keeps the event non-null, so OnPropertyChanged can invoke it without a
	/// null check.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate {};
}
