using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class GoogleCalendarListItem : INotifyPropertyChanged
{
	private bool isChecked;

	/// <summary>
	/// The event starts with an empty handler, so raising it needs no null check.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = delegate { };

	public bool IsChecked
	{
		get => isChecked;
		set
		{
			// Setting the same value raises no change.
			if (isChecked == value)
				return;
			isChecked = value;
			PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
		}
	}

	public string Summary { get; set; }
	public string Id { get; set; }
	public string Description { get; set; }
	public SolidColorBrush BackgroundColor { get; set; }
}
