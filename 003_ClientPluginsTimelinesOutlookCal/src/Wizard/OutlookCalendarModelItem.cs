/*
 * Pairs one calendar folder with a checkbox state for the wizard list. It raises PropertyChanged
 * only when a property's value actually changes, so bound controls refresh.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Assigning the current value returns early, so no change notification fires.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged(propertyName: nameof(IsChecked));
            }
        }
        private OutlookCalendarFolder _outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get
            {
                return _outlookCalendarFolder;
            }
            set
            {
                // Same guard as IsChecked: setting the current folder raises no event.
                if (_outlookCalendarFolder == value)
                    return;
                _outlookCalendarFolder = value;
                OnPropertyChanged(propertyName: nameof(OutlookCalendarFolder));
            }
        }
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Starts with an empty delegate, so OnPropertyChanged can invoke the event without a null
        /// check when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate{};
    }
}
