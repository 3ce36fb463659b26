using Norvinix.Dto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Norvinix.Util
{
    /// <summary>
    /// Turns remote names into local ones and works with the paths of the storage folder.
    /// </summary>
    internal static class NameUtils
    {
        /// <summary>
        /// Characters no file or folder name may hold on any desktop the program runs on.
        /// </summary>
        private static readonly char[] INVALID_NAME_CHARS = "<>:\"/\\|?*".ToCharArray();

        public static string ToValidFileName(string name)
        {
            return ToValidName(name);
        }

        public static string ToValidFolderName(string name)
        {
            return ToValidName(name);
        }

        /// <summary>
        /// Invalid and control characters become '_', trailing dots and spaces are dropped, and a
        /// name left empty or made only of dots becomes "_".
        /// </summary>
        private static string ToValidName(string name)
        {
            var sb = new StringBuilder(name ?? "");
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] < ' ' || INVALID_NAME_CHARS.Contains(sb[i]))
                {
                    sb[i] = '_';
                }
            }

            string valid = sb.ToString().TrimEnd('.', ' ');
            return valid.Length == 0 ? "_" : valid;
        }

        /// <summary>
        /// Lower-case hex, two digits a byte.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A new file path in the storage folder's download folder, so a finished download moves
        /// into place on the same volume.
        /// </summary>
        public static string GetTempFilePath()
        {
            return Path.Combine(LocalConfiguration.Settings.LocalStoragePath, DbAPI.DB_FOLDER_NAME, DbAPI.DOWNLOADS_FOLDER_NAME, Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>
        /// The part of the path up to and including the separator after its account folder: for a
        /// path under storagePath that is storagePath plus the account folder, for a relative path
        /// the account folder alone. Empty when the path holds no account folder and more.
        /// </summary>
        public static string GetAccountFolderPrefix(string path, string storagePath)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            string root = "";
            if (Path.IsPathRooted(path))
            {
                root = storagePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? storagePath : storagePath + Path.DirectorySeparatorChar;
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
            }

            int idx = path.IndexOf(Path.DirectorySeparatorChar, root.Length);
            return idx <= root.Length ? "" : path.Substring(0, idx + 1);
        }

        public static string GetAccountFolderPrefix_LowerInvariant(string path, string storagePath)
        {
            return GetAccountFolderPrefix(path, storagePath).ToLowerInvariant();
        }

        /// <summary>
        /// After item was renamed or moved, rebuilds its cached Path and that of every item under it
        /// in items, parents before children.
        /// </summary>
        public static void UpdateCachedFolderPaths(FileSystemItem item, IEnumerable<FileSystemItem> items)
        {
            item.RebuildPath();

            var descendants = new List<KeyValuePair<int, FileSystemItem>>();
            foreach (var candidate in items)
            {
                int depth = 0;
                for (var parent = candidate.Parent; parent != null; parent = parent.Parent)
                {
                    depth++;
                    if (parent == item)
                    {
                        descendants.Add(new KeyValuePair<int, FileSystemItem>(depth, candidate));
                        break;
                    }
                }
            }

            foreach (var descendant in descendants.OrderBy(d => d.Key).Select(d => d.Value))
            {
                descendant.Path = Path.Combine(descendant.Parent.Path, descendant.Name);
                descendant.PathChanged = false;
            }
        }
    }
}
