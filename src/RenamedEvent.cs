/*
 * Rename and move events keep the old path and parent through the shared base. A rename may take
 * an explicit timestamp, and a move can be built from a delete and create pair.
 */
using Norvinix.Dto;
using System;
using System.IO;

namespace Norvinix
{
    class RenamedEvent : RenamedOrMovedEvent
    {
        public RenamedEvent(string oldPath, string oldParentPath) : base(oldPath, oldParentPath)
        {
        }

        public RenamedEvent(string oldPath, string oldParentPath, DateTime timestamp) : base(oldPath, oldParentPath)
        {
            Timestamp = timestamp;
        }

        public override void ProcessEvent()
        {
        }

        public override EEventType EventType
        {
            get {
                return EEventType.Renamed;
            }
        }
        
    }

    /* MOVED EVENT */
    class MovedEvent : RenamedOrMovedEvent
    {
        /* constructor */
        public MovedEvent(string oldPath, string oldParentPath, DateTime timestamp) : base(oldPath, oldParentPath)
        {
            Timestamp = timestamp;
        }

        /// <summary>
        /// The name, folder flag, nested state, timestamp and old location come from the delete,
        /// and the new location comes from the create: deleting a/x then creating b/x gives a move
        /// from a/x to b/x.
        /// </summary>
        public MovedEvent(DeletedEvent deleted, CreatedEvent created) : base(deleted.Path, deleted.ParentPath)
        {
            IsFolder = deleted.IsFolder;
            NestedItemsProcessed = deleted.NestedItemsProcessed;
            Timestamp = deleted.Timestamp;
            ItemName = deleted.ItemName;

            Path = created.Path;
            ParentPath = created.ParentPath;
        }

        
        public override void ProcessEvent()
        {
        }

        public override EEventType EventType
        {
            get { return EEventType.Moved; }
        }
        
    }
}
