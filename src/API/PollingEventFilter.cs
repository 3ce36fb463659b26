using Norvinix.Dto;
using log4net;
using System.Collections.Generic;
using System.IO;

namespace Norvinix.API
{
	/// <summary>
	/// Decides which local file events must not be sent to the server. Each On* method returns true
	/// when the event is to be dropped.
	/// </summary>
	internal class PollingEventFilter
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(PollingEventFilter));

		private HashSet<string> m_hsSyncDisabledFilter = new HashSet<string>();

		private HashSet<string> m_hsIgnoreChangeUID = new HashSet<string>();

		private HashSet<string> m_hsIgnoreCreateUID = new HashSet<string>();

		private HashSet<string> m_hsIgnoreDeleteUID = new HashSet<string>();

		/// <summary>
		/// While this stays true, the Add*IgnoreFilter methods return at once, so the UID ignore
		/// sets stay empty and no self-made change is suppressed.
		/// </summary>
		private bool bRequestKeyUsedForSyncEP = true;

		private static PollingEventFilter sInstance = new PollingEventFilter();

		private static string DB_FOLDER_PATH_FILTER = ".norvinix\\";

		// File names must be lowercase
		private static HashSet<string> PERMAIGNORED = new HashSet<string>()
		{
			"desktop.ini", "$norvinixInfo.ini".ToLower(), DbAPI.DB_FILE_NAME.ToLower(), ".norvinix"
		};

		public static PollingEventFilter Instance
		{
			get { return sInstance; }
		}

		/// <summary>
		/// private constructor prevents instantiation of this
		/// class from another class.
		/// </summary>
		private PollingEventFilter()
		{
		}

		/// <summary>
		/// Handles an error event raised by the <c>FileSystemWatcher</c> via its
		/// <see cref="FileSystemWatcher.Error"/> event.
		/// </summary>
		private void OnError(object sender, ErrorEventArgs e)
		{
			ErrorEvent eRet = new ErrorEvent(e.GetException());

			logger.Debug("ENQUEUE: <Error> " + eRet.Exception.ToString());
			LocalFSEventQueue.Instance.EnqueueEvent(eRet);
		}

		private bool FilterApplicationEvents(string name)
		{
			if (name == null)
			{
				return false;
			}

			// Sync-disabled paths are matched case-sensitively, before lowercasing, so they must
			// be added exactly as event names arrive.
			if (m_hsSyncDisabledFilter.Contains(name))
			{
				return true;
			}

			// Lowercasing lets the PERMAIGNORED and database-folder checks match any casing, which
			// is why those entries must be lowercase.
			name = name.ToLower();

			if (PERMAIGNORED.Contains(name))
			{
				return true;
			}

			// Filter all actions in norvinix Database directory
			// Take the relative part of event
			return name.StartsWith(DB_FOLDER_PATH_FILTER);
		}

		public void AddSyncDisabledFilter(string sPath)
		{
			m_hsSyncDisabledFilter.Add(sPath);
		}

		public void RemoveSyncDisabledFilter(string sPath)
		{
			m_hsSyncDisabledFilter.Remove(sPath);
		}

		public void AddCreateIgnoreFilter(string sUID)
		{
			if (bRequestKeyUsedForSyncEP)
			{
				return;
			}

			// An empty or null UID is never stored, so it can never suppress an event.
			if (sUID == null || sUID.Length == 0)
			{
				return;
			}

			m_hsIgnoreCreateUID.Add(sUID);
		}

		public void AddChangeIgnoreFilter(string sUID)
		{
			if (bRequestKeyUsedForSyncEP)
			{
				return;
			}

			if (sUID == null || sUID.Length == 0)
			{
				return;
			}

			m_hsIgnoreChangeUID.Add(sUID);
		}

		public void AddDeleteIgnoreFilter(string sUID)
		{
			if (bRequestKeyUsedForSyncEP)
			{
				return;
			}

			if (sUID == null || sUID.Length == 0)
			{
				return;
			}

			m_hsIgnoreDeleteUID.Add(sUID);
		}

		public bool RemoveCreateIgnoreFilter(string sUID)
		{
			return m_hsIgnoreCreateUID.Remove(sUID);
		}

		public bool RemoveChangeIgnoreFilter(string sUID)
		{
			return m_hsIgnoreChangeUID.Remove(sUID);
		}

		public bool RemoveDeleteIgnoreFilter(string sUID)
		{
			return m_hsIgnoreDeleteUID.Remove(sUID);
		}

		public bool OnFileChanged(FileSystemItem e)
		{
			// An event with an empty local or remote name is dropped outright; a null Name or
			// RemoteName would throw here.
			if (e.Name.Length == 0 || e.RemoteName.Length == 0)
			{
				return true;
			}

			if (FilterApplicationEvents(e.Name))
			{
				return true;
			}

			// Remove both tests and consumes the entry, so one registered change suppresses only
			// the next matching event.
			if (m_hsIgnoreChangeUID.Remove(e.RemoteId))
			{
				return true;
			}

			return false;
		}

		public bool OnFileCreated(FileSystemItem e)
		{
			if (e.Name.Length == 0 || e.RemoteName.Length == 0)
			{
				return true;
			}

			/*
			 * Only if the operation is not queued first by app (suppression)
			 * or if build with file sync disabling
			 */
			if (FilterApplicationEvents(e.Name))
			{
				return true;
			}

			// One-shot like the change filter: the first create event for this RemoteId is
			// swallowed and later ones pass.
			if (m_hsIgnoreCreateUID.Remove(e.RemoteId))
			{
				return true;
			}

			return false;
		}

		public bool OnFileDeleted(FileSystemItem e)
		{
			if (e.Name.Length == 0 || e.RemoteName.Length == 0)
			{
				return true;
			}

			/*
			 * Only if the operation is not queued first by app (suppression)
			 * or if build with file sync disabling
			 */
			if (FilterApplicationEvents(e.Name))
			{
				return true;
			}

			if (m_hsIgnoreDeleteUID.Remove(e.RemoteId))
			{
				return true;
			}

			return false;
		}
	}
}
