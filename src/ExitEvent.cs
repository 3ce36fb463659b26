/*
 * Holds one shared Exit event, created when the type loads; it reports the Exit type, and
 * processing it does nothing.
 */
using Norvinix.Dto;

namespace Norvinix
{
    class ExitEvent : FSEventBase
    {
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
}
