using Norvinix.API;
using Norvinix.Dto;
using Norvinix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Norvinix.Tests
{
    /// <summary>
    /// APIClient against the stand-in file server: listing, the audit sync log, the change calls
    /// (checked on the served folder), refused permissions and failed requests.
    /// </summary>
    public class APIClientTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets its own
        /// environment and server, and the constructor and Dispose run around every single test.
        /// </summary>
        private readonly TestEnvironment env = new TestEnvironment();
        private readonly APIClient client = new APIClient();

        public APIClientTests()
        {
            var settings = LocalConfiguration.Settings;
            // The token comes straight from the server, which skips the sign-in flow. ValidUntil
            // is stored in DateTime ticks and set 900 seconds ahead.
            settings.UserAccount.AccessToken = env.Server.IssueAccessToken();
            settings.UserAccount.ValidUntil = DateTime.UtcNow.AddSeconds(900).Ticks;
            // A fresh key for each test. The rename theory depends on this key to tell the
            // client's own changes from those of another client, because the key is copied into
            // the audit events that a request causes.
            settings.ApiSettings.UniqueRequestKey = Guid.NewGuid().ToString("N");
            Assert.True(DbAPI.Instance.OpenDB(env.Storage, true));
            Assert.NotNull(DbAPI.Instance.GetDBFilesystemState(true));
        }

        public void Dispose()
        {
            DbAPI.Instance.CloseDB();
            env.Dispose();
        }

        /// <summary>
        /// Paths are rooted at the account folder "Team" under env.Served. For example,
        /// Served("Documents", "a.txt") gives &lt;served&gt;/Team/Documents/a.txt, and Served()
        /// with no parts gives the account folder itself.
        /// </summary>
        private string Served(params string[] parts) => Path.Combine(new[] { env.Served, "Team" }.Concat(parts).ToArray());

        /// <summary>The one account's full listing, as the program fetches it on a full sync.</summary>
        private AuditLogResult FullSync() => Assert.Single(client.GetRemoteFSStatePerAccount(new Dictionary<string, AuditLogResult>(), true));

        /// <summary>
        /// Single throws when no item, or more than one item, has the name, so the tests depend on
        /// every name in the served tree being unique.
        /// </summary>
        private static FileSystemItem Item(AuditLogResult r, string name) => r.FullSyncResult.Single(i => i.Name == name);

        [Fact]
        public void FullSyncListsTheAccountWithItsFoldersAndFiles()
        {
            var result = FullSync();

            Assert.False(string.IsNullOrEmpty(result.AccountUID));
            var account = Item(result, "Team");
            Assert.True(account.IsAccountFolder);
            Assert.Equal(result.AccountUID, account.Account.UID);
            var names = result.FullSyncResult.Select(i => i.Name).ToList();
            // The order is compared exactly, so any change in the order in which the server lists
            // items fails this test.
            Assert.Equal(new[] { "storage", "Team", "Documents", "Reports", "r.txt", "a.txt" }, names);
            var a = Item(result, "a.txt");
            Assert.True(a.IsFile);
            Assert.Same(Item(result, "Documents"), a.Parent);
            Assert.Same(Item(result, "Reports"), Item(result, "r.txt").Parent);
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", a.MD5); // md5("hello")
            // The SHA-256 of the same five-byte content "hello" that a.txt holds.
            Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", a.SHA256);
        }

        [Fact]
        public void FileAddedOnDiskComesAsCreatedEvent()
        {
            var result = FullSync();
            // The file is written after the full sync, so only the audit trail can report it.
            File.WriteAllText(Served("Documents", "new.txt"), "new");

            // The full-sync items serve as the known local state, which is why exactly one event
            // is expected.
            var log = client.GetRecentAuditTrailSyncLog(result.FullSyncResult.ToList(), result.AccountUID, result);

            Assert.False(log.FullSyncRequired);
            var created = Assert.IsType<CreatedEvent>(Assert.Single(log.SyncLogEventQueue));
            Assert.Equal("new.txt", created.ItemName);
            Assert.False(created.IsFolder);
            Assert.NotNull(log.LastProcessedEventTS);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RenameComesAsEventUnlessMadeWithOwnRequestKey(bool ownKey)
        {
            var result = FullSync();
            string key = LocalConfiguration.Settings.ApiSettings.UniqueRequestKey;
            if (!ownKey)
            {
                // Under another key, the rename's audit event does not carry this client's own
                // key, so it should come back as an event. The key is restored before the log is
                // read. If the assertion below fails first, the key stays changed, but the next
                // test sets a new one anyway.
                LocalConfiguration.Settings.ApiSettings.UniqueRequestKey = "another-client";
            }
            Assert.Equal("b.txt", client.RenameFile(result.AccountUID, Item(result, "a.txt").RemoteId, "b.txt"));
            LocalConfiguration.Settings.ApiSettings.UniqueRequestKey = key;

            var log = client.GetRecentAuditTrailSyncLog(result.FullSyncResult.ToList(), result.AccountUID, result);

            Assert.False(log.FullSyncRequired);
            Assert.NotNull(log.LastProcessedEventTS);
            if (ownKey)
            {
                // The client's own rename yields no event, yet the timestamp of the last processed
                // event still moves forward.
                Assert.Empty(log.SyncLogEventQueue);
            }
            else
            {
                var renamed = Assert.IsType<RenamedEvent>(Assert.Single(log.SyncLogEventQueue));
                Assert.Equal("b.txt", renamed.ItemName);
                // Event paths start at the account folder, not at the served root.
                Assert.Equal(Path.Combine("Team", "Documents", "b.txt"), renamed.Path);
            }
        }

        [Fact]
        public void RenameFileRenamesOnServer()
        {
            var result = FullSync();
            Assert.Equal("b.txt", client.RenameFile(result.AccountUID, Item(result, "a.txt").RemoteId, "b.txt"));
            Assert.False(File.Exists(Served("Documents", "a.txt")));
            Assert.Equal("hello", File.ReadAllText(Served("Documents", "b.txt")));
        }

        [Fact]
        public void MoveFileMovesOnServer()
        {
            var result = FullSync();
            string reports = Item(result, "Reports").RemoteId;
            // MoveFile returns the id of the destination folder.
            Assert.Equal(reports, client.MoveFile(result.AccountUID, Item(result, "a.txt").RemoteId, reports));
            Assert.False(File.Exists(Served("Documents", "a.txt")));
            Assert.Equal("hello", File.ReadAllText(Served("Documents", "Reports", "a.txt")));
        }

        [Fact]
        public void DeleteFileDeletesOnServer()
        {
            var result = FullSync();
            Assert.NotNull(client.DeleteFile(result.AccountUID, Item(result, "a.txt").RemoteId));
            Assert.False(File.Exists(Served("Documents", "a.txt")));
            // Checks that the delete removed only its target and left the file in the subfolder in
            // place.
            Assert.True(File.Exists(Served("Documents", "Reports", "r.txt")));
        }

        [Fact]
        public void RenameFolderRenamesOnServer()
        {
            var result = FullSync();
            Assert.Equal("Archive", client.RenameFolder(result.AccountUID, Item(result, "Reports").RemoteId, "Archive"));
            Assert.False(Directory.Exists(Served("Documents", "Reports")));
            Assert.True(File.Exists(Served("Documents", "Archive", "r.txt")));
        }

        [Fact]
        public void MoveFolderMovesOnServer()
        {
            // Old is created before the full sync, so that it has a remote id to move into.
            Directory.CreateDirectory(Served("Documents", "Old"));
            var result = FullSync();
            string old = Item(result, "Old").RemoteId;
            Assert.Equal(old, client.MoveFolder(result.AccountUID, Item(result, "Reports").RemoteId, old));
            Assert.False(Directory.Exists(Served("Documents", "Reports")));
            Assert.True(File.Exists(Served("Documents", "Old", "Reports", "r.txt")));
        }

        [Fact]
        public void DeleteFolderDeletesOnServer()
        {
            var result = FullSync();
            Assert.NotNull(client.DeleteFolder(result.AccountUID, Item(result, "Reports").RemoteId));
            Assert.False(Directory.Exists(Served("Documents", "Reports")));
            Assert.True(File.Exists(Served("Documents", "a.txt")));
        }

        [Fact]
        public void RenameAccountRenamesOnServer()
        {
            var result = FullSync();
            Assert.Equal("Crew", client.RenameAccount(result.AccountUID, "Crew"));
            Assert.False(Directory.Exists(Served()));
            Assert.True(File.Exists(Path.Combine(env.Served, "Crew", "Documents", "a.txt")));
        }

        [Fact]
        public void ReadOnlyFolderRefusesRenameAndDelete()
        {
            File.WriteAllText(Served("Documents", "Reports", ".readonly"), "");
            var result = FullSync();

            Assert.Null(client.RenameFile(result.AccountUID, Item(result, "r.txt").RemoteId, "s.txt"));
            Assert.Null(client.DeleteFile(result.AccountUID, Item(result, "r.txt").RemoteId));
            Assert.Null(client.RenameFolder(result.AccountUID, Item(result, "Reports").RemoteId, "Archive"));
            Assert.Null(client.DeleteFolder(result.AccountUID, Item(result, "Reports").RemoteId));
            Assert.Equal("report", File.ReadAllText(Served("Documents", "Reports", "r.txt")));
            Assert.False(File.Exists(Served("Documents", "Reports", "s.txt")));
        }

        [Fact]
        public void UnknownUidThrowsHttpException()
        {
            var result = FullSync();
            // Unknown ids throw, unlike the permission refusals above, which give null. The last
            // line checks that the failed delete left a.txt in place.
            Assert.Throws<HttpException>(() => client.DeleteFile(result.AccountUID, "no-such-file"));
            Assert.Throws<HttpException>(() => client.RenameAccount("no-such-account", "X"));
            Assert.True(File.Exists(Served("Documents", "a.txt")));
        }

        [Fact]
        public void StoppedServerThrowsHttpException()
        {
            // With the listener stopped, the request cannot connect, and the client reports this
            // as an HttpException as well.
            env.Server.Stop();
            Assert.Throws<HttpException>(() => client.GetRemoteFSStatePerAccount(new Dictionary<string, AuditLogResult>(), true));
        }
    }
}
