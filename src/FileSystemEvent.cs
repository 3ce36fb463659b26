/*
 * Defines file and folder events. A shared base holds the path, name and parent, the database-side
 * paths, conflict data, the related item and the last error. Created, changed and deleted kinds
 * build on it, and an abstract base for renames and moves adds the old path and parent plus an
 * optional database ID. Each concrete kind only reports its event type, and processing it does
 * nothing.
 */
using Norvinix.Dto;
using System;
using System.Collections.Generic;
using System.IO;

namespace Norvinix
{
    /* BASE EVENT CLASS */
    abstract class FileOrFolderEventBase : FSEventBase
    {
        protected FileOrFolderEventBase()
        {
        }


        public bool IsFolder { get; set; }
        public bool NestedItemsProcessed { get; set; }
        /// <summary>
        /// Path, ItemName and ParentPath start empty rather than null; PathDB and ParentPathDB have
        /// no initializer, so they stay null until set.
        /// </summary>
        public string Path { get; set; } = String.Empty;
        public String ItemName { get; set; } = String.Empty;

        public string ParentPath { get; set; } = String.Empty;
        public String PathDB { get; set; }
        public String ParentPathDB { get; set; }

        public ConflictInfo ConflictDetected { get; set; }

        public FileSystemItem RelatedItem { get; set; }

        public EventHandlingResultEnum? LastErrorStatus { get; set; }
        public long LastErrorMsgHash { get; set; }

        public bool IsHiddenFSItem { get; set; }
    }

    /* created event (derived) */
    class CreatedEvent : FileOrFolderEventBase
    {
        public CreatedEvent()
        {
        }

        public override void ProcessEvent()
        {

        }

        public override EEventType EventType
        {
            get {
                return EEventType.Created;
            }
        }
        
    }

    /* changed event (derived) */
    class ChangedEvent : FileOrFolderEventBase
    {
        public ChangedEvent()
        {
        }

        public override void ProcessEvent()
        {
        }

        public override EEventType EventType
        {
            get { return EEventType.Changed;}
        }
        
    }

    /* deleted event (derived) */
    class DeletedEvent : FileOrFolderEventBase
    {
        /// <summary>
        /// Every deleted event shares this one empty list as its default, so callers must assign a
        /// new list to DiscardedPendingEvents before adding items, or all other deleted events
        /// would see them too.
        /// </summary>
        static readonly List<FSEventBase> NO_EVENTS = new List<FSEventBase>(0);

        public DeletedEvent()
        {
        }

        public override void ProcessEvent()
        {
        }

        public override EEventType EventType
        {
            get {
                return EEventType.Deleted;
            }
        }

        public List<FSEventBase> DiscardedPendingEvents { get; set; } = NO_EVENTS;
        
    }

    /* renamed event (derived) */
    abstract class RenamedOrMovedEvent : FileOrFolderEventBase
    {
        protected RenamedOrMovedEvent(string oldPath, string oldParentPath)
        {
            OldPath = oldPath;
            OldParentPath = oldParentPath;
        }

        /// <summary>
        /// Nullable, so a missing database ID can be told apart from zero.
        /// </summary>
        public long? DbID { get; set; }
        public string OldPath { get; set; }
        public string OldParentPath { get; set; }
    }
}
