using Norvinix.Dto;
using Norvinix.Util;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;

namespace Norvinix.API
{
    internal partial class APIClient
    {
        /// <summary>
        /// Depth-first walk: each permitted subfolder is appended and then fully expanded before
        /// the next sibling, so every folder precedes its contents in folderContents.
        /// </summary>
        private void GetFolderContentsUsingEntityAPI(LinkedList<FileSystemItem> folderContents, FileSystemItem parent)
        {
            // Checked on entry and per item so a shutdown stops even deep recursion; the exception
            // unwinds every level.
            if (ProcessUtils.IsApplicationShutdownRequested())
                throw new Exception("Application termiantion requested, aborting operation");

            string accountId = parent.Account.UID;
            string folderId = parent.RemoteId;

            // These sets are scoped to one folder's listing, over all its pages, and passed to
            // ToFolder/ToFile; they are not shared with recursive calls.
            HashSet<string> folderNames = new HashSet<string>();
            HashSet<string> fileNames = new HashSet<string>();

            // Pages of 500 are requested until one comes back short, so a folder with more than
            // 500 children is listed whole.
            for (int page = 1, received = 500; received == 500; page++)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(
                    $"accounts/{accountId}/entities/{folderId}/entities"
                );
                sb.Append('?');
                sb.Append("page=" + page);
                // per page 500 because we want to speed up the process
                sb.Append("&per-page=500");
                sb.Append("&fields=uid,name,type,parentUid");
                sb.Append("&expand=file,folder");

                string jsonResponse = SendGET_string(sb.ToString());
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonResponse);
                // An empty or null response adds nothing more for this folder.
                if (jsonObject == null) return;
                received = jsonObject.Count;

                foreach (dynamic item in jsonObject)
                {
                    if (ProcessUtils.IsApplicationShutdownRequested())
                        throw new Exception("Application termiantion requested, aborting operation");

                    if (item.type == "folder")
                    {
                        dynamic folder = item.folder;

                        if (CheckPermission_CanDownload(folder, "folder", (string)folder.uid ?? "no uid"))
                        {
                            FileSystemItem folderContent =
                                ToFolder(folder, parent, folderNames);
                            folderContents.AddLast(folderContent);

                            // Recurses only into folders that passed the permission check, so a denied
                            // folder's whole subtree is skipped.
                            GetFolderContentsUsingEntityAPI(folderContents, folderContent);
                        }
                    }
                    else
                    {
                        // Types other than folder and file are ignored.
                        if (item.type == "file")
                        {
                            dynamic file = item.file;

                            if (CheckPermission_CanDownload(file, "file", (string)file.uid ?? "no uid"))
                            {
                                FileSystemItem fileContent =
                                    ToFile(file, parent, fileNames);
                                folderContents.AddLast(fileContent);
                            }
                        }
                    }
                }
            }
        }
    }
}
