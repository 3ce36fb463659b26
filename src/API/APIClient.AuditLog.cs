/*
 * Fetches an account's audit sync log and turns it into an AuditLogResult that records the newest
 * processed event and whether a full sync is needed. GetRecentAuditTrailSyncLog resumes after the
 * previous result's timestamp, orders the events and sends each tracked file, folder or account
 * event to its handler along with the shared accountFiles list. Every event, whether handled,
 * skipped or failed, then passes through StoreLastProcessedEventTS, so the next call starts after
 * it. FindLastIndexOfFolderContents finds where a folder's block of descendants ends in the flat
 * accountFiles list.
 */
using Norvinix.Dto;
using Norvinix.Util;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Data;

namespace Norvinix.API
{
    partial class APIClient
    {
        public AuditLogResult GetRecentAuditTrailSyncLog(List<FileSystemItem> accountFiles, string accountUid, AuditLogResult lastEventInfo)
        {
            if (ProcessUtils.IsApplicationShutdownRequested())
            {
                throw new Exception("Application termiantion requested, aborting operation");
            }

            // The result starts from the previous UID and timestamp, so an empty or null feed
            // keeps the caller's position unchanged.
            AuditLogResult response = new(accountUid, lastEventInfo?.LastProcessedEventUID, lastEventInfo?.LastProcessedEventTS, bFullSyncRequired: false);
            string auditApiURI = "accounts/" + accountUid + "/audit/syncLog";
            // With a stored timestamp the request asks to start one past it, for example 1500
            // gives startingId 1501; without one the log is fetched by GET.
            string jsonResponse = (lastEventInfo?.LastProcessedEventTS != null) ?
                                    SendPOST_string(auditApiURI, JsonConvert.SerializeObject(new { startingId = lastEventInfo.LastProcessedEventTS.Value + 1 }, Formatting.None), false) :
                                    SendGET_string(auditApiURI);
            List<AuditSyncLogEvent> eventsFeed = JsonConvert.DeserializeObject<List<AuditSyncLogEvent>>(jsonResponse);

            if (eventsFeed == null)
            {
                return response;
            }

            // Events are sorted by id only when every id is non-zero, otherwise by time only when
            // every time is non-zero; if neither holds, the server's order is kept.
            if (eventsFeed.All(e => e.id != 0))
            {
                eventsFeed = eventsFeed.OrderBy(e => e.id).ToList();
            }
            else if (eventsFeed.All(e => e.time != 0))
            {
                eventsFeed = eventsFeed.OrderBy(e => e.time).ToList();
            }

            string userRequestKey = LocalConfiguration.Settings.ApiSettings.UniqueRequestKey;

            foreach (AuditSyncLogEvent logEntry in eventsFeed)
            {
                if (ProcessUtils.IsApplicationShutdownRequested())
                {
                    throw new Exception("Application termiantion requested, aborting operation");
                }

                string eventRequestKey = logEntry.requestKey ?? "";
                // Events carrying this client's request key are skipped, as are all events after a
                // full sync has been flagged, but both still advance the stored position.
                if (userRequestKey == eventRequestKey || response.FullSyncRequired)
                {
                    StoreLastProcessedEventTS(response, logEntry);
                    continue;
                } 

                try
                {
                    string eventName = logEntry.@event ?? "";
                    if (TRACKED_FILE_EVENTS_SYNC.Contains(eventName))
                    {
                        HandleSyncLogFileEvent(response, accountFiles, logEntry);
                    }
                    else if (TRACKED_FOLDER_EVENTS_SYNC.Contains(eventName))
                    {
                        HandleSyncLogFolderEvent(response, accountFiles, logEntry);
                    }
                    else if (TRACKED_ACCOUNT_EVENTS_SYNC.Contains(eventName))
                    {
                        HandleSyncLogSectionEvent(response, accountFiles, logEntry);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Error processing sync log event, switching to full sync instead", e);
                    response.FullSyncRequired = true;
                }

                StoreLastProcessedEventTS(response, logEntry);
            }

            return response;
        }

        /// <summary>
        /// Keeps the highest timestamp seen: with 100 stored, an event at 90 changes nothing and
        /// one at 120 replaces both UID and timestamp.
        /// </summary>
        private void StoreLastProcessedEventTS(AuditLogResult result, AuditSyncLogEvent eventData)
        {
            long? ts = eventData.time;
            if ((result.LastProcessedEventTS == null) || (ts != null && ts > result.LastProcessedEventTS))
            {
                result.LastProcessedEventUID = eventData.uid;
                result.LastProcessedEventTS = ts.Value;
            }
        }

        // This function iterates the list, collecting the entries until it finds one that is not related to the target folder or
        // its subfolders, and returns the index of the last related entry.
        private int FindLastIndexOfFolderContents(List<FileSystemItem> accountFiles, FileSystemItem targetFolder)
        {
            List<FileSystemItem> filesRelatedToTrackedFolder = new()
            {
                targetFolder
            };
            // Assumes a folder's descendants follow it directly in the list. A root folder (Parent
            // null) stops the scan too. If targetFolder is absent, IndexOf gives -1 and the scan
            // starts at index 0.
            int index = accountFiles.IndexOf(targetFolder);
            for (index = index + 1; index < accountFiles.Count; index++)
            {
                FileSystemItem item = accountFiles[index];
                // Example: for [A, A/f, A/B, A/B/g, C] with target A, B is tracked as a folder, so
                // A/B/g matches, and C ends the scan, giving 3.
                if (item.Parent == null || !filesRelatedToTrackedFolder.Contains(item.Parent))
                {
                    filesRelatedToTrackedFolder.Clear();
                    return index - 1;
                }

                if (!item.IsFile)
                {
                    filesRelatedToTrackedFolder.Add(item); // if child, add it to the tracking list, so it's subfolders are also accounted for
                }
            }

            filesRelatedToTrackedFolder.Clear();
            // Reaching the end of the list means every remaining item belonged to the folder, so
            // the last index, Count - 1, is returned.
            return index - 1;
        }
    }
}
