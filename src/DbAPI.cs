/*
 * Keeps a SQLite record of synced folders, files, accounts and stored rename and move events in a
 * hidden folder under the sync root, used through one shared instance. OpenDB must run before any
 * other call: it prepares that folder, opens the connection with foreign keys on, and creates the
 * schema on first use. Folder rows are mirrored by an in-memory set of FileSystemItem objects,
 * which path lookups, renames, moves and deletes read and keep in step with the database.
 * GetDBFilesystemState fills that set after repairing duplicate, misplaced and badly named rows.
 * Files are addressed by row id, by name within a folder id, or by remote id.
 */
using log4net;
using System;
using System.IO;
using System.Data.SQLite;
using System.Collections.Generic;
using Norvinix.Dto;
using Norvinix.Util;

namespace Norvinix
{
    class DbAPI
    {
        /// <summary>
        /// UpdateDB compares this string with the value stored under META_VERSION. CreateDB_V1
        /// stores the integer 1, and because the Meta value column has text affinity SQLite keeps
        /// it as "1", so the string comparison matches.
        /// </summary>
        private const string DB_VERSION_LATEST = "1";

        private const string TABLE_META = "Meta";
        private const string TABLE_Test = "Test";

        /// <summary>
        /// Key of the Meta row that holds the schema version, both when it is written and when it
        /// is read.
        /// </summary>
        private const string META_VERSION = "version";

        private readonly static ILog logger = LogManager.GetLogger(typeof(DbAPI));


        /// <summary>
        /// Layout under the sync root: &lt;root&gt;/.norvinix/db.db holds the database, and
        /// &lt;root&gt;/.norvinix/Downloads holds temporary downloads, which OpenDB empties on
        /// every open.
        /// </summary>
        public static string DB_FOLDER_NAME = ".norvinix";
        public static string DB_FILE_NAME = "db.db";
        public static string DOWNLOADS_FOLDER_NAME = "Downloads";

        /// <summary>
        /// The single connection that every query uses. It is null until OpenDB opens it and again
        /// after CloseDB. ExecuteInsertQuery also locks on it, so each insert stays paired with its
        /// rowid read.
        /// </summary>
        private SQLiteConnection m_connection = null;

        /// <summary>
        /// The type initializer creates this instance eagerly. The private constructor opens
        /// nothing, so OpenDB must be called before any query method.
        /// </summary>
        private static DbAPI sInstance = new DbAPI();

        public static DbAPI Instance
        {
            get { return sInstance; }
        }

        /// <summary>
        /// In-memory FileSystemItem objects for Folders rows, guarded by locking the set itself.
        /// Lookups scan the whole set by path (case-insensitive), remote id or row id, and return
        /// the first match. Files are never put here.
        /// </summary>
        private HashSet<FileSystemItem> m_folderCache = new HashSet<FileSystemItem>();

        private DbAPI()
        {
        }

        /// <summary>
        /// Builds schema version 1. It first writes the version row into Meta, a table UpdateDB has
        /// already created, then creates Accounts, Folders, Files and StoredEvents. Folders
        /// reference their parent folder and their account, and Files reference their folder, all
        /// with ON DELETE CASCADE, which only acts because OpenDB turns foreign keys on.
        /// </summary>
        private void CreateDB_V1()
        {
            ExecuteNonQuery("INSERT INTO Meta (property, value) VALUES(?,?)", new object[] { META_VERSION, 1 });

            // GetAccountInfo and the joins below look accounts up by accountUid. canGetSections is
            // stored as 0 or 1, and accountFolder is the local folder name of the account under
            // the root.
            ExecuteCreateQuery("CREATE TABLE Accounts ( " +
                "id INTEGER PRIMARY KEY, " +
                "accountUid TEXT NOT NULL, " +
                "accountName TEXT NOT NULL, " +
                "canGetSections INTEGER NOT NULL, " +
                "accountFolder TEXT NOT NULL" +
                ");"
                );

            // A NULL parentId marks the root row, and GetRootFolderId takes the first such row. A
            // NULL accountId marks folders with no account, as AddNonAccountFolder writes them. No
            // UNIQUE constraint covers (parentId, localName), so duplicates are held back only by
            // the checks in the Add methods and removed later by RemoveDBDuplicates.
            ExecuteCreateQuery("CREATE TABLE Folders ( " +
                "id INTEGER PRIMARY KEY, " +
                "localName TEXT NOT NULL, " +
                "parentId INTEGER NULL, " +
                "remoteId VARCHAR(85) NULL, " +
                "accountId INTEGER NULL, " +
                "remoteName TEXT NULL, " +
                "sha256 VARCHAR(64) NULL, " +
                "syncDisabled INTEGER(1) NOT NULL DEFAULT 0, " +
                "CONSTRAINT FK_parentId FOREIGN KEY(parentId) REFERENCES Folders(id) ON DELETE CASCADE " +
                "CONSTRAINT FK_accountId FOREIGN KEY(accountId) REFERENCES Accounts(id) ON DELETE CASCADE" +
                ");"
                );

            // lastModified holds Unix seconds, matching the fallback AddFile writes. md5 and
            // sha256 stay NULL until a hash is supplied.
            ExecuteCreateQuery("CREATE TABLE Files ( " +
                "id INTEGER PRIMARY KEY, " +
                "folderId INTEGER NOT NULL, " +
                "remoteId VARCHAR(85) NULL, " +
                "localName TEXT NOT NULL, " +
                "remoteName TEXT NULL, " +
                "md5 VARCHAR(32) NULL, " +
                "sha256 VARCHAR(64) NULL, " +
                "lastModified INTEGER NULL, " +
                "syncDisabled INTEGER(1) NOT NULL DEFAULT 0, " +
                "CONSTRAINT FK_folderId FOREIGN KEY (folderId) REFERENCES Folders(id) ON DELETE CASCADE" +
                ");"
                );

            // GetDBEventQueue reads these rows back. timestamp holds a DateTime in its ToBinary
            // form, because it is decoded there with DateTime.FromBinary.
            ExecuteCreateQuery("CREATE TABLE StoredEvents ( " +
                "id INTEGER PRIMARY KEY, " +
                "eventType INTEGER(1) NOT NULL, " +
                "isFolder INTEGER(1) NOT NULL, " +
                "path TEXT NOT NULL, " +
                "oldPath TEXT NOT NULL, " +
                "timestamp INTEGER NOT NULL" +
                ");"
                );
        }

        private void AddTestData()
        {
        }

        /// <summary>
        /// Runs a statement without parameters and returns SQLite's changed-row count, which is 0
        /// for CREATE TABLE.
        /// </summary>
        private int ExecuteCreateQuery(string statement)
        {
            using (var command = new SQLiteCommand(statement, m_connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Binds each value positionally, with a null name, to the ? placeholders in array order; a
        /// null list binds nothing. Callers own the returned reader and dispose it with using.
        /// </summary>
        private SQLiteDataReader ExecuteQuery(string statement, object[]? paramList)
        {
            var command = new SQLiteCommand(statement, m_connection);
            for (int i = 0; paramList != null && i < paramList.Length; i++)
            {
                command.Parameters.AddWithValue(null, paramList[i]);
            }
            return command.ExecuteReader();
        }

        /// <summary>
        /// Binds parameters positionally like ExecuteQuery, but the list must not be null. Returns
        /// the number of rows changed, which callers compare with 0 or 1 to report success.
        /// </summary>
        private int ExecuteNonQuery(string statement, object[] paramList)
        {
            using (var command = new SQLiteCommand(statement, m_connection))
            {
                for (int i = 0; i < paramList.Length; i++)
                {
                    command.Parameters.AddWithValue(null, paramList[i]);
                }

                return command.ExecuteNonQuery();
            }
        }

        private long ExecuteInsertQuery(string statement, object[] paramList)
        {
            // The INSERT and the rowid select run in one batch on the same connection, locked so
            // that no insert from another thread comes between them and the returned id belongs
            // to this insert. A null result maps to 0, which callers also treat as "not added".
            lock (m_connection)
            using (var command = new SQLiteCommand(statement + "; SELECT LAST_INSERT_ROWID();", m_connection))
            {
                for (int i = 0; i < paramList.Length; i++)
                {
                    command.Parameters.AddWithValue(null, paramList[i]);
                }

                object lastInsertedID = command.ExecuteScalar();
                // A SQLite INTEGER comes back boxed as a long, so the cast matches the rowid
                // SELECT LAST_INSERT_ROWID() returns.
                return lastInsertedID == null ? 0 : (long)lastInsertedID;
            }
        }

        /// <summary>
        /// Brings the schema to DB_VERSION_LATEST, one step per loop pass. A file with no version
        /// row counts as "0": the v1 tables are created and a root Folders row is added with no
        /// parent and no account, named after the last segment of the sync root. For example, a
        /// root of C:\Sync\Docs gives a root row named "Docs", while a root path ending in a
        /// separator gives an empty name. An unrecognised version ends the loop without any change.
        /// </summary>
        private void UpdateDB(string rootMonitoredFolder)
        {
            // Make sure the meta table exists in all versions of the DB
            using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Meta ( " +
                "property VARCHAR(85) NOT NULL, " +
                "value VARCHAR(85) NOT NULL);", m_connection))
            {
                // Meta must exist before its version row can be read, so an empty database file
                // passes this step too.
                command.ExecuteNonQuery();
            }

            using (var command = new SQLiteCommand("SELECT value from Meta WHERE property = ?", m_connection))
            {
                command.Parameters.AddWithValue(null, META_VERSION);
                object versionObject = command.ExecuteScalar();

                // A null result means there is no version row yet. The cast expects text, which
                // the Meta column's affinity guarantees for values written through CreateDB_V1.
                var version = versionObject == null ? "0" : (string)versionObject;

                while (version != DB_VERSION_LATEST)
                {
                    if (version == "0")
                    {
                        logger.Info("Creating DB v1 ");
                        version = "1";
                        CreateDB_V1();
                        // The root row is added only when the schema is first created. A null
                        // parent skips the duplicate check in AddNonAccountFolder, so this call
                        // always inserts a row.
                        AddNonAccountFolder(null, Path.GetFileName(rootMonitoredFolder));
                    }
                    else
                    {
                        //Unknown Meta version, way to avoid looping
                        version = DB_VERSION_LATEST;
                    }
                }
                logger.Info("DB at latest version.");
            }
        }

        /// <summary>
        /// Only checks that the file exists at &lt;root&gt;/.norvinix/db.db. It does not open the
        /// file or create anything.
        /// </summary>
        public static bool CheckDBFileExists(string rootSyncPath)
        {
            var dbFolderPath = Path.Combine(rootSyncPath, DB_FOLDER_NAME);
            var dbFilePath = Path.Combine(dbFolderPath, DB_FILE_NAME);

            return File.Exists(dbFilePath);
        }

        /// <summary>
        /// Prepares &lt;root&gt;/.norvinix, creating it only when bCreate is set, marks it hidden,
        /// creates or empties its Downloads subfolder, and then opens the database. Without
        /// bCreate, a missing folder or file returns false, and FailIfMissing makes Open throw
        /// rather than create an empty file. The Downloads step runs before the file check, so it
        /// has already been done even when a missing file returns false. Any exception raised while
        /// opening is logged and gives false.
        /// </summary>
        public bool OpenDB(string rootSyncPath, bool bCreate, bool bReadOnly = false)
        {
            var dbFolderPath = Path.Combine(rootSyncPath, DB_FOLDER_NAME);

            DirectoryInfo dbFolderInfo;

            if (!Directory.Exists(dbFolderPath))
            {
                if (!bCreate)
                {
                    return false;
                }
                dbFolderInfo = Directory.CreateDirectory(dbFolderPath);
            }
            else
            {
                dbFolderInfo = new DirectoryInfo(dbFolderPath);
            }

            // The Hidden attribute is only added when it is missing, so a folder that is already
            // hidden keeps its attributes unchanged.
            if ((dbFolderInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                dbFolderInfo.Attributes |= FileAttributes.Hidden;
            }

            var downloadsFolderPath = Path.Combine(dbFolderPath, DOWNLOADS_FOLDER_NAME);
            // create or clean up temporary download folder
            if (!Directory.Exists(downloadsFolderPath))
            {
                Directory.CreateDirectory(downloadsFolderPath);
            }
            else
            {
                // clean it up
                try
                {
                    DirectoryInfo di = new DirectoryInfo(downloadsFolderPath);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }
                    foreach (DirectoryInfo subDi in di.GetDirectories())
                    {
                        subDi.Delete(true);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to clean temporary downloads directory: ", e);
                }
            }

            var dbFilePath = Path.Combine(dbFolderPath, DB_FILE_NAME);

            if (!bCreate && !File.Exists(dbFilePath))
            {
                return false;
            }

            try
            {
                // string.Format puts the file path into {0}. FailIfMissing and Read Only are
                // appended only when they apply, each with a leading ';'.
                string connString = "Data Source={0};Version=3";

                if (!bCreate)
                {
                    connString += ";FailIfMissing=True";
                }

                if (bReadOnly)
                {
                    connString += ";Read Only=true";
                }
                m_connection = new SQLiteConnection(string.Format(connString, dbFilePath));
                m_connection.Open();

                using (SQLiteCommand fkOnCommand = new SQLiteCommand("PRAGMA foreign_keys = ON", m_connection))
                {
                    fkOnCommand.ExecuteNonQuery();
                }

                // Creating tables and writing the version row both need write access, so a
                // read-only connection uses the schema exactly as it finds it.
                if (!bReadOnly)
                    UpdateDB(rootSyncPath);
            }
            catch (Exception e)
            {
                logger.Error("Error opening existing DB: ", e);
                return false;
            }

            return m_connection != null;
        }

        /// <summary>
        /// Inserts an account folder under item.Parent, whose Id must already be its row id, writes
        /// the new or existing row id back to item.Id, and caches item. item.Account is
        /// dereferenced, so a null Account throws. A parentless item is only logged and is neither
        /// written nor cached.
        /// </summary>
        public void AddFolder(FileSystemItem item)
        {
            if (item.Parent != null)
            {
                item.Id = AddAccountFolder(item.Parent.Id, item.Name, item.RemoteName, item.RemoteId, item.Account!.DBID, item.SyncDisabled);

                lock (m_folderCache)
                {
                    m_folderCache.Add(item);
                }
            }
            else
            {
                logger.Error("Attempt at adding root folder " + item.Path);
            }
        }

        /// <summary>
        /// Returns a reader over Folders rows with this parent and exactly this localName. SQLite's
        /// = is case-sensitive here, unlike GetCachedFolder's case-insensitive path match. Callers
        /// only check whether one row comes back.
        /// </summary>
        private SQLiteDataReader CheckFolderDuplicate(long parentId, string localName)
        {
            return ExecuteQuery("SELECT FOLDER.id FROM Folders AS FOLDER WHERE FOLDER.parentId = ? AND FOLDER.localName = ?;",
                new object[] { parentId, localName });
        }

        /// <summary>
        /// Returns the existing id when a folder of the same name already sits under parentId;
        /// otherwise it inserts a row with no account or remote fields and syncDisabled 0. A null
        /// parentId skips the check, because parentId = NULL never matches in SQL, and so always
        /// inserts another root-level row.
        /// </summary>
        private long AddNonAccountFolder(long? parentId, string name)
        {
            if (parentId != null)
            {
                using (var reader = CheckFolderDuplicate(parentId.Value, name))
                {
                    if (reader.Read())
                    {
                        logger.Warn($"Duplicate INSERT attempt for folder '{name}', parent: {parentId}, using existing row");
                        return (long)reader["id"];
                    }
                }
            }
            return ExecuteInsertQuery("INSERT INTO Folders (parentId, localName, syncDisabled) VALUES (?,?,?)",
                new object[] { parentId == null ? DBNull.Value : parentId.Value, name, 0 });
        }

        /// <summary>
        /// Applies the same duplicate rule as AddNonAccountFolder. When a matching row exists, its
        /// id is returned and none of the given remote fields, account or flag are written to it.
        /// Empty remoteName and remoteId are stored as NULL, so remote-id lookups never find such
        /// rows. Both strings must not be null, because .Length is read.
        /// </summary>
        private long AddAccountFolder(long parentId, string name, string remoteName, string remoteId, long accountId, bool syncDisabled)
        {
            using (var reader = CheckFolderDuplicate(parentId, name))
            {
                if (reader.Read())
                {
                    logger.Warn($"Duplicate INSERT attempt for folder '{name}', remoteId: {remoteId}, parent: {parentId}, using existing row");
                    return (long)reader["id"];
                }
            }
            return ExecuteInsertQuery("INSERT INTO Folders (parentId, localName, remoteName, remoteId, accountId, syncDisabled) VALUES (?,?,?,?,?,?)",
                new object[] { parentId, name,
                    remoteName.Length == 0 ? DBNull.Value : remoteName,
                    remoteId.Length == 0 ? DBNull.Value : remoteId,
                    accountId, syncDisabled ? 1 : 0 });
        }

        /// <summary>
        /// Works only on cached folders. It finds the folder by its old relative path, updates the
        /// row, then updates the cached object's remote name and name, and passes it with the cache
        /// to NameUtils.UpdateCachedFolderPaths. The cache is touched only after the row update
        /// changed something. Returns 1 on success, and 0 when the folder isn't cached or no row
        /// changed.
        /// </summary>
        public int RenameFolderByPath(string newLocalName, string newRemoteName, string oldRelativePath)
        {
            var item = GetCachedFolder(oldRelativePath);
            if (item == null)
            {
                return 0;
            }

            if (ExecuteNonQuery("UPDATE Folders SET localName=?, remoteName=? WHERE id=?;", new object[] { newLocalName, newRemoteName, item.Id }) != 0)
            {
                item.RemoteName = newRemoteName;
                item.Rename(newLocalName);
                UpdateCachedFolderPaths(item);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Changes only Accounts.accountFolder. The account's row in Folders and the folder cache
        /// are left as they are. VerifyAccountFolderName uses it.
        /// </summary>
        private bool RenameAccountFolderByLocalIdNoCache(long accountId, string newLocalName)
        {
            return ExecuteNonQuery("UPDATE Accounts SET accountFolder = ? WHERE id = ?;",
                new object[] { newLocalName, accountId }) != 0;
        }

        /// <summary>
        /// Renames the row alone, without updating the cache. Returns true when a row changed.
        /// </summary>
        private bool RenameFolderByLocalIdNoCache(long folderId, string newLocalName, string newRemoteName)
        {
            return ExecuteNonQuery("UPDATE Folders SET localName = ?,remoteName = ? WHERE id = ?;", new object[] { newLocalName, newRemoteName, folderId }) != 0;
        }

        /// <summary>
        /// Same steps as RenameFolderByPath, but finds the cached folder by row id. A folder that
        /// isn't cached is also left unchanged in the database, and the call returns 0.
        /// </summary>
        public int RenameFolderByLocalId(long folderId, string newLocalName, string newRemoteName)
        {
            var item = GetCachedFolderByLocalId(folderId);
            if (item == null)
            {
                return 0;
            }

            if (RenameFolderByLocalIdNoCache(folderId, newLocalName, newRemoteName))
            {
                item.RemoteName = newRemoteName;
                item.Rename(newLocalName);
                UpdateCachedFolderPaths(item);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Matches the exact old name within folderId and returns the number of rows changed, so 0
        /// means there was no such file. Both new names are written as given, and empty strings
        /// stay empty here, whereas AddFile stores them as NULL.
        /// </summary>
        public int RenameFileByPath(string oldFileName, long parentId, string newLocalFileName, string newRemoteFileName)
        {
            return ExecuteNonQuery("UPDATE Files SET localName=?, remoteName=? WHERE localName=? AND folderId=?;",
                new object[] { newLocalFileName, newRemoteFileName, oldFileName, parentId });
        }

        public int RenameFileByLocalId(long localId, string newLocalFileName, string newRemoteFileName)
        {
            return ExecuteNonQuery("UPDATE Files SET localName = ?, remoteName = ? WHERE id = ?;",
                new object[] { newLocalFileName, newRemoteFileName, localId });
        }

        /// <summary>
        /// Both the moved folder, found by path, and the new parent, found by id, must be cached;
        /// otherwise nothing changes and 0 is returned. After the row update, the cached item
        /// points to the cached parent object and the cached paths are recomputed.
        /// </summary>
        public int MoveFolderByPath(string oldRelativePath, long newParentId)
        {
            var item = GetCachedFolder(oldRelativePath);
            var newParentItem = GetFolder(newParentId);
            if (item == null || newParentItem == null)
            {
                return 0;
            }

            if (ExecuteNonQuery("UPDATE Folders SET parentId = ? WHERE id = ?;", new object[] { newParentId, item.Id }) != 0)
            {
                item.Parent = newParentItem;
                UpdateCachedFolderPaths(item);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Holds the cache lock while NameUtils rewrites entries, so no lookup method scans the set
        /// halfway through.
        /// </summary>
        private void UpdateCachedFolderPaths(FileSystemItem changedItem)
        {
            lock (m_folderCache)
            {
                NameUtils.UpdateCachedFolderPaths(changedItem, m_folderCache);
            }
        }

        /// <summary>
        /// Moves every file with this name from oldParentId to newParentId and returns how many
        /// moved. Nothing here checks whether newParentId already holds that name.
        /// </summary>
        public int MoveFileByPath(string fileName, long oldParentId, long newParentId)
        {
            return ExecuteNonQuery("UPDATE Files SET folderId=? WHERE localName=? AND folderId=?;",
                new object[] { newParentId, fileName, oldParentId });
        }

        /// <summary>
        /// Returns 1 when the file id exists. With foreign keys on, a newParentId that has no
        /// Folders row makes the update throw.
        /// </summary>
        public int MoveFileById(long fileId, long newParentId)
        {
            return ExecuteNonQuery("UPDATE Files SET folderId=? WHERE id=?;", new object[] { newParentId, fileId });
        }

        /// <summary>
        /// Resolves the id only through the cache. A folder that isn't cached returns 0 even when
        /// its row exists.
        /// </summary>
        public int DeleteFolderByPath(string oldRelativePath)
        {
            var item = GetCachedFolder(oldRelativePath);
            if (item == null)
            {
                return 0;
            }
            // The count returned comes from SQLite's change counter, which excludes cascaded
            // deletes, so deleting a folder with contents still returns 1.
            return DeleteFolderById(item.Id);
        }

        public int DeleteFolderById(long folderId)
        {
            int rowsAffected = 0;
            // Cascading foreign keys also remove subfolder and file rows, so the cached descendants
            // go with the folder: by their parent links, or by their paths where they were cached
            // with other parent instances.
            if ((rowsAffected = ExecuteNonQuery("DELETE FROM Folders WHERE id=?;", new object[] { folderId })) > 0)
            {
                lock (m_folderCache)
                {
                    FileSystemItem? folderToDelete = null;
                    foreach (FileSystemItem item in m_folderCache)
                    {
                        // If the folder isn't cached, nothing is marked and cached descendants
                        // stay in the cache, even though their rows were removed by the cascade.
                        if (folderId == item.Id)
                        {
                            // Mark this in order to remove it
                            item.IsDeleted = true;
                            folderToDelete = item;
                            break;
                        }
                    }

                    if (folderToDelete != null)
                    {
                        // The trailing separator limits the match to true descendants. Deleting
                        // cached "Acc/Docs" removes "Acc/Docs/Sub", but keeps "Acc/Docs2".
                        string descendantsPrefix = folderToDelete.Path + Path.DirectorySeparatorChar;
                        m_folderCache.RemoveWhere(it => it.IsDeleted || it.Path.StartsWith(descendantsPrefix, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            return rowsAffected;
        }

        /// <summary>
        /// Deletes every row with this name in the folder, so duplicate rows go together. Returns
        /// how many rows were deleted.
        /// </summary>
        public int DeleteFileByPath(string fileName, long parentFolderId)
        {
            return ExecuteNonQuery("DELETE FROM Files WHERE localName = ? AND folderId=?;", new object[] { fileName, parentFolderId });
        }

        /// <summary>
        /// Returns 1 when the id existed and 0 otherwise.
        /// </summary>
        public int DeleteFileById(long fileId)
        {
            return ExecuteNonQuery("DELETE FROM Files WHERE id = ?;", new object[] { fileId });
        }

        /// <summary>
        /// Unlike AddFolder, a parentless item throws instead of being logged. The parent's Id must
        /// be the folder's row id. The new or existing file id is written back to item.Id, and
        /// files are not cached.
        /// </summary>
        public void AddFile(FileSystemItem item)
        {
            if (item.Parent == null)
            {
                throw new ArgumentException("File does not have a file system parent: " + item.Path);
            }
            
            item.Id = AddFile(item.Parent.Id, item.Name, item.RemoteName, item.RemoteId,
                    item.MD5, item.SHA256, item.LastModifiedTSUnix, item.SyncDisabled);
        }
       
        /// <summary>
        /// Returns a reader over file rows with this folder and exact name. The caller only checks
        /// whether one row comes back.
        /// </summary>
        private SQLiteDataReader CheckFileDuplicate(long folderId, string localName)
        {
            return ExecuteQuery("SELECT FILE.id FROM Files AS FILE WHERE FILE.folderId = ? AND FILE.localName = ?;",
                new object[] { folderId, localName });
        }

        /// <summary>
        /// When a file of this name already exists in the folder, that row is refreshed instead of
        /// inserting a new one. Hashes are written when either is given, with the missing one
        /// stored as an empty string and not NULL. Remote id and name are written when a remote id
        /// is given, and syncDisabled is kept. For example, md5 "abc" with no sha256 and no
        /// timestamp writes ("abc", "", now). New rows store empty remote strings, and null hashes
        /// or timestamps, as NULL.
        /// </summary>
        private long AddFile(long parentId, string name, string remoteName, string remoteId, string? md5, string? sha256, long? lastModifiedTS, bool syncDisabled)
        {
            using (var reader = CheckFileDuplicate(parentId, name))
            {
                if (reader.Read())
                {
                    logger.Warn($"Duplicate INSERT attempt for file '{name}', parent: {parentId}, remoteId:{remoteId},  using existing row");
                    var itemID = (long)reader["id"];
                    if (!string.IsNullOrEmpty(md5) || !string.IsNullOrEmpty(sha256))
                    {
                        // If no timestamp is given, the current time is stored, in Unix seconds
                        // like LastModifiedTSUnix.
                        UpdateFileHash(itemID, md5 ?? "", sha256 ?? "", lastModifiedTS ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    }
                    if (!string.IsNullOrEmpty(remoteId))
                    {
                        UpdateFileRemoteId(itemID, remoteId, remoteName);
                    }
                    return itemID;
                }
            }
            return ExecuteInsertQuery("INSERT INTO Files (folderId, localName, remoteName, remoteId, md5, sha256, lastModified, syncDisabled) " +
                "VALUES (?,?,?,?,?,?,?,?)",
                new object?[] { parentId, name,
                    remoteName.Length == 0 ? DBNull.Value : remoteName,
                    remoteId.Length == 0 ? DBNull.Value : remoteId,
                    md5 ?? (object) DBNull.Value,
                    sha256 ?? (object) DBNull.Value,
                    lastModifiedTS == null ? DBNull.Value : lastModifiedTS,
                    syncDisabled ? 1 : 0});
        }

        /// <summary>
        /// Maps only the first row with this accountUid and returns null when there is none.
        /// </summary>
        public AccountInfo? GetAccountInfo(string remoteId)
        {
            using (var reader = ExecuteQuery("SELECT * FROM Accounts WHERE accountUid = ?;", new object[] { remoteId }))
            {
                if (reader.Read())
                {
                    return ReaderToAccountInfo(reader);
                }
            }

            return null;
        }

        /// <summary>
        /// Needs all five Accounts columns in the row. The casts follow the NOT NULL schema types,
        /// and canGetSections 0 or 1 becomes a bool.
        /// </summary>
        private AccountInfo ReaderToAccountInfo(SQLiteDataReader reader)
        {
            long dbId = (long)reader["id"];
            string uid = (string)reader["accountUid"];
            string name = (string)reader["accountName"];
            bool canGetSections = ((long)reader["canGetSections"]) != 0;
            string folderName = (string)reader["accountFolder"];
            return new AccountInfo(dbId, uid, name, folderName, canGetSections);
        }

        /// <summary>
        /// Returns an empty list when there are no accounts. There is no ORDER BY, so the order is
        /// whatever SQLite returns.
        /// </summary>
        public List<AccountInfo> GetAllAccountInfo()
        {
            var resultList = new List<AccountInfo>();
            using (var reader = ExecuteQuery("SELECT * FROM Accounts;", null))
            {
                while (reader.Read())
                {
                    resultList.Add(ReaderToAccountInfo(reader));
                }
            }

            return resultList;
        }

        /// <summary>
        /// Matches on UID and updates the name, the flag and the folder name. Returns true only
        /// when exactly one row changed, so an unknown UID gives false and inserts nothing.
        /// </summary>
        public bool UpdateAccount(AccountInfo accountInfo)
        {
            return ExecuteNonQuery("UPDATE Accounts SET accountName=?, canGetSections=?, accountFolder=? WHERE accountUid=?;",
                new object[] { accountInfo.RemoteName, accountInfo.CanGetSections ? 1 : 0, accountInfo.FolderName, accountInfo.UID }) == 1;
        }

        /// <summary>
        /// Inserts without looking for an existing accountUid. Returns the new row id.
        /// </summary>
        public long AddAccount(string name, string remoteId, bool canGetSections, string folderName)
        {
            return ExecuteInsertQuery("INSERT INTO Accounts (accountName, accountUid, canGetSections,accountFolder) VALUES (?,?,?,?)",
                new object[] { name, remoteId, canGetSections ? 1 : 0, folderName});
        }

        /// <summary>
        /// Returns true when this account's folder with the given remote id holds a file with this
        /// exact local name. The inner joins mean folders without an account never match.
        /// </summary>
        public bool CheckExistingFileByName(string accountUID, string parentRemoteUID, string localName)
        {
            using (var reader = ExecuteQuery("SELECT FILE.id FROM Files AS FILE " +
                "JOIN Folders AS FOLDER ON FOLDER.id = FILE.folderId " +
                "JOIN Accounts AS A on FOLDER.accountId = A.id " +
                "WHERE A.accountUid = ? AND FOLDER.remoteId = ? AND FILE.localName = ?;",
                new object[] { accountUID, parentRemoteUID, localName }))
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Works like CheckExistingFileByName but for subfolders. The parent folder is found by
        /// remote id, and the account is taken from the parent row, not from the child.
        /// </summary>
        public bool CheckExistingFolderByName(string accountUID, string parentRemoteUID, string localName)
        {
            using (var reader = ExecuteQuery("SELECT FOLDER_NEW.id FROM Folders AS FOLDER_NEW " +
                "JOIN Folders AS FOLDER_PARENT ON FOLDER_PARENT.id = FOLDER_NEW.parentId " +
                "JOIN Accounts AS A on FOLDER_PARENT.accountId = A.id " +
                "WHERE A.accountUid = ? AND FOLDER_PARENT.remoteId = ? AND FOLDER_NEW.localName = ?;",
                new object[] { accountUID, parentRemoteUID, localName }))
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// The parent must be in the folder cache; otherwise 0 is returned and nothing is written.
        /// Folders are cached before their row is written, and relatedItem.Id is not set here, so
        /// the caller gets the id from the return value. Folders of the LocalFS account get a row
        /// with no account or remote fields, other folders keep their account, remote data and
        /// syncDisabled, and files go to AddFile. md5, sha256 and lastModifiedTS apply only to
        /// files.
        /// </summary>
        public long AddFileOrFolder(CreatedEvent fsEvent, FileSystemItem relatedItem,
            string? md5 = null, string? sha256 = null, long? lastModifiedTS = null, bool syncDisabled = false)
        {
            // When ParentPathDB is set, it is used to find the parent instead of ParentPath.
            var parentPath = fsEvent.ParentPathDB ?? fsEvent.ParentPath;
            var parentId = GetFolderId(parentPath);
            if (!parentId.HasValue)
            {
                return 0;
            }

            var newId = 0L;

            if (fsEvent.IsFolder)
            {
                lock (m_folderCache)
                {
                    m_folderCache.Add(relatedItem);
                }

                // relatedItem.Account is dereferenced here, so folder events need an account set.
                if (relatedItem.Account!.DBID == AccountInfo.LocalFS.DBID)
                {
                    newId = AddNonAccountFolder(parentId.Value, fsEvent.ItemName);
                }
                else
                {
                    newId = AddAccountFolder(parentId.Value, fsEvent.ItemName, relatedItem.RemoteName, relatedItem.RemoteId, relatedItem.Account.DBID, syncDisabled);
                }

            }
            else
            {
                newId = AddFile(parentId.Value, fsEvent.ItemName, relatedItem.RemoteName, relatedItem.RemoteId,
                    md5, sha256, lastModifiedTS, syncDisabled);
            }
            return newId;
        }

        /// <summary>
        /// Updates every folder with this remote id across all accounts. Returns true only when
        /// exactly one row changed, so both no match and several matches give false.
        /// </summary>
        public bool UpdateFolderSyncFlag(string remoteId, bool syncDisabled)
        {
            return ExecuteNonQuery("UPDATE Folders SET syncDisabled=? WHERE remoteId=?;",
                new object[] { syncDisabled ? 1 : 0, remoteId }) == 1;
        }

        /// <summary>
        /// All three values overwrite the row's current ones. AddFile's duplicate path calls this
        /// method.
        /// </summary>
        public bool UpdateFileHash(long itemId, string md5Hash, string sha256, long lastModifiedTS)
        {
            return ExecuteNonQuery("UPDATE Files SET md5=?, sha256=?, lastModified=? WHERE id=?;",
                new object[] { md5Hash, sha256, lastModifiedTS, itemId }) == 1;
        }

        /// <summary>
        /// Overwrites both remote fields of one row by id. Returns true when that row exists.
        /// </summary>
        public bool UpdateFileRemoteId(long itemId, string remoteId, string remoteName)
        {
            return ExecuteNonQuery("UPDATE Files SET remoteId=?, remoteName=? WHERE id=?;",
                new object[] { remoteId, remoteName, itemId }) == 1;
        }

        /// <summary>
        /// Matches by remote id across all accounts and updates every matching file. Returns true
        /// only when exactly one row changed.
        /// </summary>
        public bool UpdateFileHash(string remoteId, string md5Hash, string sha256, long lastModifiedTS)
        {
            return ExecuteNonQuery("UPDATE Files SET md5=?, sha256=?, lastModified=? WHERE remoteId=?;",
                new object[] { md5Hash, sha256, lastModifiedTS, remoteId }) == 1;
        }

        /// <summary>
        /// Follows the same rule as UpdateFolderSyncFlag: it updates every file with this remote
        /// id, and returns true only when exactly one row changed.
        /// </summary>
        public bool UpdateFileSyncFlag(string remoteId, bool syncDisabled)
        {
            return ExecuteNonQuery("UPDATE Files SET syncDisabled=? WHERE remoteId=?;",
                new object[] { syncDisabled ? 1 : 0, remoteId }) == 1;
        }

        /// <summary>
        /// Resolves the folder through the cache. An uncached folder throws ArgumentException,
        /// after GetFolderId has logged an error. A null result means the folder is known but holds
        /// no file of that name.
        /// </summary>
        public long? GetFileId(string itemName, string relativeFolderPath)
        {
            var parentId = GetFolderId(relativeFolderPath);
            if (!parentId.HasValue)
            {
                throw new ArgumentException("Folder ID cannot be resolved for file:" + itemName);
            }

            using (var reader = ExecuteQuery("SELECT id FROM Files WHERE localName = ? AND folderId = ?;", new object[] { itemName, parentId.Value }))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only in the cache, comparing paths case-insensitively. Logs an error and returns
        /// null when the folder isn't cached.
        /// </summary>
        public long? GetFolderId(string relativePath)
        {
            var folderItem = GetCachedFolder(relativePath);
            if (folderItem == null)
            {
                logger.Error("Failed to find folder for '" + relativePath + "'");
                return null;
            }

            return folderItem.Id;
        }

        /// <summary>
        /// Looks up a child folder by name in the database. An empty name returns parentId itself.
        /// A null parentId binds NULL, and parentId = NULL never matches in SQL, so this finds
        /// nothing then; GetRootFolderId finds the root instead.
        /// </summary>
        public long? GetFolderId(long? parentId, string folderName)
        {
            if (folderName.Length == 0)
            {
                return parentId;
            }

            using (var reader = ExecuteQuery("SELECT id FROM Folders WHERE parentId = ? AND localName = ?;",
                new object[] { parentId == null ? DBNull.Value : parentId.Value, folderName }))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
                else
                {
                    logger.Error($"Folder '{folderName}' ID could not be resolved for parent: {parentId}");
                }
            }
            return null;
        }

        /// <summary>
        /// The root is the row with NULL parentId. If several such rows exist, the first one SQLite
        /// returns is used.
        /// </summary>
        public long? GetRootFolderId()
        {
            using (var reader = ExecuteQuery("SELECT id FROM Folders WHERE parentId is NULL;", null))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
                else
                {
                    logger.Error("Root folder ID could not be resolved");
                }
            }
            return null;
        }

        /// <summary>
        /// The WHERE on A.accountUid discards LEFT JOIN rows that found no account, so this acts as
        /// an inner join, and folders without an account never match. Returns the first match only.
        /// </summary>
        public long? GetFolderIdByRemoteId(string accountUid, string remoteId)
        {
            using (var reader = ExecuteQuery("SELECT FOLDER.id FROM Folders AS FOLDER " +
                "LEFT JOIN Accounts AS A on FOLDER.accountId = A.id WHERE A.accountUid = ? AND FOLDER.remoteId = ?;",
                new object[] { accountUid, remoteId }))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup by account row id, without a join.
        /// </summary>
        public long? GetFolderIdByRemoteId(long accountDBId, string remoteId)
        {
            using (var reader = ExecuteQuery("SELECT FOLDER.id FROM Folders AS FOLDER WHERE FOLDER.accountId = ? AND FOLDER.remoteId = ?;",
                new object[] { accountDBId, remoteId }))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
            }

            return null;
        }

        /// <summary>
        /// As with the folder lookup, the WHERE makes both LEFT JOINs act as inner joins: only
        /// files in folders that have an account can match.
        /// </summary>
        public long? GetFileIdByRemoteId(string accountUid, string remoteId)
        {
            using (var reader = ExecuteQuery("SELECT FILE.id FROM Files AS FILE " +
                "LEFT JOIN Folders AS FOLDER on FILE.folderId = FOLDER.id " +
                "LEFT JOIN Accounts AS A on FOLDER.accountId = A.id WHERE A.accountUid = ? AND FILE.remoteId = ?;",
                new object[] { accountUid, remoteId }))
            {
                if (reader.Read())
                {
                    return (long)reader["id"];
                }
            }

            return null;
        }



        /// <summary>
        /// Does a case-sensitive, culture-sensitive comparison, and the first match wins. Cached
        /// folders loaded without a remote id have RemoteId "", so an empty remoteId argument
        /// matches one of those.
        /// </summary>
        public FileSystemItem? GetCachedFolderByRemoteId(string remoteId)
        {
            lock (m_folderCache)
            {
                foreach (FileSystemItem item in m_folderCache)
                {
                    if (String.Compare(item.RemoteId, remoteId, false /* case sensitive */) == 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the cache by row id and returns null when that folder isn't cached.
        /// </summary>
        public FileSystemItem? GetCachedFolderByLocalId(long localId)
        {
            lock (m_folderCache)
            {
                foreach (FileSystemItem item in m_folderCache)
                {
                    if (item.Id == localId)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does a case-insensitive, culture-sensitive comparison against the cached relative path,
        /// for example "Acc\Sub", as GetDBFilesystemState builds it. The first match wins.
        /// </summary>
        public FileSystemItem? GetCachedFolder(string relativePath)
        {
            lock (m_folderCache)
            {
                foreach (FileSystemItem item in m_folderCache)
                {
                    if (String.Compare(item.Path, relativePath, true /* ignore case */) == 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does the same scan by row id as GetCachedFolderByLocalId.
        /// </summary>
        public FileSystemItem? GetFolder(long folderId)
        {
            lock (m_folderCache)
            {
                foreach (FileSystemItem item in m_folderCache)
                {
                    if (item.Id == folderId)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Expects the row shape of GetDBFilesystemState's folder query: all Folders columns plus
        /// the joined account columns. The item starts without a parent object. StoredParentId
        /// keeps the row's parent id for linking later and is left unset for the root. Account is
        /// filled only when the LEFT JOIN found an account. NULL remote fields become empty
        /// strings.
        /// </summary>
        private FileSystemItem FolderRowToFSItem(SQLiteDataReader folderRow)
        {
            var id = (long)folderRow["id"];
            var folderName = (string)folderRow["localName"];
            FileSystemItem item = new FileSystemItem(false, string.Empty, folderName, null);
            item.Id = id;
            var parentId = folderRow["parentId"];
            if (parentId != DBNull.Value)
            {
                item.StoredParentId = (long?)parentId;
            }

            item.RemoteId = folderRow["remoteId"] as string ?? "";
            item.RemoteName = folderRow["remoteName"] as string ?? "";
            item.SyncDisabled = (long)folderRow["syncDisabled"] != 0;

            if (folderRow["accountUid"] != DBNull.Value)
            {
                var accountDBId = (long)folderRow["accountId"];
                var accountUID = (string)folderRow["accountUid"];
                var accountName = (string)folderRow["accountName"];
                var canGetSections = (long)folderRow["canGetSections"] != 0;
                var folderDisplayName = (string)folderRow["accountFolder"];

                item.Account = new AccountInfo(accountDBId, accountUID, accountName, folderDisplayName, canGetSections);
            }

            return item;
        }

        /// <summary>
        /// For every (localName, parentId) pair with more than one Folders row, and then for every
        /// (localName, folderId) pair in Files, keeps the first id the row query returns and
        /// deletes the others. There is no ORDER BY, so the row kept is the first SQLite returns,
        /// not necessarily the lowest id. Folder deletes go through DeleteFolderById, so the
        /// cascade also removes the files and subfolders of the extra copies. Because folders come
        /// first, files inside deleted copies are already gone before file pairs are grouped.
        /// </summary>
        private void RemoveDBDuplicates()
        {
            var duplicateList = new List<DuplicateRowInfo>();

            using (var reader = ExecuteQuery("SELECT localName, parentId FROM Folders GROUP BY localName, parentId HAVING COUNT(id) > 1", null))
            {
                while (reader.Read())
                {
                    var duplicateName = reader["localName"] as string ?? "";
                    var duplicateParentId = (long)reader["parentId"];

                    logger.Warn($"Found duplicate entries for parentId:{duplicateParentId}, folder name: '{duplicateName}'");

                    duplicateList.Add(new DuplicateRowInfo(duplicateParentId, duplicateName));
                }
            }

            // Pairs are all collected first, so no delete runs while the grouping reader is still
            // open.
            foreach (var duplicateItem in duplicateList)
            {
                var duplicateRowIDs = new List<long>();

                using (var rowReader = ExecuteQuery("SELECT id FROM Folders WHERE localName = ? AND parentId = ?",
                    new object[] { duplicateItem.LocalName, duplicateItem.ParentId }))
                {
                    while (rowReader.Read())
                    {
                        duplicateRowIDs.Add((long)rowReader["id"]);
                    }
                }
                // Fewer than two rows for a pair leaves nothing to delete, and the case is only
                // logged.
                if (duplicateRowIDs.Count > 1)
                {
                    for (int i = 1; i < duplicateRowIDs.Count; ++i)
                    {
                        DeleteFolderById(duplicateRowIDs[i]);
                    }
                }
                else
                {
                    logger.Error($"Error retrieving multiple folder duplicates for parentId:{duplicateItem.ParentId}, folder name: '{duplicateItem.LocalName}'");
                }
            }

            duplicateList.Clear();

            using (var reader = ExecuteQuery("SELECT localName, folderId FROM Files GROUP BY localName, folderId HAVING COUNT(id) > 1", null))
            {
                while (reader.Read())
                {
                    var duplicateName = reader["localName"] as string ?? "";
                    var duplicateParentId = (long)reader["folderId"];

                    logger.Warn($"Found duplicate entries for folderId:{duplicateParentId}, file name: '{duplicateName}'");

                    duplicateList.Add(new DuplicateRowInfo(duplicateParentId, duplicateName));
                }
            }

            foreach (var duplicateItem in duplicateList)
            {
                var duplicateRowIDs = new List<long>();

                using (var rowReader = ExecuteQuery("SELECT id FROM Files WHERE localName = ? AND folderId = ?",
                    new object[] { duplicateItem.LocalName, duplicateItem.ParentId }))
                {
                    while (rowReader.Read())
                    {
                        duplicateRowIDs.Add((long)rowReader["id"]);
                    }
                }
                if (duplicateRowIDs.Count > 1)
                {
                    for (int i = 1; i < duplicateRowIDs.Count; ++i)
                    {
                        DeleteFileById(duplicateRowIDs[i]);
                    }
                }
                else
                {
                    logger.Error($"Error retrieving multiple file duplicates for folderId:{duplicateItem.ParentId}, file name: '{duplicateItem.LocalName}'");
                }
            }
        }

        /// <summary>
        /// For each account, takes its first folder directly under the root and walks that folder's
        /// subtree breadth-first through a linked list. Any folder whose accountId differs from
        /// that account is deleted along with its subtree and not descended into. Accounts with no
        /// folder under the root are logged and skipped. Nothing runs when there is no root row.
        /// </summary>
        private void FixIncorrectlyMovedItems()
        {
            var rootDBId = GetRootFolderId();
            if (!rootDBId.HasValue)
            {
                return;
            }

            //Fetch folders directly under root and check if their account info is what this root belongs to
            var accounts = GetAllAccountInfo();
            foreach (var account in accounts)
            {
                LinkedList<FolderIDNameAccountInfo> nestedFolders = new LinkedList<FolderIDNameAccountInfo>();
                using (var rootChildReader = ExecuteQuery("SELECT id, remoteName FROM Folders WHERE accountId = ? AND parentId = ?;",
                    new object[] { account.DBID, rootDBId.Value }))
                {
                    if (rootChildReader.Read())
                    {
                        var id = (long)rootChildReader["id"];
                        var remoteName = rootChildReader["remoteName"] as string ?? "";
                        nestedFolders.AddLast(new FolderIDNameAccountInfo(id, remoteName, "", account.DBID));
                    }
                    else
                    {
                        logger.Warn($"Account '{account.RemoteName}'/'{account.UID}' has no corresponding folder, not synced yet?");
                        continue;
                    }
                }

                // Next is read after CheckFolderAccount has appended the children, so they are
                // visited too. Removing the handled node keeps only unvisited folders in the list.
                var nestedNode = nestedFolders.First;
                while (nestedNode != null)
                {
                    var node = nestedNode;
                    CheckFolderAccount(node.Value, account.DBID, nestedFolders);
                    nestedNode = nestedNode.Next;
                    nestedFolders.Remove(node);
                }
            }
        }

        /// <summary>
        /// A mismatched folder is deleted, and the cascade removes its subtree, so its children are
        /// not queued. Otherwise each child row is appended with the accountId it actually has, to
        /// be checked on a later pass.
        /// </summary>
        private void CheckFolderAccount(FolderIDNameAccountInfo folder, long expectedAccountDBID, LinkedList<FolderIDNameAccountInfo> nestedFolders)
        {
            if (folder.AccountDBId != expectedAccountDBID)
            {
                logger.Error($"Found folder '{folder.RemoteName}'/'{folder.RemoteId}' belonging to a different account: '{folder.AccountDBId}', expecting: '{expectedAccountDBID}', deleting from local DB");
                DeleteFolderById(folder.DBId);
                return;
            }

            //Loop through all child folders to make sure they also belong to this account
            using (var childReader = ExecuteQuery("SELECT id, remoteName, remoteId, accountId FROM Folders WHERE parentId = ?;",
                new object[] { folder.DBId }))
            {
                while (childReader.Read())
                {
                    var id = (long)childReader["id"];
                    var remoteName = childReader["remoteName"] as string ?? "";
                    var remoteId = childReader["remoteId"] as string ?? "";
                    var accountId = (long)childReader["accountId"];
                    nestedFolders.AddLast(new FolderIDNameAccountInfo(id, remoteName, remoteId, accountId));
                }
            }
        }

        /// <summary>
        /// Trims trailing dots and spaces from each account's folder name and writes the trimmed
        /// name to Accounts straight away. It then compares that name with the localName of the
        /// account's folders directly under the root and queues renames for mismatches. For
        /// example, accountFolder "Work. " becomes "Work", and a root child named "Work. " is
        /// renamed to "Work", with the account's name as its remote name. Renames run after the
        /// reader closes and bypass the cache.
        /// </summary>
        private void VerifyAccountFolderName()
        {
            var accounts = GetAllAccountInfo();
            var rootId = GetRootFolderId();
            if (!rootId.HasValue)
            {
                return;
            }

            var triggerRenameList = new List<RenameRequiredInfo>();
            foreach (var account in accounts)
            {
                // Accounts with no folder name are skipped entirely, with no trim and no
                // comparison.
                if (account.FolderName is null or "")
                {
                    continue;
                }

                if (account.FolderName.EndsWith(' ') || account.FolderName.EndsWith('.'))
                {
                    var newFolderName = account.FolderName.TrimEnd('.', ' ');
                    logger.Warn($"Found account where folder name ends with space or dot, current DB name is '{account.FolderName}', expected FS name'{newFolderName}'");
                    account.FolderName = newFolderName;
                    RenameAccountFolderByLocalIdNoCache(account.DBID, account.FolderName);
                }

                using (var folderReader = ExecuteQuery("SELECT id, localName FROM Folders WHERE parentId=? AND accountId=?",
                    new object[] { rootId.Value, account.DBID }))
                {
                    while (folderReader.Read())
                    {
                        var id = (long)folderReader["id"];
                        var localName = folderReader["localName"] as string ?? "";
                        if (string.Equals(localName, account.FolderName) == false)
                        {

                            logger.Warn($"Found account/folder name mismatch, current name is '{localName}', expected '{account.FolderName}'");
                            triggerRenameList.Add(new RenameRequiredInfo(id, account.RemoteName, account.FolderName));
                        }
                    }
                }
            }

            foreach (var rename in triggerRenameList)
            {
                RenameFolderByLocalIdNoCache(rename.AccountFolderId, rename.AccountFolderName, rename.AccountRemoteName);
            }
        }

        /// <summary>
        /// Applies the same trailing dot and space trim to every folder that has a remote id,
        /// whatever its account, and keeps the remote name. For example, "Notes.." becomes "Notes",
        /// and a name made only of dots and spaces becomes "". Does nothing when there is no root
        /// row. Renames are queued and applied after the reader closes, without touching the cache.
        /// </summary>
        public void VerifySectionAndFolderNames()
        {
            var rootId = GetRootFolderId();
            if (!rootId.HasValue)
            {
                return;
            }

            var triggerRenameList = new List<RenameRequiredInfo>();
            using (var folderReader = ExecuteQuery("SELECT id, localName, remoteName FROM Folders WHERE remoteId IS NOT NULL", null))
            {
                while (folderReader.Read())
                {
                    var id = (long)folderReader["id"];
                    var localName = folderReader["localName"] as string ?? "";
                    var remoteName = folderReader["remoteName"] as string ?? "";

                    if (localName.EndsWith(' ') || localName.EndsWith('.'))
                    {
                        var newFolderName = localName.TrimEnd('.', ' ');

                        logger.Warn($"Found section/folder name mismatch, current name is '{localName}', expected '{newFolderName}'");
                        triggerRenameList.Add(new RenameRequiredInfo(id, remoteName, newFolderName));
                    }
                }
            }

            foreach (var rename in triggerRenameList)
            {
                RenameFolderByLocalIdNoCache(rename.AccountFolderId, rename.AccountFolderName, rename.AccountRemoteName);
            }
        }

        /// <summary>
        /// Loads one account's folders and files without touching the cache. The shared root is put
        /// first when it was found in the cache. A shutdown request gives an empty list, not null.
        /// </summary>
        public LinkedList<FileSystemItem> GetDBFilesystemStateForAccount(AccountInfo accountInfo)
        {
            var fullState = GetDBFilesystemState(false, accountInfo);
            if (fullState == null)
            {
                return new LinkedList<FileSystemItem>();
            }

            var items = fullState.GetAccountItems(accountInfo.UID);
            if (fullState.SharedRootFolder != null)
            {
                items.AddFirst(fullState.SharedRootFolder);
            }
            return items;
        }

        /// <summary>
        /// Builds an in-memory tree from the database in passes: it loads folders (all, or one
        /// account's), links each to its parent object, computes relative paths from the parent
        /// chain, and loads files, which take their path and account from their folder. With
        /// bInitFolderCache it first runs the repair passes, and it also adds the root and every
        /// listed folder to the cache. Shutdown is checked before the work and on every item; a
        /// request returns null, while cache entries added so far stay.
        /// </summary>
        public DBFilesystemState? GetDBFilesystemState(bool bInitFolderCache, AccountInfo? accountInfo = null)
        {
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                return null;
            }

            if (bInitFolderCache)
            {
                // The repairs run before any folder is read, so the tree below is built from rows
                // that have already been deduplicated, checked and renamed.
                RemoveDBDuplicates();
                FixIncorrectlyMovedItems();
                VerifyAccountFolderName();
                VerifySectionAndFolderNames();
            }

            Dictionary<long, FileSystemItem> folderMap = new Dictionary<long, FileSystemItem>();

            DBFilesystemState state = new DBFilesystemState();
            var folderSelectQuery = "SELECT F.*, ACC.accountUid, ACC.accountName, ACC.canGetSections, ACC.accountFolder"
                            + " FROM Folders as F"
                            + " LEFT JOIN Accounts AS ACC ON ACC.id = F.accountId";
            // The filter clause and its one parameter are added together, so the single ? receives
            // the UID.
            if (accountInfo != null)
            {
                folderSelectQuery += " WHERE ACC.accountUid = ?";
            }
            folderSelectQuery += ";";

            object[]? queryParams = null;
            if (accountInfo != null)
            {
                queryParams = new object[] { accountInfo.UID };
            }

            var rootId = GetRootFolderId();
            FileSystemItem? sharedRootFolder;
            // With an account filter, the root row has no account and is not selected, so the root
            // is taken from the cache and put in folderMap. Linking the account folders then needs
            // the root cached by an earlier full load; without it, the folderMap lookup for their
            // parent throws.
            if (rootId.HasValue && accountInfo != null)
            {
                sharedRootFolder = GetCachedFolderByLocalId(rootId.Value);
                if (sharedRootFolder != null)
                {
                    state.SharedRootFolder = sharedRootFolder;

                    folderMap.Add(sharedRootFolder.Id, sharedRootFolder);
                }
            }

            using (var folderReader = ExecuteQuery(folderSelectQuery, queryParams))
            {
                while (folderReader.Read())
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return null;
                    }

                    FileSystemItem folderItem = FolderRowToFSItem(folderReader);
                    // Direct children of the root are account folders. Each one is flagged and its
                    // folder name registered with FileSystemMonitor, which needs a non-null
                    // Account.
                    if (rootId.HasValue)
                    {
                        if (folderItem.StoredParentId == rootId)
                        {
                            folderItem.IsAccountFolder = true;
                            FileSystemMonitor.Instance.AddAccountFolder(folderItem.Account!.FolderName);
                        }
                    }
                    folderMap.Add(folderItem.Id, folderItem);

                    // The root row becomes SharedRootFolder and goes into no account list. Every
                    // other folder is listed under its account's UID.
                    if (folderItem.Id == rootId)
                    {
                        state.SharedRootFolder = folderItem;
                        if (bInitFolderCache)
                        {
                            lock (m_folderCache)
                            {
                                m_folderCache.Add(folderItem);
                            }
                        }
                    }
                    else
                    {
                        state.GetAccountItems(folderItem.Account!.UID).AddLast(folderItem);
                    }
                }
            }

            //Fix folders connections
            foreach (var folderList in state.FoldersPerAccount)
            {
                for (var folderNode = folderList.Value.First; folderNode != null; folderNode = folderNode.Next)
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return null;
                    }
                    var folderItem = folderNode.Value;
                    if (folderItem.StoredParentId != null)
                    {
                        // Every stored parent must be in folderMap, loaded by the same query or
                        // taken from the cache as the root; otherwise the indexer throws
                        // KeyNotFoundException.
                        folderItem.Parent = folderMap[folderItem.StoredParentId.Value];
                    }

                    if (bInitFolderCache)
                    {
                        lock (m_folderCache)
                        {
                            m_folderCache.Add(folderItem);
                        }
                    }
                }
            }

            //Fix paths from root to child files and folders
            foreach (var folderList in state.FoldersPerAccount)
            {
                var listItem = folderList.Value.First;
                var stackStr = new Stack<string>();
                while (listItem != null)
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return null;
                    }

                    var item = listItem.Value;
                    // Items without a parent are skipped and keep the path they were constructed
                    // with.
                    if (item.Parent == null)
                    {
                        listItem = listItem.Next;
                        continue;
                    }

                    // Example: "Sub" under "Acc" under the root "Root" pushes Sub, Acc, Root. The
                    // Pop removes Root, ToArray yields the rest from the top as [Acc, Sub], and
                    // the path becomes "Acc\Sub". Names are used rather than parent paths, so list
                    // order doesn't matter.
                    stackStr.Push(item.Name);

                    var parentItem = item.Parent;
                    while (parentItem != null)
                    {
                        stackStr.Push(parentItem.Name);
                        parentItem = parentItem.Parent;
                    }
                    //stack must have the root folder element as first, remove it
                    stackStr.Pop();

                    item.Path = Path.Combine(stackStr.ToArray());
                    stackStr.Clear();
                    listItem = listItem.Next;
                }
            }

            //After folders tree-list is fixed and child files are initialized
            //Populate files to proper lists with reference to their parent folder
            var fileSelectQuery = "SELECT * FROM Files";
            // Files are loaded only once every folder path is final, because FileRowToFSItem
            // builds each file's path from its folder's Path.
            queryParams = null;

            if (accountInfo != null)
            {
                fileSelectQuery = "SELECT FI.* FROM Files as FI" +
                    " LEFT JOIN Folders AS FO ON" +
                    " FO.id = FI.folderId" +
                    " LEFT JOIN Accounts AS ACC ON" +
                    " ACC.id = FO.accountId" +
                    " WHERE ACC.accountUid = ?";
                queryParams = new object[] { accountInfo.UID };
            }

            using (var fileReader = ExecuteQuery(fileSelectQuery, queryParams))
            {
                while (fileReader.Read())
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                    {
                        return null;
                    }
                    // folderMap[folderId] throws if the file's folder wasn't loaded. With an
                    // account filter, files are selected by their folder's account, so their
                    // folders are in the map.
                    FileSystemItem fileItem = FileRowToFSItem(fileReader, folderMap);
                    state.GetAccountItems(fileItem.Account!.UID).AddLast(fileItem);
                }
            }
            folderMap.Clear();
            return state;
        }


        /// <summary>
        /// Reads one file by name under the parent's id without a folder map, then attaches the
        /// parent and its account. FileRowToFSItem sets the path only when it sets the parent
        /// itself, so this item keeps its constructed path. Returns null when no such file exists.
        /// </summary>
        public FileSystemItem? GetFileInfoWithoutParent(string itemName, FileSystemItem parent)
        {
            FileSystemItem? item = null;
            using (var fileReader = ExecuteQuery("SELECT * FROM Files WHERE localName=? AND folderId=?;", new object[] { itemName, parent.Id }))
            {
                if (fileReader.Read())
                {
                    item = FileRowToFSItem(fileReader, null);
                    item.Parent = parent;
                    item.Account = parent.Account;
                }
            }
            return item;
        }

        /// <summary>
        /// A null folderMap gives an item with no parent, path or account. NULL remoteId and
        /// remoteName become empty strings, NULL hashes stay null, and a NULL lastModified leaves
        /// LastModifiedTSUnix unset.
        /// </summary>
        private FileSystemItem FileRowToFSItem(SQLiteDataReader fileRow, Dictionary<long, FileSystemItem>? folderMap)
        {
            var parentId = (long)fileRow["folderId"];
            FileSystemItem fileItem = new FileSystemItem(true, string.Empty, (string)fileRow["localName"], (folderMap != null ? folderMap[parentId] : null));
            fileItem.Id = (long)fileRow["id"];
            fileItem.StoredParentId = parentId;
            fileItem.RemoteId = fileRow["remoteId"] as string ?? "";
            fileItem.RemoteName = fileRow["remoteName"] as string ?? "";
            fileItem.MD5 = fileRow["md5"] as string;
            fileItem.SHA256 = fileRow["sha256"] as string;
            fileItem.SyncDisabled = (long)fileRow["syncDisabled"] != 0;
            var timestampValue = fileRow["lastModified"];
            if (timestampValue != DBNull.Value)
            {
                fileItem.LastModifiedTSUnix = (long?)timestampValue;
            }
            if (fileItem.Parent != null)
            {
                fileItem.Path = Path.Combine(fileItem.Parent.Path, fileItem.Name);
                fileItem.Account = fileItem.Parent.Account;
            }
            return fileItem;
        }

        /// <summary>
        /// Rebuilds stored events in the order SQLite returns them, since there is no ORDER BY. A
        /// type equal to EEventType.Renamed gives a RenamedEvent, and every other type a
        /// MovedEvent. Parent paths and item names come from the stored paths:
        /// Path.GetDirectoryName of "A\b.txt" is "A", and of a top-level "b.txt" is "". Every
        /// loaded event is marked NestedItemsProcessed.
        /// </summary>
        public LinkedList<FSEventBase> GetDBEventQueue()
        {
            LinkedList<FSEventBase> eventsList = new LinkedList<FSEventBase>();

            using (var eventReader = ExecuteQuery("SELECT * FROM StoredEvents", null))
            {
                while (eventReader.Read())
                {
                    var eventType = (long)eventReader["eventType"];
                    RenamedOrMovedEvent fsEvent;

                    var oldPath = eventReader["oldPath"] as string ?? "";
                    var oldParentPath = Path.GetDirectoryName(oldPath) ?? "";
                    var timestamp = DateTime.FromBinary((long)eventReader["timestamp"]);
                    if (eventType == (int)EEventType.Renamed)
                    {
                        fsEvent = new RenamedEvent(oldPath, oldParentPath, timestamp);
                    }
                    else
                    {
                        fsEvent = new MovedEvent(oldPath, oldParentPath, timestamp);
                    }

                    fsEvent.DbID = (long)eventReader["id"];

                    var isFolder = (long)eventReader["isFolder"];
                    fsEvent.IsFolder = isFolder != 0;
                    fsEvent.NestedItemsProcessed = true;

                    fsEvent.Path = eventReader["path"] as string ?? "";
                    fsEvent.ParentPath = Path.GetDirectoryName(fsEvent.Path) ?? "";
                    fsEvent.OldPath = oldPath;
                    fsEvent.OldParentPath = oldParentPath;
                    fsEvent.ItemName = Path.GetFileName(fsEvent.Path) ?? "";

                    eventsList.AddLast(fsEvent);
                }
            }

            return eventsList;
        }

        /// <summary>
        /// Closes the connection and clears the field. A close failure is only logged, and the
        /// field is cleared anyway, so OpenDB can run again. When the DB was never opened, it only
        /// clears the field.
        /// </summary>
        public void CloseDB()
        {
            try
            {
                if (m_connection != null)
                {
                    m_connection.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error("Error opening existing DB: ", e);
            }
            m_connection = null;
        }

        /// <summary>
        /// Holds the parent id and name of a pair that has more than one row. RemoveDBDuplicates
        /// collects these for folders and files alike.
        /// </summary>
        private struct DuplicateRowInfo
        {
            public long ParentId { get; set; }
            public string LocalName { get; set; }

            public DuplicateRowInfo(long parentId, string name)
            {
                ParentId = parentId;
                LocalName = name;
            }
        }

        /// <summary>
        /// Holds a pending rename: the Folders row id, the remote name to store and the new local
        /// name, applied after the reading query closes.
        /// </summary>
        private struct RenameRequiredInfo
        {
            public long AccountFolderId { get; set; }
            public string AccountRemoteName { get; set; }
            public string AccountFolderName { get; set; }

            public RenameRequiredInfo(long accountFolderId, string accountRemoteName, string accountFolderName)
            {
                AccountFolderId = accountFolderId;
                AccountRemoteName = accountRemoteName;
                AccountFolderName = accountFolderName;
            }
        }

        /// <summary>
        /// A work item of FixIncorrectlyMovedItems' breadth-first walk: the folder row id, the
        /// remote name and id for logging, and the account row id the row actually has.
        /// </summary>
        private struct FolderIDNameAccountInfo
        {
            public long DBId { get; set; }
            public string RemoteName { get; set; }
            public string RemoteId { get; set; }
            public long AccountDBId { get; set; }
            
            public FolderIDNameAccountInfo(long folderId, string remoteName, string remoteId, long accountDBId)
            {
                DBId = folderId;
                RemoteName = remoteName;
                RemoteId = remoteId;
                AccountDBId = accountDBId;
            }
        }
    }
}
