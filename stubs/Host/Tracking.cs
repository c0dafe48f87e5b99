// Stand-in for the host program's document and status tracking types that the parts call.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
	/// <summary>The active window as the host sees it.</summary>
	public class ApplicationInfo
	{
		public string ProcessName { get; set; }
		public string WindowTitle { get; set; }
		public int? ProcessId { get; set; }
		public int? ProductMajorPart { get; set; }
	}

	public class ActiveProcess
	{
		public string ProcessName { get; set; }
		public int? ProcessId { get; set; }
	}

	public class DocumentInfo
	{
		public string DocumentGroupName { get; set; }
		public string DocumentName { get; set; }
		public string DocumentType { get; set; }
		public string Title { get; set; }

		public override string ToString() => $"{DocumentType}\t{DocumentGroupName}\t{DocumentName}";
	}

	public interface IDocumentRetreiver
	{
		DocumentInfo GetDocument(ApplicationInfo application);
	}

	public interface IApplicationStatusProvider
	{
		ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
	}

	public enum DocumentCacheOption
	{
		None,
		Cached,
		PerApplicationHandle,
		Indefinite
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class DocumentRetreiverAttribute : Attribute
	{
		public DocumentCacheOption DocumentCacheOption { get; set; }

		/// <summary>The host asks the retrievers in ascending CallOrder.</summary>
		public int CallOrder { get; set; }
	}
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
	public abstract class DocumentRetreiverBase : IDocumentRetreiver
	{
		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			return CheckForProcess(application) ? GetDocumentInfo(application) : null;
		}

		protected abstract bool CheckForProcess(ApplicationInfo application);

		protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
	}
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
	public enum ApplicationStatus
	{
		Recordable,
		Obscured
	}

	public enum ApplicationStatusPriority
	{
		Normal,
		Site
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ApplicationStatusProviderAttribute : Attribute
	{
		public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
	}
}
