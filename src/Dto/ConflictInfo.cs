/*
 * Pairs a primary event with a conflicting one, carries the chosen resolution, and exposes two
 * wait handles for threads to coordinate on.
 */
using System.Threading;

namespace Norvinix.Dto
{
    class ConflictInfo
    {
        /// <summary>
        /// Both start unsignalled, so a wait blocks until some caller calls Set. Being
        /// manual-reset, each stays set for every later waiter until Reset.
        /// </summary>
        ManualResetEvent m_evConflictResolved = new ManualResetEvent(false);
        ManualResetEvent m_evPrimaryEventExecuted = new ManualResetEvent(false);

        public ConflictInfo(FileOrFolderEventBase primary, FileOrFolderEventBase conflicting )
        {
            PrimaryEvent = primary;
            ConflictingEvent = conflicting;
        }

        public FileOrFolderEventBase PrimaryEvent { get; set; }
        public FileOrFolderEventBase ConflictingEvent { get; set; }
        public EConflictResolutionOption ConflictResolutionOption { get; set; }

        public ManualResetEvent ConflictResolvedEvt => m_evConflictResolved;

        public ManualResetEvent PrimaryEventExecutedEvt => m_evPrimaryEventExecuted;
    }
}
