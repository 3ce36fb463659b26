/*
 * Defines a result type for event handling that holds a status and either a message or an
 * exception. It also defines a fixed set of conflict resolution choices, each carrying the text
 * shown to the user. Last, it defines a single local event queue that supplies its own logger and
 * names the remote queue as its opposite.
 */
using System;
using log4net;
using Norvinix.Dto;

namespace Norvinix
{
    /* message handling result codes */
    public class EventHandlingResult
    {
        public EventHandlingResultEnum Status { get; set; }
        public Exception Exception { get; set; }
        public string CustomMessage { get; set; }

        /* constructor for success status code */
        public EventHandlingResult(EventHandlingResultEnum status, string msg = null)
        {
            Status = status;
            CustomMessage = msg;
        }

        /* constructor for any error status code */
        public EventHandlingResult(EventHandlingResultEnum status, Exception ex)
        {
            Status = status;
            Exception = ex;
        }

        /// <summary>
        /// Shared success result; the cast to String selects the message constructor, since a bare
        /// null would match both the string and the Exception overloads.
        /// </summary>
        public static EventHandlingResult SUCCESS = new EventHandlingResult(EventHandlingResultEnum.Success, (String) null);
    }

    public class EConflictResolutionOption
    {
        /// <summary>
        /// The private constructor limits the options to the static fields below, and with no
        /// equality override they compare by reference.
        /// </summary>
        private EConflictResolutionOption(String value) {
            UserMessageValue = value;
        }

        public String UserMessageValue { get; private set; }

        public static EConflictResolutionOption KeepLocalIgnoreRemoteModification = new EConflictResolutionOption("Keep local changes, ignore remote file modification");
        public static EConflictResolutionOption DiscardLocalApplyRemoteModification = new EConflictResolutionOption("Discard local changes, apply remote changes");
        public static EConflictResolutionOption KeepBothModificationSeparate = new EConflictResolutionOption("Keep both versions, save copy");
        public static EConflictResolutionOption ProceedWithDeleteAndCreate = new EConflictResolutionOption("Delete file in old location, create in new location");
        public static EConflictResolutionOption SkipEvent = new EConflictResolutionOption("Ignore this change for now and do nothing");
        public static EConflictResolutionOption ExecuteBothEvents = new EConflictResolutionOption("Apply both changes");
    }

    class LocalFSEventQueue : FSEventQueue
    {
        /// <summary>
        /// One logger for the whole class, returned through the overridden property.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(LocalFSEventQueue));

        protected override ILog Logger
        {
            get { return logger; }
        }

        /// <summary>
        /// Private, so the static instance below is the only queue of this kind.
        /// </summary>
        private LocalFSEventQueue()
        {
        }

        private static LocalFSEventQueue sInst = new LocalFSEventQueue();
        public static LocalFSEventQueue Instance
        {
            get { return sInst; }
        }

        /// <summary>
        /// The local queue is paired with the remote queue.
        /// </summary>
        protected override FSEventQueue OppositeQueue
        {
            get { return RemoteFSEventQueue.Instance; }
        }
    }
}
