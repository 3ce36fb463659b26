/*
 * Applies section events from the audit log to an in-memory list of account folder items, copies a
 * linked file state into a list with its parent links rebuilt, and loads the server's accounts
 * into the local database. Section events add or remove folder items under the matching account
 * folder and queue created or deleted events on the result. Any event that cannot be applied sets
 * FullSyncRequired instead. GetUniqueUserAccounts gives each account a unique local folder name,
 * creates or updates its database record, and renames its folder on disk when both the remote name
 * and the derived folder name have changed.
 */
using Norvinix.Dto;
using Norvinix.Properties;
using Norvinix.Util;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Norvinix.API
{
	partial class APIClient
	{
		/// <summary>
		/// Changes accountFiles and result in place; after FullSyncRequired is set, later calls
		/// return at once without reading the event.
		/// </summary>
		private void HandleSyncLogSectionEvent(AuditLogResult result, List<FileSystemItem> accountFiles, AuditSyncLogEvent eventData)
		{

			// A null file list cannot be patched, so it also forces a full sync.
			if (result.FullSyncRequired || accountFiles == null)
			{
				result.FullSyncRequired = true;
				return;
			}

			var eventType = eventData.@event ?? "";

			if(eventType == "sectionNew" || eventType == "sectionRestore")
			{
				string accountUID = eventData.entityUid;
				var data = eventData.data;
				if (data != null)
				{
					string newFolderUID = data.uid;
					string newFolderName = data.name;

					// The account folder's index is kept so the new section can be inserted right
					// after it, at accountFolderIndex + 1.
					int accountFolderIndex = accountFiles.FindIndex(i => !i.IsFile && i.IsAccountFolder && i.Account.UID == accountUID);
					if (accountFolderIndex < 0)
					{
						logger.Error($"'{eventType}' event received for {newFolderName}({newFolderUID}) in an account that does not exist '{accountUID}'");
						result.FullSyncRequired = true;
						return;
					}
					FileSystemItem accountFolder = accountFiles[accountFolderIndex];
					// Duplicates are looked for only among direct child folders of this account; a
					// duplicate is logged and skipped without forcing a full sync.
					if (accountFiles.Any(f => !f.IsFile && f.Parent == accountFolder && f.RemoteId == newFolderUID))
					{
						logger.Warn($"'{eventType}' event received for existing {newFolderName}({newFolderUID}) in account '{accountUID}'");
						return;
					}
					// ToFolder also gets the account folder's current child folders, listed before
					// the new node is inserted.
					var newSectionNode = ToFolder(newFolderUID, newFolderName, eventData.time, accountFolder, accountFiles.Where(f => f.Parent == accountFolder && !f.IsFile));
					accountFiles.Insert(accountFolderIndex + 1, newSectionNode);
					result.SyncLogEventQueue.AddLast(newSectionNode.ToCreatedEvent());

				}
				else
				{
					logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
					result.FullSyncRequired = true;
				}
			}
			else if(eventType == "sectionDelete")
			{
				var data = eventData.data;
				if (data != null)
				{
					string deletedSectionUID = data.uid;
					string deletedSectionName = data.name;
					// Unlike insertion, the lookup is not limited to one account: the first folder
					// anywhere in the list with this RemoteId is taken.
					FileSystemItem deletedSection = accountFiles.FirstOrDefault(f => !f.IsFile && f.RemoteId == deletedSectionUID);
					if(deletedSection != null)
					{
						// The deleted event is queued before RemoveFolder changes the list, while
						// the section item is still complete.
						result.SyncLogEventQueue.AddLast(deletedSection.ToDeletedEvent());
						RemoveFolder(accountFiles, deletedSection).Clear();
					}
					else
					{
						logger.Error($"'{eventType}' event received for {deletedSectionName}({deletedSectionUID})  but it does not exist");
						result.FullSyncRequired = true;
					}
				}
				else
				{
					logger.Error($"'{eventType}'({eventData.uid}) event missing event data");
					result.FullSyncRequired = true;
				}
			}
			else
			{
				// Unknown section events cannot be applied step by step, so they fall back to a full
				// sync.
				result.FullSyncRequired = true;
				logger.Error($"Unsupported 'section' event received: {eventType}, full sync will be performed");
				return;
			}
		}

		/// <summary>
		/// Works in two passes: each node is cloned in order, then any parent that is not an
		/// account folder is pointed at the matching copy, so the copies never refer back to the
		/// original items.
		/// </summary>
		private List<FileSystemItem> cloneFileState(LinkedList<FileSystemItem> original)
		{
			var result = new List<FileSystemItem>();
			var node = original.First;
			while (node != null)
			{
				var copy = node.Value.Clone();
				result.Add(copy);
				node = node.Next;
			}
			//fix parents
			foreach (var copy in result)
			{
				if (!copy.IsAccountFolder && copy.Parent != null)
				{
					// Account-folder parents are matched by Account.UID and other parents by
					// RemoteId; First throws if no copy matches.
					if (copy.Parent.IsAccountFolder)
                    {
						copy.Parent = result.First(p => p.IsAccountFolder && p.Account.UID == copy.Account.UID);
                    }
                    else
                    {
						copy.Parent = result.First(p => p.RemoteId == copy.Parent.RemoteId);
					}
					
				}
				
			}
			return result;
		}

		public List<AccountInfo> GetUniqueUserAccounts()
		{
			// The response is parsed dynamically, so account fields that are missing read as null.
			string response = SendGET_string("accounts");
			//now process the returned list
			dynamic resultAccounts = JsonConvert.DeserializeObject(response);
			if (resultAccounts == null)
			{
				return null;
			}
			else if(ProcessUtils.IsApplicationShutdownRequested())
            {
				// Checked once, before any account is processed.
				throw new Exception("Application termiantion requested, aborting operation");
            }
			var unavailableAccountDirs = new HashSet<string>();
			// Taken names start with the database folder name, so no account folder can use it.
			unavailableAccountDirs.Add(DbAPI.DB_FOLDER_NAME);//reserve folder for db
			var returnedAccounts = new List<AccountInfo>();
			foreach (var account in resultAccounts)
			{
				var accountName = (string)account.name ?? "UNNAMED";
				var accountUID = (string)account.uid;
				if (accountUID == null)
				{
					logger.Error("Skipping processing of account " + accountName + " as it has no UID specified");
					continue;
				}
				// A missing canGetSections value counts as false.
				bool canGetSections = ((bool?)account.canGetSections).GetValueOrDefault();

				int nameClashCounter = 1;
				var accountFolderName = NameUtils.ToValidFolderName(accountName);
				// The counter restarts at 1 for each account: two accounts named "Work" give
				// "Work" and then "Work_1", and a third gives "Work_2".
				while (unavailableAccountDirs.Contains(accountFolderName))
				{
					accountFolderName = $"{NameUtils.ToValidFolderName(accountName)}_{nameClashCounter++}";
				}
				unavailableAccountDirs.Add(accountFolderName);
				var accDto = DbAPI.Instance.GetAccountInfo(accountUID);
				if (accDto != null)
				{
					// The record is written only when the flag has changed.
					if(accDto.CanGetSections != canGetSections)
                    {
						accDto.CanGetSections = canGetSections;
						DbAPI.Instance.UpdateAccount(accDto);
                    }
					//------begin check for account rename----------
					if(accDto.RemoteName != accountName && accDto.FolderName != accountFolderName)
                    {
						//need to rename the account folder locally and update the associations
						string oldFullPath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, accDto.FolderName);
						// Both paths sit under the configured local storage root.
						string newFullPath = Path.Combine(LocalConfiguration.Settings.LocalStoragePath, accountFolderName);
						try
						{
							logger.Info($"Detected account name change '{accDto.RemoteName}'->'{accountName}'");
							logger.Info($"Updating account folder name '{accDto.FolderName}'->'{accountFolderName}'");
							// If the old folder is not on disk, only the stored names change and
							// nothing is moved.
							if (Directory.Exists(oldFullPath))
							{
								// The ignore filter is added before the move, so the monitor does
								// not treat the move as a user rename.
								FileSystemMonitor.Instance.AddRenameIgnoreFilterAndUpdateDirCache(accountFolderName, oldFullPath, newFullPath);
								Directory.Move(oldFullPath, newFullPath);
								//need to update file paths recursively, or the local DB won't know where the file is
								DbAPI.Instance.RenameFolderByPath(accountFolderName, accountName, accDto.FolderName);
							}
							
							accDto.RemoteName = accountName;
							accDto.FolderName = accountFolderName;
							DbAPI.Instance.UpdateAccount(accDto);//update database info for next launch

						}catch(Exception e)
                        {

							// On failure the stored names are left as they were, so the old folder
							// keeps being used: a folder already moved is moved back (its move's
							// filter stays for the move's own event), else the filter is removed.
							if (!Directory.Exists(oldFullPath) && Directory.Exists(newFullPath))
							{
								// Moves the folder back to its old name, with its own ignore
								// filter, so the stored FolderName matches the disk again.
								FileSystemMonitor.Instance.AddRenameIgnoreFilterAndUpdateDirCache(accDto.FolderName, newFullPath, oldFullPath);
								Directory.Move(newFullPath, oldFullPath);
							}
							else
								FileSystemMonitor.Instance.RemoveRenameIgnoreFilterAndUpdateDirCache(accountFolderName, oldFullPath, newFullPath);
							logger.Error("Failed to rename account directory(Will use current one until next time): ", e);
						}
					}
					//------end check for account rename----------
				}
				else
				{
					//new unknown account
					accDto = new AccountInfo(DbAPI.Instance.AddAccount(accountName, accountUID, canGetSections, accountFolderName), accountUID, accountName, accountFolderName, canGetSections);
				}
				// Existing and new accounts are both returned, each with its resolved folder name.
				returnedAccounts.Add(accDto);
			}
			unavailableAccountDirs.Clear();
			return returnedAccounts;
		}
	}
}
