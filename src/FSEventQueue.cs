/*
 * Buffers file and folder events in a FIFO linked list, folds redundant ones together as they
 * arrive, and hands them one at a time to a single worker thread that passes each to
 * MainEventExecutor. Producers call the typed Enqueue methods. These first let ResolveConflicts
 * mark clashes with the opposite queue, then rewrite the list under a lock on m_eventQueue and set
 * m_queueLock when the list goes from empty to non-empty. The worker waits in DequeueEventBlocking
 * until the head event is old enough, settles conflicts with the user or the other queue's worker,
 * and reschedules IO and offline failures. AbortEventProcessing ends the worker through ExitEvent.
 */
using log4net;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Norvinix.Dto;
using Norvinix.Util;

namespace Norvinix
{
    /// <summary>
    /// FIFO Producer-Consumer queue. Using ManualResetEvent as the syncronization trigger instead of calling Pulse with the
    /// primary location to synchronize this is solely to prevent race conditions where the thread is about to enter waiting state
    /// and in the meantime Pulse signal was issued. ManualResetEvent supports pre-signaling.
    /// </summary>
    abstract class FSEventQueue
    {
        private ManualResetEvent m_exitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Signals the worker thread that the queue needs attention
        /// </summary>
        private ManualResetEvent m_queueLock = new ManualResetEvent(false);

        /// <summary>
        /// Sempahore used when the queue processing has been successfully paused 
        /// </summary>
        private ManualResetEvent m_pauseAck = new ManualResetEvent(false);

        /// <summary>
        /// Internal linked list of file/folder events
        /// </summary>
        private LinkedList<FSEventBase> m_eventQueue = new LinkedList<FSEventBase>();

        /// <summary>
        /// True if the event queue processing is paused.
        /// </summary>
        private bool m_bPaused;

        /// <summary>
        /// Worker thread handling the event queues
        /// </summary>
        private Thread m_eventProcessingThread;

        /// <summary>
        /// True once the event processing has been aborted
        /// </summary>
        private bool m_bIsTerminated;

        /// <summary>
        /// Static, so one lock is shared by every queue instance. ResolveConflicts holds it while
        /// it reads the opposite queue, so no two producers check conflicts at the same time, even
        /// when they feed different queues.
        /// </summary>
        private static object CONFLICT_RESOLUTION_LOCK = new object();

        /// <summary>
        /// Gets the paused flag.
        /// </summary>
        public bool IsPaused { get { return m_bPaused; } }

        /// <summary>
        /// True if the event queue holds events
        /// </summary>
        public bool HasPendingEvents()
        {
            // Reads Count without taking the queue lock, so the answer can change before the
            // caller acts on it.
            return m_eventQueue.Count > 0;
        }
        
        /// <summary>
        /// Gets the number of queued events
        /// </summary>
        public int EventCount
        {
            get
            {
                // After AbortEventProcessing the list still holds ExitEvent until the worker
                // clears it, so a terminated queue reports zero instead of counting that marker.
                if (m_bIsTerminated) return 0;

                return m_eventQueue.Count;
            }
        }

        public bool IsProcessingEvents()
        {
            // WaitOne(0) only tests the ManualResetEvent and leaves it set, so this check does not
            // take away the worker's wake-up. The signal stays set after the worker takes the last
            // event, until the worker next loops and finds the list empty, so an event that is
            // being handled right now still counts as processing.
            return m_eventQueue.Count > 0 || m_queueLock.WaitOne(0, false);
        }

        public void EnqueueEvent(FSEventBase e)
        {
            lock (m_eventQueue)
            {
                // Count is read before adding, so only the step from empty to non-empty sets the
                // signal. While the list is non-empty the worker has not reset it, because it
                // resets only on finding the list empty or the queue paused. A paused queue is
                // woken later by PauseEventProcessing(false).
                int iLength = m_eventQueue.Count;
                m_eventQueue.AddLast(e);
                if (iLength == 0 && !m_bPaused)
                {
                    //trigger worker thread
                    m_queueLock.Set();
                }
            }

            try
            {
                // Exceptions from the status handler are swallowed, so a display failure cannot
                // undo or interrupt an enqueue that has already happened.
                if (StatusEventHandler != null)
                {
                    StatusEventHandler.UpdatePendingCount();
                }
            }
            catch { }
        }

        /// <summary>
        /// Queues a create, first trying to pair it with a queued delete of an item that has the
        /// same name in the same account folder. If the paths match, the pair becomes a
        /// ChangedEvent; otherwise it becomes a MovedEvent. For example, a queued delete of
        /// Work\a\x.txt followed by a create of Work\b\x.txt leaves one MovedEvent and no delete,
        /// provided both paths resolve to the same account prefix.
        /// </summary>
        public void EnqueueCreatedEvent(CreatedEvent ce)
        {
            ResolveConflicts(ce);

            lock (m_eventQueue)
            {

                //filter DELETE->CREATE operations as MOVED to avoid deleting the entire folder first
                FileOrFolderEventBase newEvt = ce;
                int iLength = m_eventQueue.Count;
                // The storage root gets a trailing separator, with either slash style accepted,
                // before it is passed to both prefix lookups below.
                string storagePath = LocalConfiguration.Settings.LocalStoragePath;
                if (!storagePath.EndsWith(@"\") && !storagePath.EndsWith("/"))
                {
                    storagePath = storagePath + System.IO.Path.DirectorySeparatorChar.ToString();
                }
                var matchingAccountPrefix = NameUtils.GetAccountFolderPrefix_LowerInvariant(ce.Path, storagePath);

                // An empty prefix turns pairing off, because every candidate test below requires
                // bCheckPrefix.
                bool bCheckPrefix = matchingAccountPrefix.Length > 0;

                // True when no directory separator appears in the path at or after the prefix's
                // length. Such a create is never paired and stays a plain create.
                var bInAccountFolderRoot = bCheckPrefix && ce.Path.IndexOf(System.IO.Path.DirectorySeparatorChar, matchingAccountPrefix.Length) < 0;
                
                // A candidate delete needs the same ItemName as the create and the same account
                // prefix, worked out from the same storage root.
                var possibleMvOperations = m_eventQueue.OfType<DeletedEvent>().Where(de => de.ItemName == ce.ItemName && bCheckPrefix &&
                    matchingAccountPrefix.Equals(NameUtils.GetAccountFolderPrefix_LowerInvariant(de.Path, storagePath)) && !bInAccountFolderRoot).ToList();

                // Two or more candidates make the source ambiguous, so nothing is paired and all
                // of those deletes stay queued.
                if (possibleMvOperations.Count > 1)
                {
                    Logger.Info($"FILTER: multiple delete operations found for an item, leaving create unmodified: " + ce.Path);
                }
                else if (possibleMvOperations.Any())
                {
                    var originalDeleteEvent = possibleMvOperations.First();

                    // The paired delete is removed in both branches; only the replacement event
                    // built from it is queued.
                    m_eventQueue.Remove(originalDeleteEvent);

                    // The same path means the item was deleted and then created again in place.
                    // That is queued as a change of the item, not as a move.
                    if (originalDeleteEvent.Path == ce.Path)
                    {
                        Logger.Info($"FILTER: delete/create operation detected, switching to UNDO(changed): " + ce.Path);

                        newEvt = new ChangedEvent()
                        {
                            IsFolder = newEvt.IsFolder,
                            Path = newEvt.Path,
                            ParentPath = newEvt.ParentPath,
                            ItemName = newEvt.ItemName
                        };
                    }
                    else
                    {
                        Logger.Info($"FILTER: delete/create operation detected, switching to MOVED: '{originalDeleteEvent.Path}'->'{ce.Path}'");

                        // Events that EnqueueDeleteEvent dropped when the delete arrived are put
                        // back at the end of the queue, because the item now lives on under its
                        // new path.
                        if (originalDeleteEvent.DiscardedPendingEvents.Any())
                        {
                            Logger.Info($"FILTER: re-adding {originalDeleteEvent.DiscardedPendingEvents.Count} previously discarded events to queue...");
                            foreach (var discarded in originalDeleteEvent.DiscardedPendingEvents)
                            {
                                m_eventQueue.AddLast(discarded);
                            }
                        }

                        // For a folder, queued events under the old folder path are rewritten to
                        // the new one. This covers any non-delete whose parent is the old folder
                        // itself, and any event, deletes included, deeper below it. The prefix
                        // ends with a separator, so a sibling such as old2 does not match a folder
                        // named old.
                        if (ce.IsFolder)
                        {
                            //due to the fact that the Windows OS does not provide event ordering,
                            //it is possible that item/folder events were added to the event
                            //queue prior to the Moved/Renamed event being received.   
                            var pathPrefix = originalDeleteEvent.Path + System.IO.Path.DirectorySeparatorChar.ToString();
                            var remainingEvts = m_eventQueue.OfType<FileOrFolderEventBase>().Where(evt =>
                            (evt.EventType != EEventType.Deleted && evt.ParentPath == originalDeleteEvent.Path) ||
                            evt.ParentPath.StartsWith(pathPrefix));

                            if (remainingEvts.Any())
                            {
                                Logger.Info($"FILTER: there are {remainingEvts.Count()} previously enqueued items that require to path update because it has changed");
                                foreach (FileOrFolderEventBase child in remainingEvts)
                                {
                                    UpdateEventPathsOnMovedRenamedParent(child, originalDeleteEvent, ce);
                                }
                            }
                        }

                        // The MovedEvent is built from both the delete and the create, and it is
                        // queued below in place of the create.
                        newEvt = new MovedEvent(originalDeleteEvent, ce);

                    }
                }

                // It is added after any discarded events that were put back, so those are handed
                // out before the move.
                m_eventQueue.AddLast(newEvt);

                // iLength was read before the delete was removed. A queue that held only the
                // paired delete therefore counts as non-empty here, and the signal, already set
                // for that delete, is not set again.
                if (iLength == 0 && !m_bPaused)
                {
                    //trigger worker thread
                    m_queueLock.Set();
                }
            }

            try
            {
                if (StatusEventHandler != null)
                {
                    StatusEventHandler.UpdatePendingCount();
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves one queued event under a renamed or moved folder, first copying its current paths
        /// into PathDB and ParentPathDB. With old folder A\old and new folder A\new, an event at
        /// A\old\sub\f.txt with parent A\old\sub becomes A\new\sub\f.txt with parent A\new\sub. A
        /// direct child's parent, A\old, is not longer than the old path, so it is simply set to
        /// A\new.
        /// </summary>
        protected static void UpdateEventPathsOnMovedRenamedParent(FileOrFolderEventBase created, DeletedEvent oldParent, CreatedEvent newParent)
        {
            created.ParentPathDB = created.ParentPath;
            created.PathDB = created.Path;

            if (created.ParentPath.Length > oldParent.Path.Length)
            {
                created.ParentPath = newParent.Path + created.ParentPath.Substring(oldParent.Path.Length);
            }
            else
            {
                created.ParentPath = newParent.Path;
            }

            created.Path = newParent.Path + created.Path.Substring(oldParent.Path.Length);
        }

        /// <summary>
        /// Queues a change unless a queued event already covers it. For files, three checks run in
        /// order: a queued create or delete whose parent is this path, a queued create of this same
        /// path, and a queued change of this same path. The last of these is replaced, so only the
        /// newest change stays. Folder changes skip all three checks and are always appended.
        /// </summary>
        public void EnqueueChangeEvent(ChangedEvent e)
        {
            ResolveConflicts(e);

            lock (m_eventQueue)
            {
                int iBeforeCount = m_eventQueue.Count;

                if (!e.IsFolder)
                {
                    // Matches a queued create or delete whose ParentPath equals this change's
                    // Path. The change is then logged and dropped.
                    FSEventBase movedOrNewEvent = m_eventQueue.FirstOrDefault(evt => 
                    (evt.EventType == EEventType.Created || evt.EventType == EEventType.Deleted) && ((evt as FileOrFolderEventBase)?.ParentPath == e.Path));

                    if (movedOrNewEvent != null)
                    {
                        CreatedEvent created = movedOrNewEvent as CreatedEvent;
                        DeletedEvent deleted = movedOrNewEvent as DeletedEvent;

                        var parentPath = created?.Path ?? (deleted?.Path ?? "<unresolved>");

                        Logger.Info($"FILTER: Ignoring changed event {e.Path} for parent folder  {parentPath}");

                        // Returning here, and at the next check, skips the pending-count update at
                        // the end of the method.
                        return;
                    }

                    // A change after a pending create of the same path is dropped, since the
                    // create covers the content.
                    CreatedEvent parentNew = m_eventQueue.FirstOrDefault(evt => (evt as CreatedEvent)?.Path == e.Path) as CreatedEvent;

                    if (parentNew != null)
                    {
                        Logger.Info($"FILTER: Ignoring change event {e.Path} after create event {parentNew.Path} ");

                        return;
                    }

                    // Only the newest change per path is kept. The older change is removed, and
                    // the current one is added at the end.
                    ChangedEvent previousSameFilePath = m_eventQueue.FirstOrDefault(evt => (evt as ChangedEvent)?.Path == e.Path) as ChangedEvent;

                    if (previousSameFilePath != null)
                    {
                        m_eventQueue.Remove(previousSameFilePath);

                        Logger.Info($"FILTER: Removing previous change {e.Path} event replacing with current {previousSameFilePath.Path}");
                    }
                }

                // iBeforeCount was read before any replaced change was removed, so replacing the
                // only queued change does not count as the step from empty to non-empty.
                m_eventQueue.AddLast(e);
                if (iBeforeCount == 0 && !m_bPaused)
                {
                    //trigger worker thread
                    m_queueLock.Set();
                }
            }

            try
            {
                if (StatusEventHandler != null)
                {
                    StatusEventHandler.UpdatePendingCount();
                }
            }
            catch { }
        }

        /// <summary>
        /// Queues a rename, unless a create of the old path is still queued. In that case the
        /// create is retargeted to the new path and name, so one create with the final name stays
        /// queued and no rename is added. Returning in that case skips the pending-count update.
        /// </summary>
        public void EnqueueRenameEvent(RenamedEvent e)
        {
            ResolveConflicts(e);

            lock (m_eventQueue)
            {
                int iBeforeCount = m_eventQueue.Count;

                CreatedEvent pendingCreation = m_eventQueue.FirstOrDefault(evt => (evt as CreatedEvent)?.Path == e.OldPath) as CreatedEvent;

                if (pendingCreation != null)
                {
                    pendingCreation.Path = e.Path;
                    pendingCreation.ItemName = e.ItemName;

                    Logger.Info($"FILTER: Updating created event for renamed file/folder: " + e.Path);

                    return;
                }
                else
                {
                    m_eventQueue.AddLast(e);
                    if (iBeforeCount == 0 && !m_bPaused)
                    {
                        //trigger worker thread
                        m_queueLock.Set();
                    }
                }
            }

            try
            {
                if (StatusEventHandler != null)
                {
                    StatusEventHandler.UpdatePendingCount();
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes from the queue, and also from the given list, each listed event that is still
        /// queued.
        /// </summary>
        private void RemoveItemsFromQueue(List<FSEventBase> itemsToRemove)
        {
            RemoveItemsFromQueue(itemsToRemove, false);
        }

        /// <summary>
        /// Walks the queue once and saves Next before any removal, so unlinking the current node
        /// does not end the walk. With keepItems the matching runs on a copy, so the caller's list
        /// still names every removed event afterwards. Each list entry removes at most one queue
        /// entry. Callers hold the lock on m_eventQueue; this method takes no lock itself.
        /// </summary>
        private void RemoveItemsFromQueue(List<FSEventBase> itemsToRemove, bool keepItems)
        {
            var llNode = m_eventQueue.First;

            List<FSEventBase> itemsToRemoveUpdated = keepItems ? new List<FSEventBase>(itemsToRemove) : itemsToRemove;

            while (llNode != null)
            {
                var nextNode = llNode.Next;
                var evt = llNode.Value;
                if (itemsToRemoveUpdated.Contains(evt))
                {
                    m_eventQueue.Remove(evt);
                    itemsToRemoveUpdated.Remove(evt);
                }
                llNode = nextNode;
            }
        }

        /// <summary>
        /// Blocks the thread until new entry in the queue or the queue processing is resumed from the paused state
        /// returns null on pause or from TryDequeueEvent in case that an exit event has been received
        /// Thread.Intterupt exceptions are not handled on purpose to exit the thread inthe middle of Thread.Sleep
        /// </summary>
        public FSEventBase DequeueEventBlocking(long minAgeMS)
        {
            FSEventBase ret = null;
            // Infinite at first: the worker sleeps until a producer, PauseEventProcessing or
            // AbortEventProcessing sets m_queueLock.
            long waitDelayMS = Timeout.Infinite;

            //continue until we find a file/folder event which has aged - sleep if needed
            while (m_queueLock.WaitOne((int)waitDelayMS, false))
            {
                lock (m_eventQueue)
                {
                    // An empty or paused queue resets the signal, so the next wait blocks until a
                    // producer, a resume or an abort sets it again. When paused, it first sets
                    // m_pauseAck, which releases a PauseEventProcessing caller waiting for the
                    // worker to stop between events.
                    if (m_eventQueue.Count == 0 || m_bPaused)
                    {
                        if (m_bPaused)
                        {
                            m_pauseAck.Set();
                        }
                        m_queueLock.Reset();
                        // The wait then lasts until the signal is set again, so a head event still
                        // too young when the pause came is not handed out when the wait expires.
                        waitDelayMS = Timeout.Infinite;
                        continue;
                    }

                    ret = m_eventQueue.First.Value;
                    if (ret == null)
                    {
                        waitDelayMS = Timeout.Infinite;
                        continue;
                    }
                    // ExitEvent is compared by reference with its single instance. The queue is
                    // emptied, and the null return ends EventHandlerProc's loop.
                    if (ret == ExitEvent.Instance)
                    {
                        m_eventQueue.Clear();
                        return null; //signal exit
                    }

                    // Events are handed out only once they are at least minAgeMS old, counted from
                    // their UTC Timestamp. With minAgeMS 2000 and a head event 500 ms old,
                    // waitDelayMS becomes 1500. An event rescheduled 30 s into the future has a
                    // negative age until that timestamp passes.
                    long ageMS = (long)((DateTime.UtcNow - ret.Timestamp).TotalMilliseconds);
                    if (ageMS >= minAgeMS)
                    {
                        // Only the head is ever tested, so order stays strictly FIFO. An old event
                        // queued behind a young one waits until the young one has aged.
                        m_eventQueue.RemoveFirst();
                        return ret;
                    }
                    else
                    {
                        //sleep for the remainder of the current item age
                        waitDelayMS = minAgeMS - ageMS;
                    }

                }
            }

            return ret; //signal pause
        }

        /// <summary>
        /// Queues a delete after folding it together with queued events. Events for the same path
        /// are removed; if the oldest of them is a create, the two cancel out and nothing is
        /// queued. Pending renames or moves are followed back to events for the same item name. A
        /// file replaced through a rename becomes one change. Any other removed events are kept on
        /// the delete as DiscardedPendingEvents. Deletes of children are dropped, and the delete
        /// itself is dropped when a delete of an ancestor is queued.
        /// </summary>
        public void EnqueueDeleteEvent(DeletedEvent e)
        {
            ResolveConflicts(e);

            lock (m_eventQueue)
            {
                int iBeforeCount = m_eventQueue.Count;

                // Matched by exact Path against every queued file or folder event, in queue order,
                // so relatedOperations[0] is the oldest.
                var relatedOperations = m_eventQueue.Where(evt => (evt as FileOrFolderEventBase)?.Path == e.Path).ToList();

                if (relatedOperations.Any())
                {
                    Logger.Info($"FILTER: Processing {relatedOperations.Count} related pending operations for DELETE operation: {e.Path}");
                }
                else
                {
                    Logger.Info($"FILTER: Pending DELETE has no other direct operations for: " + e.Path);
                }

                // keepItems leaves the list intact, because its contents decide the branches
                // below.
                RemoveItemsFromQueue(relatedOperations, true);

                // Only the oldest related event is tested. When it is a create, all related events
                // have already left the queue and the delete is not queued either.
                if (relatedOperations.Any() && relatedOperations[0] is CreatedEvent created)
                {
                    Logger.Info($"FILTER: Detected pending create operation for deleted file: " + created.Path + " -> " + e.Path);

                    RemoveItemsFromQueue(relatedOperations);
                    return;
                }

                if (relatedOperations.Count > 0)
                {
                    // Each round collects the queued events with the deleted item's name, removes
                    // them from the queue and puts them in front of the events found so far. The
                    // round repeats while the first collected event is still a rename or move, and
                    // it stops when no queued event with that name is left.
                    while (relatedOperations.Count > 0 && relatedOperations[0] is RenamedOrMovedEvent rom)
                    {
                        Logger.Info($"FILTER: Detected pending rename/move operation for deleted file: " + rom.OldPath + " -> " + e.Path);

                        var relatedToRenamed = m_eventQueue.Where(evt => (evt as FileOrFolderEventBase)?.ItemName == e.ItemName).ToList();

                        if (relatedToRenamed.Count == 0)
                        {
                            break;
                        }

                        RemoveItemsFromQueue(relatedToRenamed, true);

                        for (int i = 0; i < relatedOperations.Count; i++)
                        {
                            relatedToRenamed.Add(relatedOperations[i]);
                        }

                        relatedOperations = relatedToRenamed;
                    }

                    if (relatedOperations.Count > 0)
                    {
                        // A single related rename of a file, whose old path still has a queued
                        // create: that create is swapped for a change of the created path. Neither
                        // the rename, removed above, nor this delete is queued.
                        if(!e.IsFolder && relatedOperations.Count == 1 && relatedOperations[0] is RenamedOrMovedEvent rename)
                        {
                            var fileCreation = m_eventQueue.FirstOrDefault(evt => (evt as CreatedEvent)?.Path == rename.OldPath) as CreatedEvent;

                            if (fileCreation != null)
                            {
                                m_eventQueue.Remove(fileCreation);

                                var changed = new ChangedEvent()
                                {
                                    IsFolder = false,
                                    Path = fileCreation.Path,
                                    ParentPath = fileCreation.ParentPath,
                                    ItemName = fileCreation.ItemName
                                };

                                Logger.Info($"FILTER{e.GetHashCode()}: Found file REPLACE by RENAME sequence, removing RENAME->DELETE(old) : {e.Path}");
                                Logger.Info($"FILTER{e.GetHashCode()}: and CREATE(+RENAME)(new) event for: {fileCreation.Path}");
                                Logger.Info($"FILTER{e.GetHashCode()}: inserting CHANGE event instead: {fileCreation.Path}");
                                
                                m_eventQueue.AddLast(changed);
                                // iBeforeCount predates the removals above, so the signal is set
                                // only when the queue was empty on entry.
                                if (iBeforeCount == 0 && !m_bPaused)
                                {
                                    //trigger worker thread
                                    m_queueLock.Set();
                                }

                                return;
                            }
                        }

                        Logger.Info($"FILTER: Saving pending {relatedOperations.Count} pending operations for deleted file: {e.Path}");

                        // Kept on the delete so that EnqueueCreatedEvent can add them back if a
                        // create with the same name later turns this delete into a move.
                        e.DiscardedPendingEvents = relatedOperations;
                    }
                }

                // Deletes queued directly inside this path are dropped, since this delete covers
                // them. Only direct children match, by ParentPath equality.
                var relatedChildOperations = m_eventQueue.OfType<DeletedEvent>().Where(evt => evt.ParentPath == e.Path).ToList<FSEventBase>();

                if (relatedChildOperations.Count > 0)
                {
                    Logger.Info($"FILTER: Removing {relatedChildOperations.Count} child delete events for renamed folder: {e.Path}");

                    RemoveItemsFromQueue(relatedChildOperations);
                }


                DeletedEvent parentEvent = null;

                // Walks up from the parent one GetDirectoryName step at a time, looking for a
                // queued delete of an ancestor; a hit drops this delete. For Work\a\b\x.txt it
                // checks Work\a\b, then Work\a, and so on. It stops at null or once the path is no
                // longer than the account prefix.
                var currentParentPath = e.ParentPath;

                bool bParentPathFound = false;

                var accountFolderPrefix = NameUtils.GetAccountFolderPrefix(currentParentPath, LocalConfiguration.Settings.LocalStoragePath);

                while (!bParentPathFound && currentParentPath != null && accountFolderPrefix.Length < currentParentPath.Length)
                {
                    parentEvent = m_eventQueue.OfType<DeletedEvent>().FirstOrDefault(evt => evt.Path == currentParentPath);

                    if (parentEvent != null)
                    {
                        Logger.Info($"FILTER: Removing child delete event {e.Path} for parent folder: {parentEvent.Path}");

                        bParentPathFound = true;
                        
                    }
                    else
                    {
                        currentParentPath = Path.GetDirectoryName(currentParentPath);
                    }
                }

                if (bParentPathFound)
                {
                    // A covered delete returns without being queued and without the pending-count
                    // update.
                    return;
                }

                m_eventQueue.AddLast(e);
                if (iBeforeCount == 0 && !m_bPaused)
                {
                    //trigger worker thread
                    m_queueLock.Set();
                }
            }

            try
            {
                if (StatusEventHandler != null)
                {
                    StatusEventHandler.UpdatePendingCount();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the event processing thread with the given event handler
        /// </summary>
        public void StartEventProcessing()
        {
            // Locks on the instance so two callers cannot both start a worker. While the thread
            // field is set, later calls do nothing.
            lock (this)
            {
                if (m_eventProcessingThread == null)
                {
                    m_eventProcessingThread = new Thread(EventHandlerProc);
                    m_eventProcessingThread.Start();
                }
            }
        }

        /// <summary>
        /// Pausing with bWaitForAck blocks the caller until the worker has finished its current
        /// event and come back to the queue. The ack is reset and the signal set, so the worker
        /// wakes, sees the flag and sets the ack. Resuming sets the signal only when events are
        /// waiting; an empty queue is woken by the next enqueue.
        /// </summary>
        public void PauseEventProcessing(bool bIsPaused, bool bWaitForAck)
        {
            lock (m_eventQueue)
            {
                m_bPaused = bIsPaused;
                if (!bIsPaused && m_eventQueue.Count > 0)
                {
                    //trigger worker thread if the queue is not empty
                    m_queueLock.Set();
                }
                else if (bIsPaused && bWaitForAck)
                {
                    // Reset inside the lock and before the signal, so an ack left over from an
                    // earlier pause cannot release this caller early.
                    m_pauseAck.Reset();
                    m_queueLock.Set();

                }
            }

            //wait until we handle any current event
            if (bIsPaused && bWaitForAck)
            {
                // Waited on outside the lock, because the worker needs that lock to reach the
                // point where it sets the ack.
                m_pauseAck.WaitOne();
            }
        }

        /// <summary>
        /// Signals queue processing thread to exit and clears the queue.
        /// </summary>
        public void AbortEventProcessing()
        {
            // Clears pending events and lifts any pause, so the worker does not reset the signal
            // and go back to sleep. ExitEvent is queued only on the first call, which then sets
            // m_bIsTerminated. The signal wakes the worker to find ExitEvent.
            // MainEventExecutor.Shutdown runs while the queue lock is held.
            lock (m_eventQueue)
            {
                m_eventQueue.Clear();
                m_bPaused = false;

                if (!m_bIsTerminated)
                {
                    m_eventQueue.AddLast(ExitEvent.Instance);
                    // Clearing the field lets a later StartEventProcessing call create a new
                    // thread.
                    m_eventProcessingThread = null;
                }
                //signal worker thread  
                m_queueLock.Set();
                if (MainEventExecutor != null)
                {
                    MainEventExecutor.Shutdown();
                }

                m_bIsTerminated = true;
            }
        }

        abstract protected log4net.ILog Logger { get; }

        /// <summary>
        /// ResolveConflicts checks each new event against the queue this returns.
        /// </summary>
        abstract protected FSEventQueue OppositeQueue { get; }

        /// <summary>
        /// Receives pending-count updates, recent actions, tray notifications and conflict dialogs.
        /// </summary>
        public IStatusEventHandler StatusEventHandler { get; set; }

        /// <summary>
        /// Executes each dequeued file or folder event and receives error events.
        /// AbortEventProcessing shuts it down.
        /// </summary>
        public IFileSystemEventHandler MainEventExecutor { get; set; }

        /// <summary>
        /// Worker loop. It takes each event once it has aged LocalEventDelay ms and dispatches it,
        /// until DequeueEventBlocking returns null on ExitEvent. A file or folder event goes
        /// through nested-folder expansion and conflict or cross-account checks, then
        /// MainEventExecutor; the result decides whether it is retried or reported. Error events
        /// are reported and forwarded. Every iteration, including each early continue, ends by
        /// updating the pending count.
        /// </summary>
        private void EventHandlerProc()
        {
            Logger.Info("EventHandlerProc() started.");
            FSEventBase evt;
            // Both settings are read once when the thread starts, so later changes take effect
            // only on a new worker thread.
            long eventDelayMS = LocalConfiguration.Settings.LocalEventDelay;

            bool bPopupEvents = LocalConfiguration.Settings.AllExcAsNotifications;

            while ((evt = DequeueEventBlocking(eventDelayMS)) != null)
            {
                try
                {
                    FileOrFolderEventBase fileEvent = evt as FileOrFolderEventBase;
                    // Read once, so every use for this event sees the same executor even if the
                    // property is replaced meanwhile.
                    var evtHndlr = MainEventExecutor;

                    if (fileEvent != null && evtHndlr != null)
                    {
                        string fileTarget = fileEvent.Path, fileSource = "";
                        if (fileEvent is RenamedOrMovedEvent)
                        {
                            fileSource = ", previously '" + (fileEvent as RenamedOrMovedEvent).OldPath + "'";
                        }

                        Logger.Debug($"HANDLING: <{evt.EventType}> '{fileTarget}'{fileSource}");

                        var extraSubfolderOrFiles = new LinkedList<FileSystemItem>();
                        // A new folder can arrive without events for its contents. If no creates
                        // for its contents are queued, the folder is scanned on disk and its
                        // contents are queued as creates at the front, so they are handled next.
                        // NestedItemsProcessed is set first, so a retried folder is not scanned
                        // again.
                        if (fileEvent.EventType == EEventType.Created && fileEvent.IsFolder && !fileEvent.NestedItemsProcessed)
                        {
                            fileEvent.NestedItemsProcessed = true;

                            Logger.Debug("HANDLING: Checking if \'CREATED\' folder event is followed by nested events or they need to be manually added");

                            //look in the event queue to see if there are other file events for this directory and before adding preceding events
                            string currentDirectoryPath = fileEvent.Path + System.IO.Path.DirectorySeparatorChar;

                            List<FSEventBase> pendingCreationEvents;

                            lock (m_eventQueue)
                            {
                                // Matches queued creates anywhere below this folder: direct
                                // children by ParentPath equality, deeper items by the
                                // separator-terminated prefix.
                                pendingCreationEvents = m_eventQueue.Where(evt => evt.EventType == EEventType.Created
                                && ((evt as FileOrFolderEventBase).ParentPath.StartsWith(currentDirectoryPath) || (evt as FileOrFolderEventBase).ParentPath == fileEvent.Path)
                                ).ToList();
                            }                        

                            if (pendingCreationEvents.Count == 0)
                            {
                                Logger.Debug($"HANDLING: No nested pending \'CREATED\' events detected, scanning manually");

                                var rootPath = LocalConfiguration.Settings.LocalStoragePath;

                                var parentRef = new FileSystemItem(false, fileEvent.Path, fileEvent.ItemName, null);

                                // rootPath is combined with the relative event path to give the
                                // directory on disk that is scanned.
                                FileSystemScanner.GetFileSystemItems(extraSubfolderOrFiles, rootPath, Path.Combine(rootPath, fileEvent.Path), parentRef);

                                if (extraSubfolderOrFiles.Count > 0)
                                {
                                    Logger.Debug($"HANDLING: {extraSubfolderOrFiles.Count} found on disk, adding corresponding \'CREATED\' events the front of the queue");

                                    lock (m_eventQueue)
                                    {
                                        // Walking from the last item and adding each at the front
                                        // leaves them at the head in the scanner's order. Each
                                        // takes the folder's Timestamp, which has already aged, so
                                        // none of them waits for the delay again.
                                        var node = extraSubfolderOrFiles.Last;

                                        while (node != null)
                                        {
                                            CreatedEvent newEvt = node.Value.ToCreatedEvent();
                                            newEvt.Timestamp = fileEvent.Timestamp;

                                            m_eventQueue.AddFirst(newEvt);

                                            node = node.Previous;
                                        }
                                    }

                                }
                                else
                                {
                                    Logger.Debug($"HANDLING: No nested folder contents found on disk");
                                }
                            }
                            else
                            {
                                Logger.Debug($"HANDLING: {pendingCreationEvents.Count} pending nested 'CREATED' events detected, skipping manual scan");
                            }
                        }

                        // A conflict links this event with one in the other queue through a shared
                        // ConflictInfo. The primary event's worker decides the option and sets
                        // ConflictResolvedEvt, and the other worker blocks on it. When both sides
                        // deleted, the events are skipped. When both sides created, the remote one
                        // is kept. Anything else goes to the user.
                        if (fileEvent.ConflictDetected != null)
                        {
                            var cInfo = fileEvent.ConflictDetected;
                            var primaryEvt = cInfo.PrimaryEvent;
                            var conflictEvt = cInfo.ConflictingEvent;
							// Compared by reference with the local singleton; the option checks
							// below act differently for the local queue and the other one.
							bool bIsLocal = this == LocalFSEventQueue.Instance;

							if (primaryEvt != fileEvent)
                            {
                                cInfo.ConflictResolvedEvt.WaitOne();
                            }
                            else
                            {
                                // Both sides deleted: SkipEvent. The non-local worker skips at
                                // once, and the local worker skips at the SkipEvent check below.
                                if (cInfo.ConflictingEvent.EventType == EEventType.Deleted && cInfo.PrimaryEvent.EventType == EEventType.Deleted)
                                {
                                    cInfo.ConflictResolutionOption = EConflictResolutionOption.SkipEvent;
                                    cInfo.ConflictResolvedEvt.Set();

									if (!bIsLocal)
									{
										Logger.Info($"Skipping remote delete event conflict for primary: {primaryEvt.Path}, UID:{primaryEvt.RelatedItem?.RemoteId ?? "-"}, since both local and remote items are already deleted");
										Logger.Info($"Skipping remote delete event conflict for secondary: {conflictEvt.Path}, UID:{conflictEvt.RelatedItem?.RemoteId ?? "-"}, since both local and remote items are already deleted");
										continue;
									}
                                }
                                else if (cInfo.ConflictingEvent.EventType == EEventType.Created && cInfo.PrimaryEvent.EventType == EEventType.Created)
                                {
                                    // Both sides created: the local event is skipped at once, and
                                    // the other queue's event passes the checks below and runs.
                                    cInfo.ConflictResolutionOption = EConflictResolutionOption.DiscardLocalApplyRemoteModification;
                                    cInfo.ConflictResolvedEvt.Set();

                                    if (bIsLocal)
                                    {
                                        Logger.Info($"Skipping local create event conflict for primary: {primaryEvt.Path}, UID:{primaryEvt.RelatedItem?.RemoteId ?? "-"}, since both local and remote items are already deleted");
                                        continue;
                                    }
                                }
                                else
                                {
                                    StatusEventHandler.ShowTrayNotification("Conflict detected!", System.Windows.Forms.ToolTipIcon.Warning);

                                    Logger.Info($"Primary conflict event: {primaryEvt.EventType.ToString()}, path: {primaryEvt.Path}, UID:{primaryEvt.RelatedItem?.RemoteId ?? "-"}");
                                    Logger.Info($"Secondary conflict event: {conflictEvt.EventType.ToString()}, path: {conflictEvt.Path}, UID:{conflictEvt.RelatedItem?.RemoteId ?? "-"}");

                                    string itemName = (fileEvent.IsFolder ? "folder " : "file ") + fileEvent.ItemName;

                                    string msgTmp = null;


                                    List<EConflictResolutionOption> options = new List<EConflictResolutionOption>();

                                    // Changes get three options and deletes two. Any other event
                                    // type gets no dialog and ExecuteBothEvents, so both events
                                    // run.
                                    if (fileEvent.EventType == EEventType.Changed)
                                    {
                                        msgTmp = "There are conflicting changes for " + itemName;
                                        options.Add(EConflictResolutionOption.KeepLocalIgnoreRemoteModification);
                                        options.Add(EConflictResolutionOption.DiscardLocalApplyRemoteModification);
                                        options.Add(EConflictResolutionOption.KeepBothModificationSeparate);
                                    }
                                    else if (fileEvent.EventType == EEventType.Deleted)
                                    {
                                        msgTmp = "Changes will be lost because \'" + itemName + "\' was deleted";
                                        options.Add(EConflictResolutionOption.KeepLocalIgnoreRemoteModification);
                                        options.Add(EConflictResolutionOption.DiscardLocalApplyRemoteModification);
                                    }
                                    else
                                    {
                                        Logger.Error("Unahandled conflict for event: " + fileEvent.EventType.ToString() + ", path: " + fileEvent.Path);

                                        cInfo.ConflictResolutionOption = EConflictResolutionOption.ExecuteBothEvents;
                                    }

                                    if (msgTmp != null)
                                    {
                                        Logger.Info($"Showing {itemName} conflict resolution dialog with {options.Count} options");

                                        // Blocks this worker until the user answers; meanwhile the
                                        // secondary's worker waits on ConflictResolvedEvt.
                                        cInfo.ConflictResolutionOption = StatusEventHandler.ShowConflictDialog(msgTmp, options.ToArray());

                                        Logger.Info($"User selected {cInfo.ConflictResolutionOption} as conflict resolution for {itemName}");
                                    }

                                    // Set only after the answer is stored, so the waiting
                                    // secondary reads the final option.
                                    cInfo.ConflictResolvedEvt.Set();
                                }
                            }

                            // The chosen option is applied per queue. SkipEvent drops the event on
                            // both sides, KeepLocalIgnoreRemoteModification drops it on the
                            // non-local queue, and DiscardLocalApplyRemoteModification drops it on
                            // the local queue.
                            if (cInfo.ConflictResolutionOption == EConflictResolutionOption.SkipEvent)
                            {
                                Logger.Error("Skipping conflicted event since user selected this option");
                                //user selected to skip this event
                                continue;
                            }
                            else if (!bIsLocal && cInfo.ConflictResolutionOption == EConflictResolutionOption.KeepLocalIgnoreRemoteModification)
                            {
                                Logger.Error("Skipping conflicted event since user selected to ignore remote change");
                                //user selected to skip this event
                                continue;
                            }
                            else if (bIsLocal && cInfo.ConflictResolutionOption == EConflictResolutionOption.DiscardLocalApplyRemoteModification)
                            {
                                Logger.Error("Skipping conflicted event since user selected to ignore local change");
                                //user selected to skip this event
                                continue;
                            }
                            else if (bIsLocal && cInfo.ConflictResolutionOption == EConflictResolutionOption.ExecuteBothEvents)
                            {
                                Logger.Error("Waiting for primary conflict event to be executed first");

                                // Under ExecuteBothEvents only the local queue orders the pair: if
                                // its event is the secondary, it waits until the primary has
                                // finished. Other options, such as KeepBothModificationSeparate,
                                // fall through and the event runs.
                                if (cInfo.PrimaryEvent != fileEvent)
                                {
                                    cInfo.PrimaryEventExecutedEvt.WaitOne();
                                }
                            }
                        }
                        else if (fileEvent.EventType == EEventType.Moved)
                        {
                            /* check to see if this operation is trying to move a file from
                             * one account to another.  If so, we need to prompt for an action
                             */

                            FileSystemItem cachedSrcFolder = DbAPI.Instance.GetCachedFolder(((MovedEvent)fileEvent).OldParentPath);

                            FileSystemItem cachedDstFolder = DbAPI.Instance.GetCachedFolder(fileEvent.ParentPath);

                            // Moves only. When both the old and the new parent folder are cached
                            // and belong to accounts with different DBIDs, the user chooses how to
                            // handle the move across accounts. A ConflictInfo naming this event as
                            // both primary and secondary holds the choice for the executor. A
                            // missing cache entry on either side skips the check.
                            if (cachedSrcFolder != null && cachedDstFolder != null && cachedSrcFolder.Account.DBID != cachedDstFolder.Account.DBID)
                            {
                                string itemName = (fileEvent.IsFolder ? "folder " : "file ") + fileEvent.ItemName;

                                string msgTmp = "Move operation for " + itemName + " between different accounts detected\r\n" +
                                                "Item Norvinix history will be lost";

                                var options = new List<EConflictResolutionOption>();
                                options.Add(EConflictResolutionOption.KeepBothModificationSeparate);
                                options.Add(EConflictResolutionOption.ProceedWithDeleteAndCreate);

                                fileEvent.ConflictDetected = new ConflictInfo(fileEvent, fileEvent);

                                fileEvent.ConflictDetected.ConflictResolutionOption = StatusEventHandler.ShowConflictDialog(msgTmp, options.ToArray());

                                // Only a SkipEvent answer drops the move here; the two offered
                                // options both go on to the executor.
                                if (fileEvent.ConflictDetected.ConflictResolutionOption == EConflictResolutionOption.SkipEvent)
                                {
                                    Logger.Info($"User selected {EConflictResolutionOption.SkipEvent} to resolve MOVE between accounts for {itemName}");
                                    continue;
                                }

                                Logger.Info($"User selected {fileEvent.ConflictDetected.ConflictResolutionOption} to resolve MOVE between accounts for {itemName}");

                            }
                        }

                        var oldFilePath = (fileEvent as RenamedOrMovedEvent)?.OldPath ?? "";

                        // The recent-actions entry is added before the first attempt only. A
                        // retried event already has LastErrorStatus set, and is added again when
                        // it succeeds.
                        if (fileEvent.LastErrorStatus == null)
                        {
                            if (evtHndlr.IsUserNotificationRequired(fileEvent))
                            {
                                StatusEventHandler?.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(), fileEvent.ItemName, fileEvent.Path, oldFilePath);
                            }
                        }

                        // The result status picks one branch: success, IO error, offline,
                        // permission, consistency, not found, non-account item, or general error.
                        // Only the IO and offline branches reschedule the event.
                        EventHandlingResult hndlResult = evtHndlr.OnFileSystemEvent(fileEvent);
                        if (hndlResult.Status == EventHandlingResultEnum.Success)
                        {
                            // A success after earlier failures is recorded now, because no entry
                            // was added before this attempt.
                            if (fileEvent.LastErrorStatus != null)
                            {
                                StatusEventHandler?.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(), fileEvent.ItemName, fileEvent.Path, oldFilePath);
                            }

                            SetPrimaryConflictEventExecuted(fileEvent);
                            continue;
                        }

                        if (hndlResult.Status == EventHandlingResultEnum.IOException)
                        {
                            string errorMsg = "IO error";
                            if (bPopupEvents)
                            {
                                if (hndlResult.Exception != null)
                                {
                                    errorMsg = hndlResult.Exception.Message;
                                }
                                else if (hndlResult.CustomMessage != null)
                                {
                                    errorMsg = hndlResult.CustomMessage;
                                }
                            }

                            // The first failure with a given status notifies the user once and
                            // reschedules with only the normal delay. A repeat of the same status
                            // waits an extra 30 s. With a 2000 ms event delay, a repeat becomes
                            // eligible about 32 s after it was rescheduled.
                            if (fileEvent.LastErrorStatus != hndlResult.Status)
                            {
                                fileEvent.LastErrorStatus = hndlResult.Status;

                                StatusEventHandler.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(), errorMsg, "Action failed", "");
                                StatusEventHandler.ShowTrayNotification("File/folder action failed, retry scheduled", System.Windows.Forms.ToolTipIcon.Warning);
                                RescheduleEvent(fileEvent);
                            }
                            else
                            {
                                // requeue for another attempt which counts as a retry because only the first failed event is notified
                                RescheduleEvent(fileEvent, 30);
                            }


                            
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.Offline)
                        {        
                            // Same scheme as IO errors: one notice whenever the status changes,
                            // then 30 s of extra delay on each repeat.
                            if (fileEvent.LastErrorStatus != hndlResult.Status)
                            {
                                fileEvent.LastErrorStatus = hndlResult.Status;

                                StatusEventHandler.AddRecentAction(fileEvent.IsFolder, "OFFLINE", 
                                    "Failed to reach remote server", "", "");

                                StatusEventHandler.ShowTrayNotification("Server communication failed", System.Windows.Forms.ToolTipIcon.Warning);
                                RescheduleEvent(fileEvent);

                            }
                            else
                            {
                                // requeue for another attempt which counts as a retry because only the first failed event is notified
                                RescheduleEvent(fileEvent, 30);
                            }

                           
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.PermissionException)
                        {
                            string errorMsg = "Permission issues";
                            if (bPopupEvents)
                            {
                                if (hndlResult.Exception != null)
                                {
                                    errorMsg = hndlResult.Exception.Message;
                                }
                                else if (hndlResult.CustomMessage != null)
                                {
                                    errorMsg = hndlResult.CustomMessage;
                                }
                            }

                            // Permission, consistency, not-found and general errors are reported
                            // and dropped, not retried.
                            StatusEventHandler.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(), errorMsg, "Action failed", "");
                            StatusEventHandler.ShowTrayNotification("File/folder operation failed because of permissions", System.Windows.Forms.ToolTipIcon.Error);
                            SetPrimaryConflictEventExecuted(fileEvent);
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.ConsistencyError)
                        {
                            StatusEventHandler.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(),
                                "Attempted to perform operation for an unknown file/folder", "Action failed", "");

                            StatusEventHandler.ShowTrayNotification("Attempted to perform operation for an unknown file/folder", System.Windows.Forms.ToolTipIcon.Warning);
                            SetPrimaryConflictEventExecuted(fileEvent);
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.NotFoundException)
                        {
                            StatusEventHandler.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(),
                                "Target file/folder not found", "Action failed", "");

                            StatusEventHandler.ShowTrayNotification("Missing target file or folder", System.Windows.Forms.ToolTipIcon.Warning);
                            SetPrimaryConflictEventExecuted(fileEvent);
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.NonAccountItem)
                        {
                            //dismissing as event handling is not applicable for non account items
                            SetPrimaryConflictEventExecuted(fileEvent);
                        }
                        else if (hndlResult.Status == EventHandlingResultEnum.Error)
                        {
                            string errorMsg = "Unexpected error";
                            if (bPopupEvents)
                            {
                                if (hndlResult.Exception != null)
                                {
                                    errorMsg = hndlResult.Exception.Message;
                                }
                                else if (hndlResult.CustomMessage != null)
                                {
                                    errorMsg = hndlResult.CustomMessage;
                                }
                            }

                            StatusEventHandler.AddRecentAction(fileEvent.IsFolder, fileEvent.EventType.ToString(), errorMsg, "Action failed", "");
                            SetPrimaryConflictEventExecuted(fileEvent);
                        }
                    }
                    else if (evt.EventType == EEventType.Error)
                    {
                        // Watcher errors are logged, shown in the tray, recorded and forwarded to
                        // the executor. They are not retried.
                        ErrorEvent ee = (ErrorEvent)evt;
                        Logger.Debug("HANDLING: <Error> " + ee.Exception.ToString());
                        Logger.Error("File system monitor reported an error.", ee.Exception);

                        string errorMsg = "Error encountered";
                        if (bPopupEvents && ee.Exception != null)
                        {
                            errorMsg = ee.Exception.Message;
                        }

                        StatusEventHandler.ShowTrayNotification(errorMsg, System.Windows.Forms.ToolTipIcon.Error);
      
                        StatusEventHandler?.AddRecentAction(false, ee.EventType.ToString(), ee.Exception.GetType().Name, ee.Exception.Message, "");

                        if (MainEventExecutor != null)
                        {
                            MainEventExecutor.OnErrorEvent(ee);
                        }
                    }
                    else
                    {
                        Logger.Debug($"HANDLING: <{evt.EventType}> - unhandled event type");
                    }

                    continue;
                }
                catch (Exception exc)
                {
                    // An exception while handling an event is logged and forwarded as an
                    // ErrorEvent. The event is not requeued, but a waiting conflict partner is
                    // released.
                    Logger.Error("Critical file processing error", exc);
                    if (evt is FileOrFolderEventBase failedEvent)
                        SetPrimaryConflictEventExecuted(failedEvent);

                    //try to forward to error handling but don't die if failed 
                    try
                    {
                        // Inner try, so a failure while reporting the error cannot end the worker
                        // loop.
                        ErrorEvent ee = new ErrorEvent(exc);

                        StatusEventHandler?.AddRecentAction(false, ee.EventType.ToString(), ee.Exception.GetType().Name, ee.Exception.Message, "");

                        if (MainEventExecutor != null)
                        {
                            MainEventExecutor.OnErrorEvent(ee);
                        }
                    }
                    catch (Exception exc2) { Logger.Error("Error handling exception", exc2); }
                }
                finally
                {
                    //try to update the pending count
                    try
                    {
                        // Runs after every iteration, including each continue, so the displayed
                        // count follows the queue.
                        if (StatusEventHandler != null)
                        {
                            StatusEventHandler.UpdatePendingCount();
                        }
                    }
                    catch { }
                }
            }
            Logger.Info("EventHandlerProc() terminated.");
        }

        /// <summary>
        /// Releases a secondary waiting under ExecuteBothEvents. This is called on success and on
        /// failures that are not retried, thrown ones included. IO and Offline retries do not call
        /// it, so a waiting secondary keeps waiting until a later attempt finishes.
        /// </summary>
        private void SetPrimaryConflictEventExecuted(FileOrFolderEventBase fileEvent)
        {
            if (fileEvent.ConflictDetected != null)
            {
                fileEvent.ConflictDetected.PrimaryEventExecutedEvt.Set();
            }
        }

        /// <summary>
        /// Puts a failed event back with a fresh timestamp, optionally moved into the future, so
        /// DequeueEventBlocking holds it for the normal delay plus additionalDelaySeconds. A folder
        /// goes to the front, ahead of events for its contents, and is marked so the nested scan is
        /// not repeated. A file goes to the back.
        /// </summary>
        private void RescheduleEvent(FileOrFolderEventBase fileEvent, int additionalDelaySeconds = 0)
        {
            lock (m_eventQueue)
            {
                fileEvent.Timestamp = DateTime.UtcNow;

                if(additionalDelaySeconds > 0)
                {
                    fileEvent.Timestamp = fileEvent.Timestamp.AddSeconds(additionalDelaySeconds);
                }

				if (fileEvent.IsFolder)
				{
					fileEvent.NestedItemsProcessed = true;
					m_eventQueue.AddFirst(fileEvent);
				}
                else
                {
					m_eventQueue.AddLast(fileEvent);
				}
            }
        }

        /// <summary>
        /// Runs before the producer takes its own queue lock. The static lock serialises every
        /// conflict check, and CheckConflictingEvents then locks only the opposite queue, so the
        /// lock order is the same from either side.
        /// </summary>
        private void ResolveConflicts(FileOrFolderEventBase addedEvent)
        {
            //to prevent possible deadlocks the lock is done in both queues in the same order so queues were autoswitched in OppositeQueue property depending on calling instance (LocalFSEventQueue/RemoteFSEventQueue)
            lock (CONFLICT_RESOLUTION_LOCK)
            {
              OppositeQueue.CheckConflictingEvents(addedEvent);            
            }
        }

        /// <summary>
        /// Runs on the opposite queue and links addedEvent, as primary, with the first matching
        /// event queued there, as secondary. A create conflicts with a queued create whose
        /// RelatedItem has the same Path. Any other event needs a non-empty RemoteId, and conflicts
        /// with a queued change or delete carrying that RemoteId. Without a match nothing is
        /// changed.
        /// </summary>
        private void CheckConflictingEvents(FileOrFolderEventBase addedEvent)
        {
            //CreatedEvent - only when a file with the same name is also being created
            if (addedEvent.EventType == EEventType.Created)
            {
                FileOrFolderEventBase primaryEvt = addedEvent;

                //CreatedEvent is written because of new item, but moved item has also new name, but registers as created
                List<FSEventBase> pendingCreations;
                lock (m_eventQueue) //lock as the other queue's worker and producers change it meanwhile
                    pendingCreations = m_eventQueue.Where(pending => pending is FileOrFolderEventBase && 
                    pending.EventType == EEventType.Created && 
                    (pending as FileOrFolderEventBase).RelatedItem?.Path == addedEvent.Path).ToList();

                if (pendingCreations.Count == 0) return; //no conflict, item will be added to next queue proccess

                FileOrFolderEventBase secondaryEvt = (FileOrFolderEventBase)pendingCreations[0];

                ConflictInfo cInfo = new ConflictInfo(primaryEvt, secondaryEvt);

                // Both events share one ConflictInfo, which is how the two workers coordinate in
                // EventHandlerProc.
                primaryEvt.ConflictDetected = secondaryEvt.ConflictDetected = cInfo;
            }
            else
            {
                String remoteId = addedEvent.RelatedItem?.RemoteId ?? "";
                // An event without a RemoteId cannot be matched, so it never conflicts here.
                if (remoteId.Length == 0) return;

                lock (m_eventQueue) //lock as the event could be added from standalone thread and the event queue, while iterated in other thread
                {
                    var pendingOperations = m_eventQueue.Where(pending => (pending as FileOrFolderEventBase)?.RelatedItem?.RemoteId == remoteId).ToList();

                    if (pendingOperations.Count == 0) return; //no conflict, item will be added to next queue proccess

                    // Only queued changes and deletes count, and the oldest of them becomes the
                    // secondary.
                    var evtsWithConflict = pendingOperations.Where(pending => pending.EventType == EEventType.Changed || pending.EventType == EEventType.Deleted).ToList();

                    if (evtsWithConflict.Count == 0) return; //no conflict, item will be added to next queue proccess
                   
                    var conflictEvt = (FileOrFolderEventBase)evtsWithConflict[0];

                    ConflictInfo cInfo = new ConflictInfo(addedEvent, conflictEvt);

                    FileOrFolderEventBase primaryEvt = addedEvent;

                    primaryEvt.ConflictDetected = conflictEvt.ConflictDetected = cInfo;
                }
            }
        }

        /// <summary>
        /// Feeds a batch through the typed Enqueue methods in list order, so each event gets the
        /// same folding and conflict checks as an event from the watcher. The list is emptied as it
        /// goes. With markNestedItemsProcessed every event is marked first, so a created folder in
        /// the batch is not scanned again by the worker.
        /// </summary>
        public void AddOrderedEvents(LinkedList<FileOrFolderEventBase> orderedEventList, bool markNestedItemsProcessed)
        {
            for (var node = orderedEventList.First; node != null; )
            {
                var nextNode = node.Next;

                var evt = node.Value;

                //mark any new folders we add as processed since we already acquire the full folder and items with the shortcut processing
                if(markNestedItemsProcessed)
                {
                    evt.NestedItemsProcessed = true;
                }

                if (evt is CreatedEvent)
                {
                    EnqueueCreatedEvent((CreatedEvent)evt);
                }
                else if (evt is DeletedEvent)
                {
                    EnqueueDeleteEvent((DeletedEvent)evt);
                }
                else if (evt is RenamedEvent)
                {
                    EnqueueRenameEvent((RenamedEvent)evt);
                }
                else if (evt is ChangedEvent)
                {
                    EnqueueChangeEvent((ChangedEvent)evt);
                }
                else //error event ?? or internal event
                {
                    EnqueueEvent(evt);
                }

                // Each node is removed after its event is queued; nextNode was saved first, so the
                // walk continues.
                orderedEventList.Remove(node);

                node = nextNode;
            }
        }
    }
}
