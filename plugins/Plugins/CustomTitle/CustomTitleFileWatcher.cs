/*
 * Watches one file and raises Changed when it is edited, created, deleted or renamed, or when its
 * parent folder is renamed with the file present. Start builds two FileSystemWatcher instances
 * rooted at the grandparent folder with subdirectories included, so renames of the parent folder
 * itself are visible. Stop tears both down and can be called repeatedly. Both event paths filter
 * by exact path and end in RaiseChanged.
 */
using System;
using Finkit.ManicTime.Shared.Logging;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Held by Start, Stop and Watcher_Changed; Start calls Stop while holding it, which works
        /// because Monitor locks are re-entrant.
        /// </summary>
        private readonly object           guard      = new();
        private          EventHandler?    m_changed;
        private          FileSystemWatcher?    m_containingDirectoryWatcher;
        private          FileSystemWatcher?    m_containingParentDirectoryWatcher;
        private readonly string               fileName;
        private readonly string               filePath;
        private readonly string               parentDirectory;
        private readonly string               grandparentDirectory;

        public event EventHandler Changed
        {
            add
            {
                // Lock-free subscription: build the combined delegate and publish it only if
                // m_changed is unchanged; otherwise retry with the value CompareExchange returned.
                // Remove uses the same loop.
                EventHandler eventHandler = m_changed;
                EventHandler knownDelegate;
                do
                {
                    knownDelegate = eventHandler;
                    var newEventHandler = (EventHandler) Delegate.Combine(knownDelegate, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref m_changed, newEventHandler, knownDelegate);
                } while (eventHandler != knownDelegate);
            }

            remove
            {
                EventHandler eventHandler = m_changed;
                EventHandler knownDelegate;
                do
                {
                    knownDelegate = eventHandler;
                    var newEventHandler = (EventHandler) Delegate.Remove(knownDelegate, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref m_changed, newEventHandler, knownDelegate);
                } while (eventHandler != knownDelegate);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            // Starts with an empty handler so the first subscription combines onto a non-null
            // delegate.
            m_changed = delegate { };
            filePath = path;
            fileName = Path.GetFileName(path);
            parentDirectory = Path.GetDirectoryName(filePath);
            // For D:\data\notes\title.txt, parent is D:\data\notes and grandparent is D:\data. For
            // a file directly in a drive root the grandparent is null, and Start only logs the
            // resulting exception.
            grandparentDirectory = Path.GetDirectoryName(parentDirectory);
        }

        public void Start()
        {
            lock (guard)
            {
                try
                {
                    // Disposes any earlier watchers so repeated Start calls never leave duplicates
                    // subscribed.
                    Stop();
                    m_containingDirectoryWatcher = new FileSystemWatcher(grandparentDirectory, fileName);
                    m_containingDirectoryWatcher.Changed += Watcher_Changed;
                    m_containingDirectoryWatcher.Created += Watcher_Changed;
                    m_containingDirectoryWatcher.Deleted += Watcher_Changed;
                    m_containingDirectoryWatcher.Renamed += Watcher_Changed;
                    // A same-named file in any folder under the grandparent also triggers this
                    // watcher; Watcher_Changed discards those.
                    m_containingDirectoryWatcher.IncludeSubdirectories = true;
                    m_containingDirectoryWatcher.EnableRaisingEvents = true;

                    // This watcher has no filter because it needs to see the parent folder itself
                    // being renamed.
                    m_containingParentDirectoryWatcher = new FileSystemWatcher(grandparentDirectory);
                    m_containingParentDirectoryWatcher.Renamed += ContainingDirectoryWatcher_Renamed;
                    m_containingParentDirectoryWatcher.IncludeSubdirectories = true;
                    m_containingParentDirectoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown, so watching may be partly or wholly
                    // inactive after Start.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (guard)
            {
                if (m_containingDirectoryWatcher != null)
                {
                    // Events are disabled first so no further callbacks arrive before handlers are
                    // detached and the watcher disposed.
                    m_containingDirectoryWatcher.EnableRaisingEvents = false;
                    m_containingDirectoryWatcher.Changed -= Watcher_Changed;
                    m_containingDirectoryWatcher.Created -= Watcher_Changed;
                    m_containingDirectoryWatcher.Deleted -= Watcher_Changed;
                    m_containingDirectoryWatcher.Renamed -= Watcher_Changed;
                    m_containingDirectoryWatcher.Dispose();
                    m_containingDirectoryWatcher = null;
                }
                if (m_containingParentDirectoryWatcher != null)
                {
                    m_containingParentDirectoryWatcher.EnableRaisingEvents = false;
                    m_containingParentDirectoryWatcher.Renamed -= ContainingDirectoryWatcher_Renamed;
                    m_containingParentDirectoryWatcher.Dispose();
                    m_containingParentDirectoryWatcher = null;
                }
            }
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (guard)
            {
                // The null check drops events that arrive after Stop. The case-insensitive
                // full-path comparison drops same-named files elsewhere under the grandparent.
                if (m_containingDirectoryWatcher != null &&
                    string.Compare(e.FullPath, filePath, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    RaiseChanged();
                }
            }
        }

        private void ContainingDirectoryWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Fires when the parent folder is renamed from or to its original name and the file
            // exists under the new name, or when the file itself is renamed away.
            if ((string.Compare(e.OldFullPath, parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                  File.Exists(Path.Combine(e.FullPath, fileName))) ||
                (string.Compare(e.FullPath, parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                  File.Exists(Path.Combine(e.FullPath, fileName))) ||
                (string.Compare(e.OldFullPath, filePath, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                RaiseChanged();
            }
        }

        private void RaiseChanged()
        {
            m_changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
