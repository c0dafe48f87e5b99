/*
 * Drives the one-page wizard that sets up an Exchange calendar timeline, exposing the title,
 * update interval and connection status as bindable properties. Connect checks Office 365 access
 * by refreshing the token and then requesting calendar items. It runs from TestConnectionCommand
 * and when the page loads with an existing timeline, after that timeline's title, interval and
 * credentials are copied into the page. Success is reported through IsAuthSuccess, and failure
 * through Error and ConnectionStatusVisible. CanMoveToNextPage replaces a bad interval with a
 * default and validates on the UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication auth;
        private readonly Office365Credentials credentials;
        /// <summary>
        /// Stays false for a new timeline because OnViewLoaded returns before setting it; Connect
        /// passes its negation to RefreshTokenSilentlyAsync, so a new timeline calls it with true
        /// and an edited one with false.
        /// </summary>
        private bool authFinished = false;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE ipe;
        private DelegateCommand testConnectionCommand;
        private readonly GlobalAppSettings globalAppSettings;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;

        public DelegateCommand TestConnectionCommand
        {
            get => this.testConnectionCommand;
            set => this.testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                // Notification is raised only on an actual change, so assigning an equal value
                // does not refresh the bindings; the other setters follow the same pattern.
                if (this.updateInterval == value)
                    return;
                this.updateInterval = value;
                this.OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value)
                    return;
                this.title = value;
                this.OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value)
                    return;
                this.connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get => this.isAuthSuccess;
            set
            {
                if (this.isAuthSuccess == value)
                    return;
                this.isAuthSuccess = value;
                this.OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value)
                    return;
                this.error = value;
                this.OnPropertyChanged("Error");
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.auth = authentication;
            this.office365CalendarService = office365CalendarService;
            this.ipe = ipe;
            this.globalAppSettings = globalAppSettings;
            this.Name = Translation.Current["Exchange365"];
            this.Title = Translation.Current["Exchange365"];
            // The default of 15 minutes in seconds gives "900", the same value CanMoveToNextPage
            // falls back to.
            this.UpdateInterval = (15 * 60).ToString();
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // CanExecute is fixed to true, so the connection test can be rerun at any time.
            this.TestConnectionCommand = new DelegateCommand(this.Connect)
            {
                CanExecute = true
            };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A new timeline keeps the constructor defaults and gets no automatic connection test.
            if (this.State.EditedTimeline == null)
                return;

            this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                ? Translation.Current["DefaultBlockDescription"]
                : this.State.EditedTimeline.DisplayName;

            // The cast assumes the edited timeline is an ExchangeCalendarTimeline and throws
            // InvalidCastException for any other type.
            var timeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
            // The interval and stored credentials are taken only when the timeline holds a token;
            // otherwise the default interval stays.
            if (timeline.AccessToken != null)
            {
                // For example, a 30-minute interval becomes "1800".
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }
            // This is set before Connect so that the token refresh below receives false.
            this.authFinished = true;

            this.Connect();
        }

        private async void Connect()
        {
            // The previous result is cleared first so an old error does not stay visible during a
            // retry.
            this.Error = null;
            this.ConnectionStatusVisible = false;
            try
            {
                await this.auth.RefreshTokenSilentlyAsync(!this.authFinished)
                    .ConfigureAwait(false);

                // This is a probe for today's date whose result is discarded; only whether it
                // throws matters.
                await this.office365CalendarService.GetCalendarItems(Clock.Now().Date,
                    Clock.Now().Date, null);
                this.IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // A failure in either the token refresh or the fetch lands here: the exception is
                // exposed to the view, the status is shown and the error is logged.
                this.Error = ex;
                this.IsAuthSuccess = false;
                this.ConnectionStatusVisible = true;
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Task.Run keeps the caller off the UI thread, but the body is invoked on the dispatcher
        /// because it sets bound properties.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            // An empty or non-integer value such as "abc" is reset to "900" before validation,
            // while "-5" parses and is left to Validate.
            if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out int _))
                this.UpdateInterval = "900";
            if (this.Validate())
                return true;
            // When validation fails, the status area is shown and the wizard stays on this page.
            this.ConnectionStatusVisible = true;
            return false;
        }));

        /// <summary>
        /// A new timeline gets the default color RGB(74, 74, 206), and an edited one keeps its
        /// stored Color.
        /// </summary>
        private int CalculateLastColor() => this.State.EditedTimeline == null
            ? ColorHelper.RgbValuesToColor(74, 74, 206)
            : ((ExchangeCalendarTimeline) this.State.EditedTimeline).Color;

        /// <summary>
        /// This is the only page, so there is no next page, and IsLastPage below is always true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
