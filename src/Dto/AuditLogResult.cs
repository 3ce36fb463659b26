/*
 * Gathers one account's sync state: the uid and timestamp of the last processed event, whether a
 * full sync is needed, and three lists of items and events that callers fill in.
 */
using System.Collections.Generic;

namespace Norvinix.Dto
{
    class AuditLogResult
    {
        public AuditLogResult( string accountUid, string lastProcessedEvent, long? lastEventTS, bool bFullSyncRequired )
        {
            AccountUID = accountUid;
            LastProcessedEventUID = lastProcessedEvent;
            LastProcessedEventTS = lastEventTS;
            FullSyncRequired = bFullSyncRequired;
        }

        public string AccountUID { get; set; }
        public bool FullSyncRequired { get; set; }
        /// <summary>
        /// Each list starts empty rather than null, so callers can append without checking first.
        /// </summary>
        public LinkedList<FileSystemItem> BaseDBState { get; set; } = new LinkedList<FileSystemItem>();
        public LinkedList<FileSystemItem> FullSyncResult { get; set; } = new LinkedList<FileSystemItem>();
        public LinkedList<FileOrFolderEventBase> SyncLogEventQueue { get; set; } = new LinkedList<FileOrFolderEventBase>();
        public string? LastProcessedEventUID { get; set; }
        public long? LastProcessedEventTS { get; set; }
    }
}
