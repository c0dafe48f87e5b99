/*
 * Code-behind for the wizard view; its constructor only loads the XAML-defined layout.
 */
using Finkit.ManicTime.Client.Main.Views;

using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
