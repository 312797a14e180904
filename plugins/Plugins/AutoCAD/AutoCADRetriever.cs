/*
 * Marks this retriever with the CacheResults cache option and has it handle an application only
 * when the process name equals, ignoring case, a string read from the string table by numeric key.
 */
using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoCAD;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheResults)]
public class AutoCADRetriever : DocumentRetreiverBase
{
    private readonly Dictionary<string, DocumentInfo> _cache = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, StringTable.GetString(31304), StringComparison.OrdinalIgnoreCase);
    }
}
