/*
 * Watches the local storage folders with FileSystemWatcher and turns what it reports into events
 * on LocalFSEventQueue. Each monitored path gets two watchers: one for directory names, and one
 * for file names and write times. Which watcher list holds the sender tells whether an item is a
 * folder. Callbacks drop events with null names, the client's own files, items outside known
 * account folders, and paths the client registered beforehand as one-shot ignores. A set of known
 * folder paths follows creates, deletes and renames, so write-time changes reported for folders
 * can be skipped.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using log4net;

using Norvinix.Dto;
using Norvinix.Util;

namespace Norvinix
{
    /* singleton file system monitor class */
    class FileSystemMonitor
    {
         /* accesses logging interface */
        private static readonly ILog logger = LogManager.GetLogger(typeof(FileSystemMonitor));
        /// <summary>
        /// Created once when the class loads. The constructor does nothing, so all state starts
        /// empty.
        /// </summary>
        private static FileSystemMonitor sInstance = new FileSystemMonitor();

        /* monitored paths */
        private HashSet<string> m_monitoredPaths = new HashSet<string>();

        /// <summary>
        /// Watchers with LastWrite and FileName filters. Callbacks test membership in this list to
        /// spot changes reported for folder paths.
        /// </summary>
        private List<FileSystemWatcher> m_fileWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Watchers with only the DirectoryName filter; an event from one of them is treated as a
        /// folder event.
        /// </summary>
        private List<FileSystemWatcher> m_folderWatchers = new List<FileSystemWatcher>();

        /// <summary>
        /// Lower-case relative prefix of the database folder. StartMonitoringPath replaces it using
        /// DbAPI.DB_FOLDER_NAME and the platform separator.
        /// </summary>
        static String DB_FOLDER_PATH_FILTER = ".norvinix\\";

       
        /// <summary>
        /// Lower-case names that are always ignored. Each is compared with the whole relative event
        /// name, not with its last segment.
        /// </summary>
        static HashSet<string> PERMAIGNORED = new HashSet<string>() {
                            "desktop.ini", 
                            "$norvinixInfo.ini".ToLower(),
                            DbAPI.DB_FILE_NAME.ToLower(),
                            ".norvinix"
                        };

        /// <summary>
        /// Lower-case top-level account folder names; only events under one of them are queued.
        /// </summary>
        HashSet<string> m_lsAccountFolders = new HashSet<string>();

        /// <summary>
        /// Relative names whose events are dropped while they are in the set. They are matched
        /// exactly as given, before any lower-casing.
        /// </summary>
        HashSet<string> m_hsSyncDisabledFilter = new HashSet<string>();

        /// <summary>
        /// One-shot suppressions for changes the client makes itself: each entry is removed by the
        /// first matching event, so one entry hides one event. Each set, like the two above, is
        /// locked on itself: the watcher callbacks read and change them on thread-pool threads.
        /// </summary>
        HashSet<string> m_hsIgnoreChangePath = new HashSet<string>();
        HashSet<string> m_hsIgnoreCreatePath = new HashSet<string>();
        HashSet<string> m_hsIgnoreDeletePath = new HashSet<string>();
        HashSet<string> m_hsIgnoreRenamePath = new HashSet<string>();

        /// <summary>
        /// Full paths of known folders. It is locked because watcher callbacks run on thread-pool
        /// threads.
        /// </summary>
        HashSet<string> m_cachedDirectories = new HashSet<string>();

        /* constructor is a noop */
        private FileSystemMonitor()
        {
        }

        public static FileSystemMonitor Instance
        {
            get
            {
                return sInstance;
            }
        }

        /// <summary>
        /// All five handlers are attached before EnableRaisingEvents is set, so no event is raised
        /// before it can be handled. A larger internal buffer makes it less likely that a burst of
        /// changes overflows it and is reported through Error instead.
        /// </summary>
        private FileSystemWatcher CreateWatcher(string directoryToMonitor, NotifyFilters filters)
        {
            FileSystemWatcher watcher = new FileSystemWatcher()
            {
                NotifyFilter = filters,
                InternalBufferSize = 64 * 1024  // 64 KB (default 8 KB)
            };

            watcher.Changed += new FileSystemEventHandler(OnFileChanged);
            watcher.Created += new FileSystemEventHandler(OnFileCreated);
            watcher.Deleted += new FileSystemEventHandler(OnFileDeleted);
            watcher.Renamed += new RenamedEventHandler(OnFileRenamed);
            watcher.Error += new ErrorEventHandler(OnError);

            //  watch the account folder
            watcher.Path = directoryToMonitor;

            //  watch everything within the account folder
            watcher.IncludeSubdirectories = true;

            //  begin watching
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        private void CreateFileWatcher(string directoryToMonitor)
        {
            NotifyFilters filters = NotifyFilters.LastWrite | NotifyFilters.FileName;
            FileSystemWatcher watcher = CreateWatcher(directoryToMonitor, filters);
            m_fileWatchers.Add(watcher);
        }

        private void CreateFolderWatcher(string directoryToMonitor)
        {
            NotifyFilters filters = NotifyFilters.DirectoryName;
            FileSystemWatcher watcher = CreateWatcher(directoryToMonitor, filters);
            m_folderWatchers.Add(watcher);
        }

      
        /// <summary>
        /// Watcher errors, such as a buffer overflow, are queued as ErrorEvents and reach the user
        /// through the queue's worker.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            Exception ex = e.GetException();
            ErrorEvent errEvent = new ErrorEvent(ex);

            logger.Debug("ENQUEUE: <Error> " + errEvent.Exception.ToString());
            LocalFSEventQueue.Instance.EnqueueEvent(errEvent);
        }

        /// <summary>
        /// True for the client's own items: a name in the sync-disabled set, a permanently ignored
        /// name, or anything under the database folder. The last two are compared in lower case. A
        /// null name is never filtered here.
        /// </summary>
        private bool FilterApplicationEvents(String name)
        {
            if (name == null)
                return false;

            lock (m_hsSyncDisabledFilter)
                if (m_hsSyncDisabledFilter.Contains(name))
                    return true;

            name = name.ToLower();
            if (PERMAIGNORED.Contains(name))
                return true;

            // Skips everything under the database folder, for example ".norvinix\x.db" once the
            // prefix is ".norvinix\".
            return name.StartsWith(DB_FOLDER_PATH_FILTER);
        }

#region Account folders events filtering

        /// <summary>
        /// Names are stored lower-cased, because FilterNonAccountEvents lower-cases the first path
        /// segment before looking it up.
        /// </summary>
        public void AddAccountFolder(string accountFolderPath)
        {
            string accountFolder = accountFolderPath.ToLower();
            lock (m_lsAccountFolders)
            {
                if (!m_lsAccountFolders.Contains(accountFolder))
                {
                    m_lsAccountFolders.Add(accountFolder);
                }
            }
        }

        /// <summary>
        /// The old entry is always removed. A null new name puts the old path back, lower-cased.
        /// </summary>
        public void UpdateAccountFolder(string accountFolderPath, string newAccountFolderName)
        {
            string oldEntry = accountFolderPath.ToLower();
            string newAccountFolder = (newAccountFolderName ?? accountFolderPath).ToLower();

            lock (m_lsAccountFolders)
            {
                m_lsAccountFolders.Remove(oldEntry);
                if (!m_lsAccountFolders.Contains(newAccountFolder))
                {
                    m_lsAccountFolders.Add(newAccountFolder);
                }
            }
        }

        public void RemoveAccountFolder(string accountFolderPath)
        {
            string entry = accountFolderPath.ToLower();
            lock (m_lsAccountFolders)
                m_lsAccountFolders.Remove(entry);
        }

        /// <summary>
        /// True when the event lies outside every account folder. For Work\a.txt, the first segment
        /// "work" must be known. A top-level name with no separator is filtered, unless oldName is
        /// a known account folder; that lets the rename of an account folder through. Renaming Old
        /// to Work passes when "old" is known.
        /// </summary>
        private bool FilterNonAccountEvents(String name, string oldName = null)
        {
            if (name == null)
                return false;

            int index = name.IndexOf(Path.DirectorySeparatorChar);
            if (index != -1)
            {
                name = name.Substring(0, index).ToLower();
                lock (m_lsAccountFolders)
                    return !m_lsAccountFolders.Contains(name);
            }

            lock (m_lsAccountFolders)
            {
                if (oldName != null && m_lsAccountFolders.Contains(oldName.ToLower()))
                {
                    return false;
                }
            }

            return true;
        }

#endregion

#region better filtering of certain events (directory case sensitivity in Windows)

        public void AddSyncDisabledFilter(string sPath)
        {
            lock (m_hsSyncDisabledFilter)
                m_hsSyncDisabledFilter.Add(sPath);
        }

        public void RemoveSyncDisabledFilter(string sPath)
        {
            lock (m_hsSyncDisabledFilter)
                m_hsSyncDisabledFilter.Remove(sPath);
        }

        /// <summary>
        /// The next create event with exactly this relative name is swallowed, and that consumes
        /// the entry.
        /// </summary>
        public void AddCreateIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreCreatePath)
                m_hsIgnoreCreatePath.Add(sPath);
        }

        /// <summary>
        /// Also records the rooted folder path in the folder cache.
        /// </summary>
        public void AddCreateIgnoreFilterAndUpdateDirCache(string sPath, string sRootedPath)
        {
            lock (m_hsIgnoreCreatePath)
                m_hsIgnoreCreatePath.Add(sPath);
            AddCachedDirectory(sRootedPath);
        }

        public void AddChangeIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreChangePath)
                m_hsIgnoreChangePath.Add(sPath);
        }

        public void AddDeleteIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreDeletePath)
                m_hsIgnoreDeletePath.Add(sPath);
        }

        /// <summary>
        /// Also drops the rooted path from the folder cache. OnFileDeleted updates the cache only
        /// for deletes it does not swallow.
        /// </summary>
        public void AddDeleteIgnoreFilterAndUpdateDirCache(string sPath, string sRootedPath)
        {
            lock (m_hsIgnoreDeletePath)
                m_hsIgnoreDeletePath.Add(sPath);
            RemoveCachedDirectory(sRootedPath);
        }

        public void AddRenameIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreRenamePath)
                m_hsIgnoreRenamePath.Add(sPath);
        }

        /// <summary>
        /// The ignore entry is added only while some path is monitored, since without a watcher no
        /// event would consume it. The folder cache is updated either way.
        /// </summary>
        public void AddRenameIgnoreFilterAndUpdateDirCache(string sNewPath, string sRootedOldPath, string sRootedNewPath)
        {
            if (m_monitoredPaths.Any())
            {
                lock (m_hsIgnoreRenamePath)
                    m_hsIgnoreRenamePath.Add(sNewPath);
            }

            // update cached directories, which are pre-rooted paths
            ReplaceCachedDirectory(sRootedOldPath, sRootedNewPath);
        }

        /// <summary>
        /// Returns true if the entry was still present, that is, no event had consumed it yet. The
        /// other Remove methods return the same.
        /// </summary>
        public bool RemoveCreateIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreCreatePath)
                return m_hsIgnoreCreatePath.Remove(sPath);
        }

        /// <summary>
        /// Undoes AddCreateIgnoreFilterAndUpdateDirCache: both the ignore entry and the cached
        /// folder are removed.
        /// </summary>
        public bool RemoveCreateIgnoreFilterAndUpdateDirCache(string sPath, string sRootedPath)
        {
            bool removed;
            lock (m_hsIgnoreCreatePath)
                removed = m_hsIgnoreCreatePath.Remove(sPath);
            RemoveCachedDirectory(sRootedPath);

            return removed;
        }

        public bool RemoveChangeIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreChangePath)
                return m_hsIgnoreChangePath.Remove(sPath);
        }

        public bool RemoveDeleteIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreDeletePath)
                return m_hsIgnoreDeletePath.Remove(sPath);
        }

        /// <summary>
        /// Undoes the delete variant by putting the rooted path back into the folder cache.
        /// </summary>
        public bool RemoveDeleteIgnoreFilterAndUpdateDirCache(string sPath, string sRootedPath)
        {
            bool removed;
            lock (m_hsIgnoreDeletePath)
                removed = m_hsIgnoreDeletePath.Remove(sPath);
            AddCachedDirectory(sRootedPath);

            return removed;
        }

        public bool RemoveRenameIgnoreFilter(string sPath)
        {
            lock (m_hsIgnoreRenamePath)
                return m_hsIgnoreRenamePath.Remove(sPath);
        }

        /// <summary>
        /// Undoes the rename variant by moving the cache entries from the new path back to the old
        /// one.
        /// </summary>
        public bool RemoveRenameIgnoreFilterAndUpdateDirCache(string sNewPath, string sRootedOldPath, string sRootedNewPath)
        {
            bool removed;
            lock (m_hsIgnoreRenamePath)
                removed = m_hsIgnoreRenamePath.Remove(sNewPath);
            // update cached directories, which are pre-rooted paths
            ReplaceCachedDirectory(sRootedNewPath, sRootedOldPath);

            return removed;
        }


        /// <summary>
        /// Exact, case-sensitive match on the rooted path.
        /// </summary>
        bool IsCachedDirectory(string fullPath)
        {
            bool cached;
            lock (m_cachedDirectories)
            {
                cached = m_cachedDirectories.Contains(fullPath);
            }

            return cached;
        }

        public void AddCachedDirectory(string fullPath)
        {
            lock (m_cachedDirectories)
            {
                m_cachedDirectories.Add(fullPath);
            }
        }

        /// <summary>
        /// Renames a folder in the cache along with every cached folder below it. With old C:\S\W\a
        /// and new C:\S\W\b, C:\S\W\a\x becomes C:\S\W\b\x. The appended separator keeps C:\S\W\ab
        /// from being treated as a child. ToList takes a snapshot because the set changes inside
        /// the loop.
        /// </summary>
        public void ReplaceCachedDirectory(string oldPath, string newPath)
        {
            lock (m_cachedDirectories)
            {
                m_cachedDirectories.Remove(oldPath);

                if (!m_cachedDirectories.Contains(newPath))
                {
                    m_cachedDirectories.Add(newPath);
                }

                string oldPathAsParent = oldPath + Path.DirectorySeparatorChar;
                foreach (string path in m_cachedDirectories.Where((s) => s.StartsWith(oldPathAsParent)).ToList())
                {
                    m_cachedDirectories.Remove(path);
                    m_cachedDirectories.Add(newPath + path.Substring(oldPath.Length));
                }
            }
        }

        public void RemoveCachedDirectory(string fullPath)
        {
            lock (m_cachedDirectories)
            {
                m_cachedDirectories.Remove(fullPath);
            }
        }

#endregion

#region Events enqueued to LocalFSEventQueue in reaction to file system modifications

        /// <summary>
        /// Change callback. Events are dropped in this order: null name, the client's own files,
        /// non-account items, and a one-shot change ignore, which the match consumes.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (e.Name == null)
                return;

            if (FilterApplicationEvents(e.Name))
                return;

            if (FilterNonAccountEvents(e.Name))
                return;

            lock (m_hsIgnoreChangePath)
                if (m_hsIgnoreChangePath.Remove(e.Name))
                    return;

            /* skip changed events for cached directories */
            if (m_fileWatchers.Contains(sender as FileSystemWatcher) && IsCachedDirectory(e.FullPath))
            {
                // A folder's write time changes when entries inside it change, and the file
                // watcher reports that too. The cache separates those reports from real file
                // changes.
                return;
            }

            /* log */
            logger.Debug("ENQUEUE: <Changed> " + e.Name);

            ChangedEvent chgEvent = new ChangedEvent();
            chgEvent.IsFolder = m_folderWatchers.Contains(sender as FileSystemWatcher);
            chgEvent.Path = e.Name;
            // ParentPath is empty for a top-level name.
            chgEvent.ParentPath = Path.GetDirectoryName(e.Name) ?? string.Empty;
            chgEvent.ItemName = Path.GetFileName(e.Name);

            LocalFSEventQueue.Instance.EnqueueChangeEvent(chgEvent);
        }

        /// <summary>
        /// Create callback. A folder is added to the cache before the ignore check, so a create the
        /// client registered to swallow still keeps the cache current.
        /// </summary>
        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            if (e.Name == null)
                return;

            if (FilterApplicationEvents(e.Name))
                return;

            if (FilterNonAccountEvents(e.Name))
                return;

            if (m_folderWatchers.Contains(sender as FileSystemWatcher))
            {
                AddCachedDirectory(e.FullPath);
            }

            lock (m_hsIgnoreCreatePath)
                if (m_hsIgnoreCreatePath.Remove(e.Name))
                    return;

            /* log */
            logger.Debug("ENQUEUE: <Created> " + e.Name);

            CreatedEvent createEvent = new CreatedEvent();
            createEvent.IsFolder = m_folderWatchers.Contains(sender as FileSystemWatcher);
            createEvent.Path = e.Name;
            createEvent.ParentPath = Path.GetDirectoryName(e.Name) ?? string.Empty;
            createEvent.ItemName = Path.GetFileName(e.Name);

            LocalFSEventQueue.Instance.EnqueueCreatedEvent(createEvent);
        }

        /// <summary>
        /// Delete callback. The folder cache is cleared only for deletes that are queued; a
        /// swallowed delete leaves that to AddDeleteIgnoreFilterAndUpdateDirCache.
        /// </summary>
        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            if (e.Name == null)
                return;

            if (FilterApplicationEvents(e.Name))
                return;

            if (FilterNonAccountEvents(e.Name))
                return;

            lock (m_hsIgnoreDeletePath)
                if (m_hsIgnoreDeletePath.Remove(e.Name))
                    return;

            /* log */
            logger.Debug("ENQUEUE: <Deleted> " + e.Name);

            bool isFolder = m_folderWatchers.Contains(sender as FileSystemWatcher);
            if (isFolder)
            {
                RemoveCachedDirectory(e.FullPath);
            }

            DeletedEvent deleteEvent = new DeletedEvent();
            deleteEvent.IsFolder = isFolder;
            deleteEvent.Path = e.Name;
            deleteEvent.ParentPath = Path.GetDirectoryName(e.Name) ?? string.Empty;
            deleteEvent.ItemName = Path.GetFileName(e.Name);

            LocalFSEventQueue.Instance.EnqueueDeleteEvent(deleteEvent);
        }

        /// <summary>
        /// Rename callback. The new name is filtered first. If the old name was one of the client's
        /// own files, the event is treated as a create. Account filtering lets an account-folder
        /// rename through via oldName. The one-shot rename ignore is keyed on the new name. A
        /// rename inside one folder becomes a RenamedEvent carrying the old path and old parent.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            if (e.Name == null)
                return;

            if (FilterApplicationEvents(e.Name))
                return;

            // Mono reports a finished download moved out of the database folder as a rename,
            // where Windows reports a create; it is handled as the create it is.
            if (FilterApplicationEvents(e.OldName))
            {
                OnFileCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, ((FileSystemWatcher)sender).Path, e.Name));
                return;
            }

            if (FilterNonAccountEvents(e.Name, e.OldName))
                return;

            lock (m_hsIgnoreRenamePath)
                if (m_hsIgnoreRenamePath.Remove(e.Name))
                    return;

            bool isFolder = m_folderWatchers.Contains(sender as FileSystemWatcher);

            // Mono reports a move into another folder as a rename, where Windows reports a delete
            // plus a create that the queue pairs into a move; it is handled as those two.
            if (Path.GetDirectoryName(e.OldName) != Path.GetDirectoryName(e.Name))
            {
                // The cache is moved once here. The synthetic delete and create then run through
                // the full callbacks, including their filters and ignore entries, and
                // EnqueueCreatedEvent can pair them into one move.
                if (isFolder)
                    ReplaceCachedDirectory(e.OldFullPath, e.FullPath);
                OnFileDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, ((FileSystemWatcher)sender).Path, e.OldName));
                OnFileCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, ((FileSystemWatcher)sender).Path, e.Name));
                return;
            }

            /* log */
            logger.Debug("ENQUEUE: <Renamed> " + e.OldName + " -> " + e.Name);

            if (isFolder)
            {
                ReplaceCachedDirectory(e.OldFullPath, e.FullPath);
            }

            /* create and queue rename (mv) event */
            string oldName = e.OldName ?? String.Empty;
            // A null OldName gives an empty old path and an empty old parent.
            string oldParentPath = Path.GetDirectoryName(oldName) ?? string.Empty;

            RenamedEvent renameEvent = new RenamedEvent(oldName, oldParentPath);
            renameEvent.IsFolder = isFolder;
            renameEvent.Path = e.Name;
            renameEvent.ParentPath = Path.GetDirectoryName(e.Name) ?? string.Empty;
            renameEvent.ItemName = Path.GetFileName(e.Name);

            LocalFSEventQueue.Instance.EnqueueRenameEvent(renameEvent);
        }

#endregion

        /// <summary>
        /// Turns each watcher off before disposing it, then forgets the monitored paths so
        /// StartMonitoringPath can add them again. The folder cache and the filters are kept.
        /// </summary>
        public void StopMonitoringAllPaths()
        {
            lock (m_monitoredPaths)
            {
                foreach (FileSystemWatcher watcher in m_fileWatchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                m_fileWatchers.Clear();

                foreach (FileSystemWatcher watcher in m_folderWatchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                m_folderWatchers.Clear();

                m_monitoredPaths.Clear();
            }
        }

        /// <summary>
        /// Adds a folder and every folder below it to the cache, depth first. A folder that cannot
        /// be listed, for example one removed meanwhile, is logged and treated as empty. A shutdown
        /// request stops the walk part way.
        /// </summary>
        public void PreCacheDirectories(string parentDir)
        {
            AddCachedDirectory(parentDir);

            string[] subDirs = new string[0];
            try {
                subDirs = Directory.GetDirectories(parentDir);
            } catch (Exception e) {
                logger.Error("Directory lost during pre-cache", e);
            }

            foreach (string subDir in subDirs)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                    return;

                AddCachedDirectory(subDir);
                PreCacheDirectories(subDir);
            }
        }

        /// <summary>
        /// Starts watching one folder, or the folder of a given file, together with its whole tree;
        /// a missing path is ignored. The cache is filled before the lock is taken, even when the
        /// path is already watched, and a second call for the same path then returns without new
        /// watchers. Shutdown is checked again inside the lock, so no watcher is created once
        /// shutdown has been requested.
        /// </summary>
        public void StartMonitoringPath(String directoryToMonitor)
        {
            if (ProcessUtils.IsApplicationShutdownRequested())
                return;

            // Recomputed on each call from the database folder name, lower-cased and followed by
            // the platform separator.
            DB_FOLDER_PATH_FILTER = DbAPI.DB_FOLDER_NAME.ToLower() + Path.DirectorySeparatorChar;

            /* is it a file? */
            if (File.Exists(directoryToMonitor))
            {
                directoryToMonitor = Path.GetDirectoryName(directoryToMonitor);
            }
            else if (!Directory.Exists(directoryToMonitor))
            {
                return;
            }

            if (directoryToMonitor == null)
                return;

            /* initialize cache */
            this.PreCacheDirectories(directoryToMonitor);

            /* monitor */
            lock (m_monitoredPaths)
            {
                if (m_monitoredPaths.Contains(directoryToMonitor))
                    return;

                if (ProcessUtils.IsApplicationShutdownRequested())
                    return;

                m_monitoredPaths.Add(directoryToMonitor);

                CreateFolderWatcher(directoryToMonitor);
                CreateFileWatcher(directoryToMonitor);
            }
        }
    }
}
