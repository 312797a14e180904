using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using Plugins.CustomTitle;

namespace JumpList
{
    /// <summary>Finds a window's document among the recent files of the jump lists.</summary>
    public class JumpListRecentFileRetriever
    {
        private readonly string jumpListDir;
        private readonly ConcurrentDictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();

        public JumpListRecentFileRetriever()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations"))
        {
        }

        public JumpListRecentFileRetriever(string jumpListDir)
        {
            this.jumpListDir = jumpListDir;
        }

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled) => IsEnabled = isEnabled;

        /// <summary>
        /// The full path of the newest recent file whose name matches the document group name, and whether that
        /// answer is final: it is not when a jump list could not be read.
        /// </summary>
        public (string, bool) GetRecentFilePathDocument(string documentGroupName, int processId)
        {
            if (!Directory.Exists(jumpListDir))
                return (null, true);

            var isFinal = true;
            var entries = Directory.GetFiles(jumpListDir, "*.automaticDestinations-ms").SelectMany(file =>
            {
                try
                {
                    return Read(file).AutomaticDestination.DestListEntries;
                }
                catch (Exception ex) when (ex is IOException or FormatException)
                {
                    ApplicationLog.WriteError($"Jump list not read: {file}", ex);
                    isFinal = false;
                    return [];
                }
            }).ToArray();

            var newest = entries
                .Where(e => string.Equals(Path.GetFileName(e.Path), documentGroupName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(Path.GetFileNameWithoutExtension(e.Path), documentGroupName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.LastModified)
                .FirstOrDefault();
            return (newest?.Path, isFinal);
        }

        /// <summary>A jump list, read again only when its file changed since it was read.</summary>
        private AutomaticDestinationWithTimestamp Read(string file)
        {
            var written = File.GetLastWriteTimeUtc(file);
            if (jumpLists.TryGetValue(file, out var cached) && cached.Timestamp >= written)
                return cached;
            var read = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), DateTime.UtcNow);
            jumpLists[file] = read;
            return read;
        }
    }
}
