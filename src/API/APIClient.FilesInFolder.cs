/*
 * Lists the files of one remote folder by sending a GET for the folder's file list and parsing the
 * JSON reply into dynamic objects. Only entries that pass the download permission check become
 * FileSystemItem children of the parent. Names are kept unique within the folder by renaming
 * clashes. The other two builders make file or folder items from a uid, name and timestamp,
 * checking against sibling items supplied by the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Norvinix.Dto;
using Norvinix.Util;
using Newtonsoft.Json;

namespace Norvinix.API {
	internal partial class APIClient {
		/// <summary>
		/// Appends to the caller's list instead of returning one. A shutdown request throws, either
		/// before the request or between entries, so the list can be left partly filled.
		/// </summary>
		private void GetFilesInFolder(LinkedList<FileSystemItem> folderContents, FileSystemItem parent) {
			if (ProcessUtils.IsApplicationShutdownRequested()) {
				throw new Exception("Application termiantion requested, aborting operation");
			}
			string uid = parent.Account!.UID;
			string remoteId = parent.RemoteId;
			dynamic? files;

			files = JsonConvert.DeserializeObject(SendGET_string($"accounts/{uid}/folders/{remoteId}/files"));

			if (files == null) {
				return;
			}

			// One set serves the whole reply, so two entries with the same name get distinct
			// names.
			var fileNames = new HashSet<string>();
			foreach (var file in files) {
				if (ProcessUtils.IsApplicationShutdownRequested()) {
					throw new Exception("Application termiantion requested, aborting operation");
				}

				if (CheckPermission_CanDownload(file, "file", (string)file.uid ?? "no uid")) {
					FileSystemItem fileInfo = ToFile(file, parent, fileNames);

					folderContents.AddLast(fileInfo);
				}
			}
		}

		private FileSystemItem ToFile(dynamic file, FileSystemItem parent, HashSet<string> uniqueNames) {
			string uid = (string)file.uid;
			string name = (string?)file.name ?? "unnamed";

			// A missing versionUid or uid becomes an empty string, and a missing name becomes
			// "unnamed".
			var fileInfo = new FileSystemItem((string?)file.versionUid ?? "", uid ?? "", name, parent);
			fileInfo.Account = parent.Account;
			fileInfo.LastModifiedTSUnix = (long?)file.updatedAt;
			var hash = file.hash;
			if (hash != null) {
				fileInfo.MD5 = (string?)hash.md5;
				fileInfo.SHA256 = (string?)hash.sha256;
			}

			fileInfo.RemotePermissions = PermissionsToFlags(file);
			// If the name is taken, GenerateNewUniqueName(1) is tried, then 2, and so on, until
			// the name is unused.
			int addition = 1;
			while (uniqueNames.Contains(fileInfo.Name)) {
				fileInfo.GenerateNewUniqueName(addition++);
			}
			uniqueNames.Add(fileInfo.Name);

			return fileInfo;
		}

		private FileSystemItem ToFile(string remoteUid, string remoteName, long eventTS, FileSystemItem parent, IEnumerable<FileSystemItem> otherFilesInFolder) {
			var fsFile = new FileSystemItem("", remoteUid, remoteName, parent);
			fsFile.Account = parent.Account;
			fsFile.LastModifiedTSUnix = eventTS;

			int addition = 1;
			// Every attempt rescans all siblings. Nothing is recorded, so the caller must add the
			// result before building the next item.
			while (otherFilesInFolder.FirstOrDefault(f => f.Name == fsFile.Name) != null) {
				fsFile.GenerateNewUniqueName(addition++);
			}

			return fsFile;
		}

		private FileSystemItem ToFolder(string uid, string remoteName, long ts, FileSystemItem parent, IEnumerable<FileSystemItem> otherFoldersInFolder) {
			// This constructor takes no version uid, unlike the file builders.
			var fsFolder = new FileSystemItem(uid, remoteName, parent);
			fsFolder.Account = parent.Account;
			fsFolder.LastModifiedTSUnix = ts;

			int addition = 1;
			while (otherFoldersInFolder.FirstOrDefault(f => f.Name == fsFolder.Name) != null) {
				fsFolder.GenerateNewUniqueName(addition++);
			}

			return fsFolder;
		}
	}
}
