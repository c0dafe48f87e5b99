// Stand-in for the host program's wizard, view and localization types that the parts call.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
	/// <summary>The host's base of plug-in views.</summary>
	public class ViewControl : UserControl
	{
	}
}

namespace Finkit.ManicTime.Client.Views
{
	public enum MessageButtons
	{
		Ok,
		Cancel
	}

	/// <summary>What the add or edit timeline wizard works on: the edited timeline, or the timelines it adds.</summary>
	public class TimelineEditorWizardState
	{
		public Timeline EditedTimeline { get; set; }
		public List<Timeline> AddedTimelines { get; } = new();
		public List<Timeline> UpdatedTimelines { get; } = new();

		public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

		public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
	}

	/// <summary>One page of a host wizard.</summary>
	public abstract class WizardModel<TState> : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public event Action<MessageButtons> CloseRequested;

		public string Name { get; set; }
		public string HelpTopic { get; set; }
		public TState State { get; set; }
		public object WindowHost { get; set; }
		public bool IsRefreshing { get; set; }
		public bool ShowCancelButton { get; set; }

		public virtual bool IsLastPage => false;

		public virtual void OnViewLoaded(bool isReloaded)
		{
		}

		public abstract Task<bool> CanMoveToNextPage();

		public abstract WizardModel<TState> GetNextPage();

		protected virtual void OnCancel()
		{
		}

		protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

		protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	public interface ITimelineFactory
	{
		Timeline Create(string typeName, string genericTypeName);
	}
}

namespace Finkit.ManicTime.Common.Core
{
	public class DelegateCommand : ICommand
	{
		private readonly Action execute;
		private bool canExecute = true;

		public DelegateCommand(Action execute) => this.execute = execute;

		public event EventHandler CanExecuteChanged;

		public bool CanExecute
		{
			get => canExecute;
			set
			{
				canExecute = value;
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		bool ICommand.CanExecute(object parameter) => canExecute;

		public void Execute(object parameter) => execute();
	}
}

namespace Finkit.ManicTime.Common.Localization
{
	/// <summary>The host's translations; the stand-in has none and answers the key.</summary>
	public class Translation
	{
		public static Translation Current { get; } = new();

		public string this[string key] => key;
	}
}

namespace Finkit.ManicTime.Common.Localization.Languages
{
	public static class Language
	{
		public const string KEY_Timeline_AddOutlookCalendarSource_Label = "Timeline_AddOutlookCalendarSource_Label";
		public const string KEY_Timeline_OutlookCalendarSource_DefaultTitle = "Timeline_OutlookCalendarSource_DefaultTitle";
	}
}

namespace Finkit.ManicTime.Common.Utilities
{
	public static class ViewHelper
	{
		public static void ShowError(object windowHost, Exception error)
		{
			if (error != null)
				Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(error);
		}
	}
}

namespace Finkit.ManicTime.Common
{
	public interface ITranslator
	{
		string GetTranslation(string key);
	}

	/// <summary>The host's translator; the stand-in has no translations and answers the key.</summary>
	public class Translator : ITranslator
	{
		public string GetTranslation(string key) => key;
	}

	public static class WebTopics
	{
		public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
		public const string HelpAddGoogleTimeline = "help/add-google-timeline";
		public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
	}

	public static class Clock
	{
		public static Func<DateTime> Now { get; set; } = () => DateTime.Now;
	}

	public static class EnumerableHelper
	{
		public static void Each<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}
	}
}
