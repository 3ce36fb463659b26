/*
 * Tests the static helpers: the registry entries for shell integration, conversion of remote names
 * into valid local names, account-folder prefixes of paths, and refreshing cached paths after a
 * folder is renamed. Tests that change the shared LocalStoragePath save it first and restore it in
 * a finally block.
 */
using Microsoft.Win32;
using Norvinix.Dto;
using Norvinix.Util;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Norvinix.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ShellIntegrationFlagsAreWrittenAndReadBack()
        {
            string storage = LocalConfiguration.Settings.LocalStoragePath;
            try
            {
                LocalConfiguration.Settings.LocalStoragePath = Path.Combine(Path.GetTempPath(), "norvinix-registry-test");
                // Context menu and autostart bits are set and the folder-link bit is clear, so the
                // general shell-integration check fails.
                ProcessUtils.HandleRegistryFlags(ProcessUtils.CTXMENU_CMD_MASK | ProcessUtils.AUTOSTART_CMD_MASK, false);
                Assert.True(ProcessUtils.IsContextMenuActive(Registry.CurrentUser));
                Assert.True(ProcessUtils.IsStartupActive(Registry.CurrentUser));
                Assert.False(ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, true));

                // A clear bit removes its entry; the folder shortcut follows the storage folder.
                ProcessUtils.HandleRegistryFlags(ProcessUtils.FOLDERLINK_CMD_MASK, false);
                Assert.False(ProcessUtils.IsContextMenuActive(Registry.CurrentUser));
                Assert.False(ProcessUtils.IsStartupActive(Registry.CurrentUser));
                // With false as the second argument, the check requires the folder link to match
                // the current storage path. After the path moves it fails, while true still
                // passes.
                Assert.True(ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, false));

                LocalConfiguration.Settings.LocalStoragePath += "-moved";
                Assert.False(ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, false));
                Assert.True(ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, true));
            }
            finally
            {
                // Passing no bits removes every entry, which the assertion after the finally block
                // confirms. The storage path is restored whether or not an assertion failed.
                ProcessUtils.HandleRegistryFlags(0, true);
                LocalConfiguration.Settings.LocalStoragePath = storage;
            }
            Assert.False(ProcessUtils.IsShellIntegrationActive(Registry.CurrentUser, true));
        }

        /// <summary>
        /// The ':' '?' '/' and '\\' characters become '_', a trailing dot and space are trimmed,
        /// and ".." becomes a single "_". For example, "a:b?.txt" gives "a_b_.txt". File and folder
        /// conversion must agree.
        /// </summary>
        [Theory]
        [InlineData("a:b?.txt", "a_b_.txt")]
        [InlineData("report. ", "report")]
        [InlineData("x/y\\z", "x_y_z")]
        [InlineData("..", "_")]
        public void RemoteNamesBecomeValidLocalNames(string remoteName, string localName)
        {
            Assert.Equal(localName, NameUtils.ToValidFileName(remoteName));
            Assert.Equal(localName, NameUtils.ToValidFolderName(remoteName));
        }

        [Fact]
        public void AccountFolderPrefixKeepsMovesInsideOneAccount()
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            string storage = Path.Combine(Path.GetTempPath(), "Store") + sep;
            // A relative path gives its first segment plus a separator. A path under storage keeps
            // the storage prefix, giving storage + "Team" + separator.
            Assert.Equal("Team" + sep, NameUtils.GetAccountFolderPrefix(Path.Combine("Team", "Docs", "a.txt"), storage));
            Assert.Equal(storage + "Team" + sep, NameUtils.GetAccountFolderPrefix(Path.Combine(storage, "Team", "a.txt"), storage));
            // The lower-invariant variant lowercases the prefix: "Team" gives "team".
            Assert.Equal("team" + sep, NameUtils.GetAccountFolderPrefix_LowerInvariant(Path.Combine("Team", "a.txt"), storage));
            // An account folder alone, or a path outside the storage folder, has no prefix.
            Assert.Equal("", NameUtils.GetAccountFolderPrefix("Team", storage));
            Assert.Equal("", NameUtils.GetAccountFolderPrefix(Path.Combine(Path.GetTempPath(), "Other", "Team", "a.txt"), storage));
        }

        [Fact]
        public void RenamedFolderRefreshesThePathsUnderIt()
        {
            // The tree runs root, Team, Docs, a.txt, and the list holds them out of order. The
            // update must still find the file under Docs.
            var root = new FileSystemItem(false, "", "store", null);
            var team = new FileSystemItem(false, "Team", "Team", root);
            var docs = new FileSystemItem(false, Path.Combine("Team", "Docs"), "Docs", team);
            var file = new FileSystemItem(true, Path.Combine("Team", "Docs", "a.txt"), "a.txt", docs);
            var items = new List<FileSystemItem> { root, file, docs, team };

            docs.Rename("Papers");
            NameUtils.UpdateCachedFolderPaths(docs, items);

            Assert.Equal(Path.Combine("Team", "Papers"), docs.Path);
            Assert.Equal(Path.Combine("Team", "Papers", "a.txt"), file.Path);
            // Only the renamed folder and its descendants change; the parent keeps its path.
            Assert.Equal("Team", team.Path);
        }
    }
}
