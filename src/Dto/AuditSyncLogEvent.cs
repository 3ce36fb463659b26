/*
 * Plain data for one audit-log event; data is dynamic, so its shape can differ from one event to
 * another.
 */
namespace Norvinix.Dto
{
    class AuditSyncLogEvent
    {
        public AuditSyncLogEvent() { }
        /// <summary>
        /// The @ prefix lets the keyword event serve as a property name.
        /// </summary>
        public string @event { get; set; } = "";
        public string uid { get; set; } = "";
        public string accountUid { get; set; } = "";
        public string type { get; set; } = "";
        public string entityUid { get; set; } = "";
        public dynamic data { get; set; }
        public long id { get; set; }
        public long time { get; set; }
        public string requestKey { get; set; }
    }
}
