/*
 * Reports the drawing open in a running AutoCAD to document tracking. CheckForProcess accepts only
 * the acad process, and GetDocumentInfo then gets the active AutoCAD application over COM and
 * reads its active document's full path through reflection-based dynamic access. It builds a
 * DocumentInfo from that path and releases the COM reference in a finally block on every exit.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Plugins.AutoCAD
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerApplicationHandle)]
	public class AutoCADRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// The comparison is ordinal, so a name that differs only in case, such as ACAD, does
			// not match.
			return string.Equals(application.ProcessName, "acad", StringComparison.Ordinal);
		}

		private readonly Dictionary<string, DocumentInfo> documentsByHandle = new Dictionary<string, DocumentInfo>();

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			return RetreiveAutoCADDocumentInfo();
		}

		private DocumentInfo RetreiveAutoCADDocumentInfo()
		{
			DocumentInfo result = null;
			dynamic? autocadApplication = null;

			try
			{
				////
				// Get AutoCAD Running Instance
				////
				autocadApplication = MarshalEx.GetActiveObject("AutoCAD.Application");

				dynamic activeDocument = ReflectionDynamicWrapperExtension.AsReflectionDynamic(autocadApplication).ActiveDocument;
				dynamic documentPath = ReflectionDynamicWrapperExtension.AsReflectionDynamic(activeDocument).FullName;

				////
				// Check if the active document has a path
				///
				if(string.IsNullOrEmpty(documentPath))
				{
					// A drawing with no path yields no document, and the finally block still
					// releases the COM object.
					return null;
				}

				result = new DocumentInfo();

				result.DocumentType = "AutoCAD";
				
				// For example, a path C:\Drawings\plan.dwg is grouped under plan.dwg, while the
				// full path stays the document name.
				result.DocumentGroupName = Path.GetFileName(documentPath);
				result.DocumentName = documentPath;
			}
			finally
			{
				if(autocadApplication != null)
				{
					Marshal.ReleaseComObject(autocadApplication);
				}
			}

			return result;
		}
	}
}
