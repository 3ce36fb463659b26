/*
 * Fetches an account's top-level folders and sections as JSON; for each one that has a UID and
 * passes the download check, it builds a folder item under the account root, appends it to the
 * audit result's full sync list, and then fetches that folder's contents into the same list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using log4net;
using System.Security.Cryptography;
using Norvinix.Dto;
using Norvinix.Util;

namespace Norvinix.API;

partial class APIClient {
    private void GetAccountContentsUsingFolderAPI(string accountUid, FileSystemItem accountRootFolder,
		 AuditLogResult auditLogResult) {
    	dynamic accountContents = JsonConvert.DeserializeObject(SendGET_string("accounts/" + accountUid + "/folders"));
    	// A null parse result leaves the audit result unchanged.
    	if (accountContents == null) {
    		return;
    	}
    	HashSet<string> uniqueNames = new HashSet<string>();
    	foreach (var folderOrSection in accountContents) {
    		// Checked before every item, so a shutdown request throws midway and keeps the items
    		// already appended.
    		if (ProcessUtils.IsApplicationShutdownRequested()) {
    			throw new Exception("Application termiantion requested, aborting operation");
    		}
    		string contentName = (string) folderOrSection.name ?? "UNNAMED";
    		string contentUid = (string) folderOrSection.uid;
    		if (contentUid == null) {
    			logger.Error("Skipping processing of section " + contentName
    					+ " as it has no UID specified");
    			continue;
    		}
            if (CheckPermission_CanDownload(folderOrSection, "section", contentUid)) {
                FileSystemItem folderFSO = ToFolder(folderOrSection, accountRootFolder, uniqueNames);
                auditLogResult.FullSyncResult.AddLast(folderFSO);
                GetFolderContents(auditLogResult.FullSyncResult, folderFSO);
            }
    	}
    }
}
