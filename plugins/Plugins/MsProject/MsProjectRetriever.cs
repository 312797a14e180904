/*
 * Reports the project open in a running Microsoft Project instance as a tracked document.
 * CheckForProcess selects processes by name, then GetDocumentInfo attaches to the running Project
 * COM object and reads the active project's full path. From that path it builds a DocumentInfo of
 * type Plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.MsProject
{
	[DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.UntilApplicationProcessLives)]
	public class MsProjectRetriever : DocumentRetreiverBase
	{
		private readonly Dictionary<string, DocumentInfo> _documentInfoCacheDictionary = new Dictionary<string,DocumentInfo>();

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// Case is ignored, so "winproj" matches too.
			return string.Equals(application.ProcessName, @"WINPROJ", StringComparison.InvariantCultureIgnoreCase) ;
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) => GetDocumentInfo();

		private DocumentInfo GetDocumentInfo()
		{

			DocumentInfo documentInfo = null;
			dynamic app = null;
			// Failures propagate to the caller, but the COM reference is still released.
			try
			{
				app = MarshalEx.GetActiveObject(@"MSProject.Application");
				var projectFile = ReflectionDynamicWrapperExtension.Wrap(ReflectionDynamicWrapperExtension.Wrap(app).ActiveProject).FullName;
				// A null or empty path leaves the result null.
				if (!string.IsNullOrEmpty(projectFile))
				{
					documentInfo = new DocumentInfo();
					// For example, "C:\Plans\Build.mpp" gives the group "Build".
					documentInfo.DocumentGroupName = Path.GetFileNameWithoutExtension(projectFile);
					documentInfo.DocumentName = projectFile;
					documentInfo.DocumentType = "Plan";
				}
			}
			finally
			{
				if (app != null)
					Marshal.ReleaseComObject(app);
			}
			return documentInfo;
		}
	}
}
