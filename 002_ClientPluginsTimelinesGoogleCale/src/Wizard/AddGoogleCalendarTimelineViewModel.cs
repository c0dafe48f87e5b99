/*
 * Runs the single wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * the Authorize command gets credentials under a freshly generated key and then loads the calendar
 * list. For an existing timeline, the list is loaded when the view loads, using that timeline's
 * own key, and its saved calendars are pre-checked. When the wizard moves on, the checked
 * calendars are written to a new or existing timeline, which is then added to or updated in the
 * wizard state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Utilities;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly GoogleCalendarService googleCalendarService;
	private string title;
	private bool connectionStatusVisible;
	private Exception error;
	private GoogleCalendarListItem[] calendarList;
	private bool calendarListVisible;
	private UserCredential serviceUserCredential;
	private CancellationTokenSource cancellationTokenSource;

	/// <summary>
	/// Generated once per view model. A new timeline's credentials and calendar list are requested
	/// under this key, and the key is stored on the timeline built for it.
	/// </summary>
	private readonly string timelineKey = Guid.NewGuid().ToString();

	public DelegateCommand AuthorizeCommand { get; private set; }


	public string Title
	{
		get => title;
		set
		{
			if (title == value)
				return;
			title = value;
			OnPropertyChanged("Title");
		}
	}

	public bool ConnectionStatusVisible
	{
		get => connectionStatusVisible;
		set
		{
			if (connectionStatusVisible == value)
				return;
			connectionStatusVisible = value;
			OnPropertyChanged("ConnectionStatusVisible");
			// ConnectionSuccessful is computed rather than stored, so its binding is refreshed
			// together with this flag.
			OnPropertyChanged("ConnectionSuccessful");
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
			OnPropertyChanged("Error");
			// Every change, including a reset to null, is passed straight on to ShowError.
			ViewHelper.ShowError(WindowHost, error);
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
			OnPropertyChanged("CalendarList");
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
			OnPropertyChanged("CalendarListVisible");
		}
	}

	public bool ConnectionSuccessful
	{
		get
		{
			// A new timeline without a credential yet counts as not connected. Otherwise success
			// just means no error is recorded.
			if (State.EditedTimeline == null && serviceUserCredential == null)
				return false;
			return Error == null;
		}
	}

	public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
		GoogleCalendarService googleCalendarService)
	{
		this.timelineFactory = timelineFactory;
		this.googleCalendarService = googleCalendarService;
		Name = Translation.Current["Timelines:GoogleCalendar:Plugin:Name"];
		Title = Translation.Current["Timelines:GoogleCalendar:Plugin:Name"];
		HelpTopic = WebTopics.HelpAddGoogleTimeline;
		AuthorizeCommand = new DelegateCommand(AuthorizeAsync);
	}

	public override async void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		bool isNewTimeline = State.EditedTimeline == null;
		if (!isNewTimeline)
		{
			Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
				? Translation.Current["Timelines:GoogleCalendar:Plugin:Name"]
				: State.EditedTimeline.DisplayName;
			try
			{
				// Failures here are caught into Error, because nothing can await an async void
				// handler.
				await GetCalendarListAsync();
			}
			catch (Exception error)
			{
				Error = error;
			}
		}

		// Authorization is offered only for new timelines; an edited timeline already carries its
		// key.
		AuthorizeCommand.CanExecute = isNewTimeline;
	}

	/// <summary>
	/// If authorization is cancelled, serviceUserCredential keeps its earlier value, so a previous
	/// successful authorization still leads to loading the list below.
	/// </summary>
	private async void AuthorizeAsync()
	{
		try
		{
			Error = null;
			IsRefreshing = true;
			ShowCancelButton = true;
			cancellationTokenSource = new CancellationTokenSource();
			await AuthorizeAsync(cancellationTokenSource.Token);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception error)
		{
			serviceUserCredential = null;
			Error = error;
		}
		finally
		{
			ShowCancelButton = false;
			IsRefreshing = false;
			// Cleared so that OnCancel does nothing once no authorization is running.
			cancellationTokenSource = null;
		}

		try
		{
			if (serviceUserCredential != null)
				await GetCalendarListAsync();
		}
		catch (Exception error)
		{
			Error = error;
		}

		// Raised by hand because serviceUserCredential is a plain field with no change
		// notification.
		OnPropertyChanged("ConnectionSuccessful");
		ConnectionStatusVisible = true;
	}

	private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
	{
		serviceUserCredential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
		return serviceUserCredential != null;
	}

	private async Task GetCalendarListAsync()
	{
		// The cast requires EditedTimeline to be either null or a GoogleCalendarTimeline.
		GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
		if (googleCalendarTimeline == null)
		{
			CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
		}
		else
		{
			CalendarList = await googleCalendarService.GetCalendarList(googleCalendarTimeline.TimelineKey);
			if (googleCalendarTimeline.CalendarsToShow != null)
			{
				// For example, with saved ids "a" and "c" and a fetched list of a, b and c, items
				// a and c come back checked.
				CalendarList.Each(a =>
				{
					if (googleCalendarTimeline.CalendarsToShow.Contains(a.Id))
					{
						a.IsChecked = true;
					}
				});
			}
		}

		CalendarListVisible = true;
	}

	public override async Task<bool> CanMoveToNextPage()
	{
		// The check runs on the UI dispatcher, since it sets bound properties and the wizard
		// state.
		return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(CanMoveToPageInternal));
	}

	private bool CanMoveToPageInternal()
	{
		// The status is hidden during validation and shown again only when no calendar is
		// selected.
		ConnectionStatusVisible = false;
		GoogleCalendarTimeline googleCalendarTimeline;
		if (State.EditedTimeline == null)
		{
			// A new timeline cannot be built until authorization has produced a credential.
			if (serviceUserCredential == null)
				return false;
			googleCalendarTimeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName,
				"Language:Common:Timelines:CloudTypeName");
			googleCalendarTimeline.TimelineKey = timelineKey;
			googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
			googleCalendarTimeline.SourceAddress = "";
		}
		else
		{
			googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
		}

		googleCalendarTimeline.DisplayName = (string.IsNullOrEmpty(Title)
			? Translation.Current["Timelines:GoogleCalendar:Plugin:Name"]
			: Title);
		googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(20);
		GoogleCalendarListItem[] calendarsToShow =
			(CalendarList ?? new GoogleCalendarListItem[0]).Where(a => a.IsChecked).ToArray();
		if (calendarsToShow.Any())
		{
			googleCalendarTimeline.CalendarsToShow =
				calendarsToShow.Select(a => a.Id).ToArray();
			if (State.EditedTimeline == null)
			{
				State.AddTimeline(googleCalendarTimeline);
			}
			else
			{
				State.UpdateTimeline(googleCalendarTimeline);
			}

			return true;
		}

		// The message is a translation key, not display text.
		Error = new ArgumentException("Timelines:GoogleCalendar:GeneralMessages:PleaseSelectAtLeastOne");
		ConnectionStatusVisible = true;
		return false;
	}

	public override WizardModel<TimelineEditorWizardState>? GetNextPage()
	{
		// There is no next page; IsLastPage below makes this page the final one.
		return null;
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		// Cancel only has an effect while authorization is in progress: it cancels that request
		// and closes the wizard with the Cancel result.
		if (cancellationTokenSource != null)
		{
			cancellationTokenSource.Cancel();
			OnCloseRequested(MessageButtons.Cancel);
		}
	}
}
