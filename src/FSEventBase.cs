/*
 * Defines the abstract event base, which stamps each event with its UTC creation time, and an
 * error event that carries an exception and reports the Error type.
 */
using Norvinix.Dto;
using System;

namespace Norvinix
{
    /* BASE EVENT CLASS */
    abstract class FSEventBase
    {
        protected FSEventBase()
        {
            // Timestamp has a public setter, so subclasses can replace this default with a time
            // they are given.
            Timestamp = DateTime.UtcNow;
        }

        public abstract void ProcessEvent();
        public abstract EEventType EventType { get; }
        public DateTime Timestamp { get; set; }

    }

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
