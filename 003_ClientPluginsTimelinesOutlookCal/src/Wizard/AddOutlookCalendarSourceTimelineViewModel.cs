/*
 * The view model backs a one-page wizard step that creates a new Outlook calendar timeline or
 * edits an existing one. On load it lists Outlook calendar folders and pre-checks them: the only
 * folder when there is exactly one, or the folders the edited timeline already uses. It also fills
 * in the title, interval and category settings. When the user advances, CanMoveToNextPage runs
 * SaveConfiguration on the UI dispatcher. SaveConfiguration fills the timeline, fetches today's
 * events, and hands the timeline to the wizard state. A failed save keeps the page open and shows
 * the connection status, with any exception held in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Localization.Languages;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Held as text for binding; SaveConfiguration parses it as whole seconds.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        /// <summary>
        /// Set only by the catch in SaveConfiguration, so it holds the exception from the last
        /// failed save.
        /// </summary>
        private Exception error;
        private bool useCategories;
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value) return;

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value) return;
                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// The OutlookCalendars setter does not raise a change for this, so OnViewLoaded raises it
        /// by hand. A null list gives false, because a lifted null comparison is false.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars?.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value) return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            Name = Translation.Current[Language.KEY_Timeline_AddOutlookCalendarSource_Label];
            Title = Translation.Current[Language.KEY_Timeline_AddOutlookCalendarSource_Label];
            // The default is stored as the string form of its number of seconds.
            UpdateInterval = TimelinePluginConstants.DefaultUpdateIntervalSeconds.ToString();
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // The list is rebuilt on every view load, including reloads, so any earlier checks are
            // dropped and derived again below.
            OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder })
                .ToList();

            // A lone calendar is checked up front so that a save does not fail on an empty
            // selection.
            if (OutlookCalendars.Count() == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // A folder is checked when its Id matches a stored OutlookCalendarId. Stored
                // calendars with no matching folder are not shown.
                OutlookCalendars.Where(folder => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .Any(calendar => calendar.OutlookCalendarId == folder.OutlookCalendarFolder.Id)).Each(t => t.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Language.KEY_Timeline_OutlookCalendarSource_DefaultTitle] : State.EditedTimeline.DisplayName;
                // For example, a five-minute interval shows as "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));

        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Dispatcher.Invoke runs the bound-property writes and the save on the UI thread.
            // Task.Run puts the blocking wait for that call on a pool thread.
            return Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                // Empty or non-integer text, such as "abc", "2.5" or a number too large for int,
                // becomes "1" second. This keeps int.Parse in SaveConfiguration from throwing on
                // that text.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _)) UpdateInterval = "1";
                if (SaveConfiguration()) return true;

                // Returning false keeps the wizard on this page. That includes an empty selection,
                // which leaves Error unchanged.
                ConnectionStatusVisible = true;
                return false;
            }));

        }

        /// <summary>
        /// When editing, the color already stored for the calendar id is kept; otherwise the light
        /// blue RGB(208, 208, 255) is used. SingleOrDefault throws if two stored calendars share an
        /// id, and the catch in SaveConfiguration takes that exception.
        /// </summary>
        private int GetColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                OutlookCalendar calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .SingleOrDefault(calendar => calendar.OutlookCalendarId == id);
                if (calendar != null) return calendar.Color;
            }

            return ColorHelper.RgbValuesToColor(208, 208, 255);
        }

        private bool SaveConfiguration()
        {
            try
            {
                // Only checked folders become OutlookCalendar entries, taking their name and id
                // from the folder.
                List<OutlookCalendar> outlookCalendars = OutlookCalendars
                    .Where(folder => folder.IsChecked)
                    .Select(folder => new OutlookCalendar()
                    {
                        Name = folder.OutlookCalendarFolder.Name,
                        OutlookCalendarId = folder.OutlookCalendarFolder.Id,
                        Color = GetColor(folder.OutlookCalendarFolder.Id)
                    }).ToList();

                // With nothing checked the save fails before any timeline is created or changed.
                if (outlookCalendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline outlookTimeline;
                if (State.EditedTimeline == null)
                {
                    // The plugin's type name is passed as both factory arguments and is also set
                    // as the source type name.
                    outlookTimeline = (OutlookCalendarTimeline)timelineFactory.Create(
                        OutlookCalendarPlugin.TimelineTypeName,
                        OutlookCalendarPlugin.TimelineTypeName);

                    outlookTimeline.SourceTypeName = OutlookCalendarPlugin.TimelineTypeName;
                }
                else
                {
                    // An edited timeline is changed in place, so these assignments apply even if a
                    // later step throws.
                    outlookTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                outlookTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[Language.KEY_Timeline_OutlookCalendarSource_DefaultTitle];
                // CanMoveToNextPage has already replaced empty text with "1", so the default
                // branch applies only when this method is reached another way.
                outlookTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? TimelinePluginConstants.DefaultUpdateIntervalSeconds : int.Parse(UpdateInterval));
                outlookTimeline.SourceAddress = "";
                outlookTimeline.UseCategories = UseCategories;

                outlookTimeline.OutlookCalendars = outlookCalendars;

                // The events run from today's midnight to tomorrow's midnight, adjusted by the
                // global day start shift. The two factories create groups and activities bound to
                // this timeline. If Outlook access throws, control goes to the catch and the
                // timeline is neither added nor updated.
                OutlookCalendarImporter.GetEvents(
                    outlookCalendars,
                    UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookTimeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift());
                
                // A new timeline is registered with the wizard state; an edited one is passed back
                // as an update.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(outlookTimeline);
                    return true;
                }
                else
                {
                    State.UpdateTimeline(outlookTimeline);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// There is no next page, because this page is also the last one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }

}
