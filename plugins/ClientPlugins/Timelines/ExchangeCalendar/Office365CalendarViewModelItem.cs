/*
 * A checkable calendar row for a WPF list. Only IsChecked raises PropertyChanged, and only when
 * its value really changes; Id, Name and CalendarColor raise no notification. The event starts
 * with an empty delegate, so OnPropertyChanged can raise it without a null check.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarViewModelItem : INotifyPropertyChanged
{
	bool isChecked;

	public string Id { get; set; }

	public string Name { get; set; }

	public Color CalendarColor { get; set; }

	public bool IsChecked {
		get => isChecked;
		set {
			if (isChecked == value)
				return;

			isChecked = value;

			OnPropertyChanged(nameof(IsChecked));
		}
	}

	protected void OnPropertyChanged(string propertyName) =>
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

	public event PropertyChangedEventHandler PropertyChanged = delegate {};
}
