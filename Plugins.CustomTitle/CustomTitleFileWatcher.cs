/*
 * Raises Changed when the file at the given path is changed, created, deleted or renamed, or when
 * a directory rename moves it into or out of place. Start builds two FileSystemWatcher instances
 * on the parent of the file's directory. One is filtered by file name, and the other sees every
 * rename. Stop detaches and disposes both. Start, Stop and the change handler all serialize on
 * _syncRoot.
 */
using System;
using System.IO;
using Oblatix.CyveTor.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        #region Fields

        private readonly object _syncRoot = new object();
        /// <summary>
        /// Filtered by file name across the whole subtree of the parent directory, so the handler
        /// still has to narrow its events to the exact path.
        /// </summary>
        private FileSystemWatcher _directoryChangeWatcher;
        /// <summary>
        /// Unfiltered, so it sees directory renames that the name filter on the other watcher would
        /// not report.
        /// </summary>
        private FileSystemWatcher _renameChangeWatcher;
        private readonly string _path;
        private readonly string _fileName;
        private readonly string _directory;
        /// <summary>
        /// Parent of the file's directory. Both watchers are rooted here so that a rename of the
        /// file's own directory is still observed. For a file in a root directory this is null, and
        /// creating the watchers throws into the catch in Start.
        /// </summary>
        private readonly string _directoryParent;

        #endregion

        #region Constructors

        public CustomTitleFileWatcher(string path)
        {
            _path = path;
            _fileName = Path.GetFileName(path);
            _directory = Path.GetDirectoryName(path);
            _directoryParent = Path.GetDirectoryName(_directory);
        }

        #endregion

        #region Public methods

        public void Start()
        {
            lock (_syncRoot)
            {
                try
                {
                    // Drops any watchers left by an earlier Start, so calling Start twice does not
                    // leave duplicate event sources.
                    Stop();

                    _directoryChangeWatcher = new FileSystemWatcher(_directoryParent, _fileName);
                    _directoryChangeWatcher.Changed += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Created += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Deleted += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Renamed += DirectoryChangeWatcher_Changed;
                    // Needed because the file sits one level below the watched root, in
                    // _directory.
                    _directoryChangeWatcher.IncludeSubdirectories = true;
                    _directoryChangeWatcher.EnableRaisingEvents = true;

                    _renameChangeWatcher = new FileSystemWatcher(_directoryParent);
                    _renameChangeWatcher.Renamed += RenameChangeWatcher_Renamed;
                    _renameChangeWatcher.IncludeSubdirectories = true;
                    _renameChangeWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                if (_directoryChangeWatcher != null)
                {
                    // Events are disabled before the handlers are removed, so no further callbacks
                    // are raised while the watcher is torn down.
                    _directoryChangeWatcher.EnableRaisingEvents = false;
                    _directoryChangeWatcher.Changed -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Created -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Deleted -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Renamed -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Dispose();
                    _directoryChangeWatcher = null;
                }

                if (_renameChangeWatcher != null)
                {
                    _renameChangeWatcher.EnableRaisingEvents = false;
                    _renameChangeWatcher.Renamed -= RenameChangeWatcher_Renamed;
                    _renameChangeWatcher.Dispose();
                    _renameChangeWatcher = null;
                }
            }
        }

        #endregion

        #region Event handling

        private void DirectoryChangeWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (_syncRoot)
            {
                // The null check skips events that were already in flight when Stop ran. The
                // case-insensitive path compare drops files with the same name in other subfolders
                // under the root.
                if (_directoryChangeWatcher != null && String.Compare(e.FullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    OnChanged();
                }
            }
        }

        private void RenameChangeWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Runs for every rename under the root. A directory rename counts only when the file
            // is found at the renamed location, and a file rename counts only when the old path
            // was the watched one.
            if
                // Our directory is renamed to another directory and the file exists there
                (
                (String.Compare(e.OldFullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
                // Another directory is renamed to our directory and the file exists there
                || (String.Compare(e.FullPath, _directory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
                // File is renamed
                || (String.Compare(e.OldFullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                OnChanged();
            }
        }

        #endregion

        #region Event firing

        /// <summary>
        /// Starts with an empty delegate, so OnChanged can invoke it without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };

        private void OnChanged()
        {
            Changed(this, EventArgs.Empty);
        }

        #endregion
    }
}
