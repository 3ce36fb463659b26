/*
 * Checks the database layer against a new folder in the system temp directory. Each test opens the
 * database there through the DbAPI singleton and uses the shared root folder read from the stored
 * file system state. The test instance closes the database and deletes the folder when it is
 * disposed. One test renames a file row by its local id and looks the file up under both names.
 * The other writes an event row straight into the StoredEvents table with raw SQL and reads it
 * back through the event queue.
 */
using Norvinix.Dto;
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace Norvinix.Tests
{
    /// <summary>
    /// The database on a new storage folder: renames by id and the stored event queue.
    /// </summary>
    public class DbAPITests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, and the GUID in the folder name gives each instance
        /// its own storage.
        /// </summary>
        private readonly string storage = Path.Combine(Path.GetTempPath(), "norvinix-db-test-" + Guid.NewGuid().ToString("N"));
        private readonly FileSystemItem root;

        public DbAPITests()
        {
            Directory.CreateDirectory(storage);
            Assert.True(DbAPI.Instance.OpenDB(storage, true));
            root = DbAPI.Instance.GetDBFilesystemState(true).SharedRootFolder;
        }

        public void Dispose()
        {
            // The database is closed first so the SQLite file is no longer held open when the
            // recursive delete runs.
            DbAPI.Instance.CloseDB();
            Directory.Delete(storage, true);
        }

        [Fact]
        public void FileRenamedByItsIdIsFoundUnderTheNewName()
        {
            var file = new FileSystemItem(true, "a.txt", "a.txt", root);
            DbAPI.Instance.AddFile(file);

            // The return value is the count of changed rows, so 1 means exactly the row for this
            // id.
            Assert.Equal(1, DbAPI.Instance.RenameFileByLocalId(file.Id, "b.txt", "b remote.txt"));

            Assert.Null(DbAPI.Instance.GetFileInfoWithoutParent("a.txt", root));
            Assert.Equal("b remote.txt", DbAPI.Instance.GetFileInfoWithoutParent("b.txt", root).RemoteName);
        }

        [Fact]
        public void StoredEventsAreLoadedBack()
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(storage, DbAPI.DB_FOLDER_NAME, DbAPI.DB_FILE_NAME)))
            using (var insert = new SQLiteCommand("INSERT INTO StoredEvents (eventType, isFolder, path, oldPath, timestamp) VALUES (?,?,?,?,?)", connection))
            {
                connection.Open();
                // The parameters are positional and unnamed, so they are added in the column order
                // of the INSERT: event type, folder flag, new path, old path, and a timestamp as
                // DateTime binary.
                foreach (object value in new object[] { (int)EEventType.Renamed, 1, Path.Combine("Team", "New"), Path.Combine("Team", "Old"), DateTime.UtcNow.ToBinary() })
                    insert.Parameters.AddWithValue(null, value);
                insert.ExecuteNonQuery();
            }

            var renamed = Assert.IsType<RenamedEvent>(Assert.Single(DbAPI.Instance.GetDBEventQueue()));
            Assert.True(renamed.IsFolder);
            Assert.Equal(Path.Combine("Team", "Old"), renamed.OldPath);
            // The item name is the last segment of the stored path, so Team/New yields New.
            Assert.Equal("New", renamed.ItemName);
        }
    }
}
