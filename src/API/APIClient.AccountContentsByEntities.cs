/*
 * Lists an account's entities page by page over HTTP, keeps only those without a parent, and adds
 * each permitted one as a section folder to the audit result's full-sync list, followed by that
 * section's contents. A shutdown request aborts the work between sections. A second helper adds a
 * folder's subfolders, then its files, to a shared list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Norvinix.Dto;
using Norvinix.Util;
using Newtonsoft.Json;
using log4net;

namespace Norvinix.API
{
    partial class APIClient
    {
        /// <summary>
        /// Collects the account's top-level sections into auditLogResult.FullSyncResult, each
        /// followed by its contents. A page that deserializes to null ends the listing.
        /// </summary>
        private void GetAccountContentsUsingEntitiesAPI(string accountUid, FileSystemItem accountRootFolder, AuditLogResult auditLogResult)
        {
            //Go first for all items at root level
            List<dynamic> rootItems = new();
            // Pages of up to 500 entities are requested until one comes back short, so entities
            // past the first 500 are seen too.
            for (int page = 1, received = 500; received == 500; page++)
            {
                StringBuilder url = new();
                url.Append($"accounts/{accountUid}/entities");
                url.Append('?');
                url.Append("page=" + page);
                url.Append("&per-page=500");
                // The query returns only these fields and expands file and folder data, which
                // later steps read from item.folder.
                url.Append("&fields=uid,name,type,parentUid,size,permissions,updatedAt,versionUid");
                url.Append("&expand=file,folder");
                String json = SendGET_string(url.ToString());
                dynamic items = JsonConvert.DeserializeObject(json);
                // Items gathered from earlier pages are still processed after this break.
                if (items == null)
                {
                    break;
                }
                // This count drives the loop condition: a page of 500 asks for the next one, while
                // a page of 137 ends the paging.
                received = items.Count;

                foreach (var item in items)
                {
                    // The string cast makes a missing parentUid and a JSON null both count as
                    // root-level.
                    if ((string) item.parentUid == null)
                    {
                        rootItems.Add(item);
                    }
                }
            }

            // One set is shared across every ToFolder call in this listing.
            HashSet<string> registeredSections = new();

            foreach (var item in rootItems)
            {
                // This is checked before each section, and the exception ends the whole listing.
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    throw new Exception("Application termiantion requested, aborting operation");
                }

                // The fallback name appears only in the log message below.
                string name = (string) item.name ?? "UNNAMED";
                string uid = (string) item.uid;
                if (uid == null)
                {
                    logger.Error("Skipping processing of section " + name + " as it has no UID specified");
                    continue;
                }

                dynamic section = item.folder;
                if (!CheckPermission_CanDownload(section, "section", uid))
                {
                    continue;
                }

                FileSystemItem fsSection = ToFolder(item, accountRootFolder, registeredSections, section);
                // The section is added before its contents, so it comes ahead of its children in
                // the list.
                auditLogResult.FullSyncResult.AddLast(fsSection);
                GetFolderContentsUsingEntityAPI(auditLogResult.FullSyncResult, fsSection);
            }
        }

        private void GetFolderContents(LinkedList<FileSystemItem> folderContents, FileSystemItem parent)
        {
            // Subfolders are appended ahead of files in the same list.
            GetFoldersInFolder(folderContents, parent);
            GetFilesInFolder(folderContents, parent);
        }
    }
}
