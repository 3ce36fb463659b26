/*
 * Holds one account's identity: database id, uid, remote and folder names, and whether sections
 * can be fetched.
 */
namespace Norvinix.Dto
{
    class AccountInfo
    {
        /// <summary>
        /// A single shared, mutable instance that FileSystemItem.Account defaults to, so changing
        /// its properties affects every item still pointing at it.
        /// </summary>
        public static AccountInfo LocalFS = new AccountInfo(-1, "", "", "", true);

        public AccountInfo(long dbid, string uid, string remoteName, string folderName, bool canGetSections )
        {
            DBID = dbid;
            UID = uid;
            RemoteName = remoteName;
            FolderName = folderName;
            CanGetSections = canGetSections;
        }

        public long DBID { get; set; }
        public string UID { get; set; }
        public string RemoteName { get; set; }
        public string FolderName { get; set; }
        public bool CanGetSections { get; set; }
    }
}
