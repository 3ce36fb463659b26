/*
 * Holds the StoredEvents table name and its column names as string constants. The columns store an
 * event's type, folder flag, path, old path and timestamp.
 */
namespace Norvinix
{
    internal static class StoredEvents
    {

        public const string TABLE_NAME = "StoredEvents";
        public const string ID = "id";
        public const string EventType = "eventType";
        public const string IsFolder = "isFolder";
        public const string Path = "path";
        public const string OldPath = "oldPath";
        public const string Timestamp = "timestamp";
    }
}
