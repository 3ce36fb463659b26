/*
 * Tests the comparison that turns a stored tree and a newly listed tree into events by remote id.
 * Each test builds both trees from the same helper as linked lists, with parents before children
 * and files appended after. Items with the same remote id therefore match across the two trees.
 * The trees go to CompareStatesByRemoteUID with the account uid "team", and the test reads the
 * events collected in the UIDDiff.
 */
using Norvinix.Dto;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Norvinix.Tests
{
    /// <summary>
    /// The remote-id diff of a full listing against the stored state, as the poll runs it.
    /// </summary>
    public class FileSystemScannerTests
    {
        /// <summary>
        /// Both trees of a test share these two accounts, so matching items carry the same account.
        /// </summary>
        private static readonly AccountInfo Team = new AccountInfo(1, "team", "Team", "Team", true);
        private static readonly AccountInfo Crew = new AccountInfo(2, "crew", "Crew", "Crew", true);

        private static FileSystemItem Folder(string uid, string name, FileSystemItem parent, AccountInfo account, bool isAccountFolder = false)
        {
            return new FileSystemItem(uid, name, parent) { Account = account, IsAccountFolder = isAccountFolder };
        }

        /// <summary>The root, Team's account folder and its folders Documents and Reports.</summary>
        private static LinkedList<FileSystemItem> Tree(out FileSystemItem documents, out FileSystemItem reports)
        {
            // The root has no parent and no account. The account folder is flagged so it can be
            // told apart from ordinary folders.
            var root = new FileSystemItem(false, "", "storage", null);
            var team = Folder("team", "Team", root, Team, true);
            documents = Folder("documents", "Documents", team, Team);
            reports = Folder("reports", "Reports", documents, Team);
            return new LinkedList<FileSystemItem>(new[] { root, team, documents, reports });
        }

        [Fact]
        public void FileMovedBetweenKnownFoldersIsOneMoveAndNoDelete()
        {
            var stored = Tree(out var storedDocuments, out var storedReports);
            stored.AddLast(new FileSystemItem("v1", "a", "a.txt", storedDocuments) { Account = Team });
            stored.AddLast(new FileSystemItem("v1", "r", "r.txt", storedReports) { Account = Team });
            // In the listing, a.txt has the same remote id "a" but sits under Reports instead of
            // Documents.
            var listed = Tree(out _, out var listedReports);
            listed.AddLast(new FileSystemItem("v1", "a", "a.txt", listedReports) { Account = Team });
            listed.AddLast(new FileSystemItem("v1", "r", "r.txt", listedReports) { Account = Team });

            var diff = new UIDDiff();
            FileSystemScanner.CompareStatesByRemoteUID("team", stored, listed, diff);

            // There must be a single event, the move, with no delete at the old place and no
            // create at the new one.
            var moved = Assert.IsType<MovedEvent>(Assert.Single(diff.OrderedEvents));
            Assert.Equal(System.IO.Path.Combine("Team", "Documents", "Reports", "a.txt"), moved.Path);
        }

        [Fact]
        public void NewAccountReportsOnlyItsOwnAccountFolderAsCreated()
        {
            var listed = Tree(out _, out _);
            // Crew's account folder is listed, but the comparison runs for team, so Crew must not
            // be reported.
            listed.AddLast(Folder("crew", "Crew", listed.First.Value, Crew, true));

            var diff = new UIDDiff();
            // With an empty stored state, everything listed is new.
            FileSystemScanner.CompareStatesByRemoteUID("team", new LinkedList<FileSystemItem>(), listed, diff);

            var created = diff.OrderedEvents.Where(e => e.IsFolder && e.RelatedItem.IsAccountFolder).Select(e => e.ItemName);
            Assert.Equal(new[] { "Team" }, created);
        }
    }
}
