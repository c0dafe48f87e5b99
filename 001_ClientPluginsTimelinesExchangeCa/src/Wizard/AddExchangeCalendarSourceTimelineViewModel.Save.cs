using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Creates or updates the timeline from the form and the signed-in credentials, and adds or
        /// updates it in the wizard's state.
        /// </summary>
        private bool Validate()
        {
            // Nothing is saved until sign-in has succeeded.
            if (!this.IsAuthSuccess)
                return false;

            try
            {
                ExchangeCalendarTimeline timeline;
                if (this.State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline) this.timelineFactory.Create(
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["Exchange365"] : this.Title;
                // The value is in seconds. A non-numeric value throws here and ends in Error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
                timeline.SourceAddress = "";
                timeline.Color = this.CalculateLastColor();
                timeline.AccessToken = this.credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
                // The token cache is stored as one int per element, and null stays null.
                timeline.SerializedTokenCache = this.credentials.serializedTokenCache?.Select(x => (int) x).ToArray();
                timeline.SerializedTokenCacheFormat = this.credentials.serializedTokenCacheFormat;

                // The same check as above decides between adding a new timeline and updating the
                // edited one.
                if (this.State.EditedTimeline == null)
                    this.State.AddTimeline(timeline);
                else
                    this.State.UpdateTimeline(timeline);
                return true;
            }
            catch (Exception ex)
            {
                this.Error = ex;
                return false;
            }
        }
    }
}
