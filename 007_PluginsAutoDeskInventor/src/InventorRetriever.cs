/*
 * Reports which Inventor document is in use. For a process named AcInventorUI, it attaches to the
 * running Inventor COM application, reads the active document's full path and wraps it in a
 * DocumentInfo. It returns null when that path is null or empty.
 */
namespace Plugins.AutoDeskInventor
{
	using System.Runtime.InteropServices;
	using Finkit.ManicTime.Common.Win32.COM;
	using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
	using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cached)]
	public class InventorRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// The match ignores case, so "acinventorui" is accepted too.
			return string.Equals(application.ProcessName, "AcInventorUI", StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			DocumentInfo result = null;
			dynamic? inventorApplication = null;

			try
			{
				inventorApplication = MarshalEx.GetActiveObject("Inventor.Application");

				dynamic activeDocument = ReflectionDynamicWrapperExtension.AsReflectionDynamic(inventorApplication).ActiveDocument;
				dynamic documentPath = ReflectionDynamicWrapperExtension.AsReflectionDynamic(activeDocument).FullFileName;

				// An empty or null path returns null, and the finally block still releases the COM
				// object.
				if (string.IsNullOrEmpty(documentPath))
				{
					return null;
				}

				// For example, "C:\parts\bracket.ipt" gives the group name "bracket.ipt", and the
				// full path becomes the document name.
				result = new DocumentInfo
				{
					DocumentType = "Inventor",
					DocumentGroupName = Path.GetFileName(documentPath),
					DocumentName = documentPath
				};
			}
			finally
			{
				// This runs on every exit, including the early return and any exception, which is
				// not caught here and reaches the caller.
				if (inventorApplication != null)
				{
					Marshal.ReleaseComObject(inventorApplication);
				}
			}

			return result;
		}
	}
}
