/*
 * Holds the Files table name and its column names as string constants, so queries name columns in
 * one place. The columns cover folder and remote ids, local and remote names, two hashes,
 * modification time and a sync-disabled flag.
 */
namespace Norvinix
{
    internal static class FilesTable {
        public const string TABLE_NAME = "Files";

        public const string ID = "id";
        public const string FolderId = "folderId";
        public const string RemoteId = "remoteId";
        public const string LocalName = "localName";
        public const string RemoteName = "remoteName";
        public const string MD5 = "md5";
        public const string SHA256 = "sha256";
        public const string LastModified = "lastModified";
        public const string SyncDisabled = "syncDisabled";
    }
}
