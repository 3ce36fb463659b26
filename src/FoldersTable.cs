/*
 * Holds the Folders table name and its column names as string constants. Besides local and remote
 * names, a hash and a sync-disabled flag, rows carry parent and account ids.
 */
namespace Norvinix {
    internal static class FoldersTable {
        public const string TABLE_NAME = "Folders";

        public const string ID = "id";
        public const string ParentId = "parentId";
        public const string RemoteId = "remoteId";
        public const string AccountId = "accountId";
        public const string LocalName = "localName";
        public const string RemoteName = "remoteName";
        public const string SHA256 = "sha256";
        public const string SyncDisabled = "syncDisabled";
    }
}
