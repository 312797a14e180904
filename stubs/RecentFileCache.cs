// Plain stand-in of the host's recent-file cache for document retrievers (the host is not part of this project).
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Finkit.ManicTime.Shared.Jumplist
{
    /// <summary>One answer per window (process) until its title changes; counts the jump-list retries.</summary>
    public class RecentFileCache
    {
        public const int JumpListFileRetries = 3;
        private readonly Dictionary<int, (string Title, DocumentInfo Document)> documents = new();
        private int jumpListRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            var window = application.ProcessId.GetValueOrDefault();
            if (documents.TryGetValue(window, out var cached))
            {
                if (cached.Title == application.WindowTitle)
                    return cached.Document;
                documents.Remove(window);
                jumpListRetries = 0;
            }
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            documents[application.ProcessId.GetValueOrDefault()] = (application.WindowTitle, document);
            jumpListRetries = 0;
        }

        /// <summary>Whether the jump list was asked more often than allowed; counts this one when increment is set.</summary>
        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            if (increment)
                jumpListRetries++;
            return jumpListRetries > JumpListFileRetries;
        }
    }
}
