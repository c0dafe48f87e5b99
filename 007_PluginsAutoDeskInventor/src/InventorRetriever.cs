namespace Plugins.AutoDeskInventor
{
	using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
	using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cached)]
	public class InventorRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, "AcInventorUI", StringComparison.OrdinalIgnoreCase);
		}
	}
}
