using Norvinix.Dto;
using System;

namespace Norvinix
{
    /* BASE EVENT CLASS */
    abstract class FSEventBase
    {
        /// <summary>
        /// Timestamp is taken in UTC at construction, so an event records when it was queued, not
        /// when it is processed.
        /// </summary>
        protected FSEventBase()
        {
            Timestamp = DateTime.UtcNow;
        }

        public abstract void ProcessEvent();
        public abstract EEventType EventType { get; }
        public DateTime Timestamp { get; set; }

    }

    class ExitEvent : FSEventBase
    {
        /// <summary>
        /// Single shared exit marker; consumers can test for it by reference or by EventType.Exit.
        /// </summary>
        private static ExitEvent sInstance = new ExitEvent();

        private ExitEvent()
        {
        }

        public static ExitEvent Instance
        {
            get
            {
                return sInstance;
            }
        }
        
        public override void ProcessEvent()
        {
        }

        public override EEventType EventType
        {
            get {
                return EEventType.Exit;
            }
        }
        
    }

    /// <summary>
    /// Carries a watcher error through the queue; ProcessEvent does nothing, so handling is left to
    /// whoever dequeues it.
    /// </summary>
    class ErrorEvent : FSEventBase
    {
        public ErrorEvent(Exception ex)
        {
            Exception = ex;
        }

        public Exception Exception { get; private set; }

        public override void ProcessEvent() {
        }

        public override EEventType EventType
        {
            get { return EEventType.Error; }
        }
        
    }
}
