/*
 * Models a local or remote file or folder as a node in a tree linked through Parent. The
 * constructors build a local item from a given path, a remote file with a version, or a remote
 * folder; the remote ones derive a valid local name and append it to the parent's path. Deleted,
 * path-changed and sync-disabled read true when the item or any ancestor has the flag set. An item
 * can emit created, changed or deleted events, rename itself with a numeric suffix, and rebuild
 * its path after an ancestor moves.
 */
using System;
using Norvinix.Util;

namespace Norvinix.Dto
{
    class FileSystemItem
    {
        bool m_bIsDeleted;
        bool m_bPathChanged;
        bool m_bSyncDisabled;

        public FileSystemItem( bool isFile, string relativePath, string name, FileSystemItem parent )
        {
            IsFile = isFile;
            Path = relativePath;
            Name = name;
            Parent = parent;
        }

        /// <summary>
        /// Remote file: Name is RemoteName made valid for the file system, and Path is Name under
        /// the parent's Path, or Name alone when there is no parent.
        /// </summary>
        public FileSystemItem(string versionUid, string uid, string remoteName, FileSystemItem parent )
        {
            IsFile = true;

            RemoteVersion = versionUid;
            RemoteId = uid;
            RemoteName = remoteName;

            Name = NameUtils.ToValidFileName(remoteName);

            Parent = parent;
            
            if ( parent == null )
            {
                Path = Name;
            }
            else {
                Path = System.IO.Path.Combine( parent.Path, Name );
            }
        }

        /// <summary>
        /// Remote folder: builds the path the same way as the file constructor but applies the
        /// folder-name rule and sets no version.
        /// </summary>
        public FileSystemItem(string uid, string remoteName, FileSystemItem parent)
        {
            IsFile = false;

            RemoteId = uid;
            RemoteName = remoteName;

            Name = NameUtils.ToValidFolderName(remoteName);

            Parent = parent;

            if (parent == null)
            {
                Path = Name;
            }
            else
            {
                Path = System.IO.Path.Combine(parent.Path, Name);
            }
        }

        private void InitFileOrFolderEventBase( FileOrFolderEventBase evt )
        {
            evt.IsFolder = !IsFile;

            evt.Path = Path;
            // GetDirectoryName can return null, for example for a root path, so ParentPath falls
            // back to empty instead of null.
            evt.ParentPath = System.IO.Path.GetDirectoryName(Path) ?? "";

            evt.ItemName = Name;
            evt.RelatedItem = this;
        }

        public CreatedEvent ToCreatedEvent()
        {
            CreatedEvent evt = new CreatedEvent();

            InitFileOrFolderEventBase(evt);

            return evt;
        }

        public ChangedEvent ToChangedEvent()
        {
            ChangedEvent evt = new ChangedEvent();

            InitFileOrFolderEventBase(evt);

            return evt;
        }

        public DeletedEvent ToDeletedEvent()
        {
            DeletedEvent evt = new DeletedEvent();

            InitFileOrFolderEventBase(evt);

            return evt;
        }

        /// <summary>
        /// Rebuilds Name from RemoteName, putting _suffix before the last dot of a file:
        /// "report.pdf" with 2 becomes "report_2.pdf", "archive.tar.gz" becomes "archive.tar_2.gz",
        /// and "notes" becomes "notes_2". Path is recomputed, but PathChanged is not set, so
        /// children keep their old paths.
        /// </summary>
        public void GenerateNewUniqueName(int suffixIdx)
        {
            if ( IsFile )
            {
                string name = NameUtils.ToValidFileName(RemoteName);

                int idx = name.LastIndexOf('.');
                if (idx == -1)
                {
                    Name = name + "_" + suffixIdx.ToString();
                }
                else
                {
                    Name = name.Substring(0, idx) + "_" +  suffixIdx.ToString() + name.Substring(idx);
                }
            }
            else
            {
                Name = NameUtils.ToValidFolderName(RemoteName) + "_" + suffixIdx.ToString();
            }

            if (Parent == null)
            {
                Path = Name;
            }
            else
            {
                Path = System.IO.Path.Combine(Parent.Path, Name);
            }
        }

        /// <summary>
        /// Changes only Name; Path stays stale until RebuildPath runs.
        /// </summary>
        public void Rename(string newName)
        {
            Name = newName;
        }

        /// <summary>
        /// Recomputes Path from the parent, first rebuilding the parent when it or an ancestor is
        /// flagged, so a rename high in the tree reaches this item. Each rebuilt item clears its
        /// own flag on the way back.
        /// </summary>
        public void RebuildPath()
        {
            if (Parent == null)
            {
                Path = Name;
            }
            else
            {
                if (Parent.PathChanged)
                {
                    Parent.RebuildPath();
                }

                Path = System.IO.Path.Combine(Parent.Path, Name);
            }

            PathChanged = false;
        }

        public string Path { get; set; }
        public FileSystemItem Parent { get; set; }
        public string Name { get; private set; }
        public bool IsFile { get; private set; }
        /// <summary>
        /// True if this item or any ancestor is marked deleted. The setter touches only this item's
        /// own flag, so clearing it does not undelete a child of a deleted folder.
        /// </summary>
        public bool IsDeleted { 
            get { 
                if(m_bIsDeleted)
                {
                    return true;
                }

                if ( Parent == null )
                {
                    return false;
                }

                return Parent.IsDeleted;
            }

            set { 
                m_bIsDeleted = value;
            }
        }

        /// <summary>
        /// Inherited from ancestors in the same way as IsDeleted.
        /// </summary>
        public bool PathChanged
        {
            get
            {
                if (m_bPathChanged)
                {
                    return true;
                }

                if (Parent == null)
                {
                    return false;
                }

                return Parent.PathChanged;
            }

            set
            {
                m_bPathChanged = value;
            }
        }

        public bool SyncDisabled
        {
            get
            {
                if (m_bSyncDisabled)
                {
                    return true;
                }

                if (Parent == null)
                {
                    return false;
                }

                return Parent.SyncDisabled;
            }

            set
            {
                m_bSyncDisabled = value;
            }
        }

        public bool SyncLogNewVersion { get; set; }

        public long Id { get; set; }

        public long? StoredParentId { get; set; }

        public AccountInfo Account { get; set; } = AccountInfo.LocalFS;

        public bool IsAccountFolder { get; set; }

        public long RemotePermissions { get; set; }

        public string RemoteVersion { get; set; } = "";

        public string RemoteId { get; set; } = "";

        public string RemoteName { get; set; } = "";

        public string MD5 { get; set; }

        public string SHA256 { get; set; }

        public long? LastModifiedTSUnix { get; set; }

        /// <summary>
        /// Shallow copy: the clone shares the same Parent and Account objects, so later ancestor
        /// changes still show through its inherited flags and rebuilt paths.
        /// </summary>
        public FileSystemItem Clone()
        {
            return (FileSystemItem)this.MemberwiseClone();
        }
    }
}
