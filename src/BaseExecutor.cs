/*
 * Opens a local file for reading wrapped in a HashStreamWrapper, either logging and rethrowing on
 * failure or reporting I/O failure through out parameters. It also attaches to an event the
 * database item it refers to. Subclasses supply the logger through the abstract Logger property.
 */
using log4net;
using System;
using System.IO;
using Norvinix.Dto;
using Norvinix.Util;


namespace Norvinix
{
    internal abstract class BaseExecutor
    {
        /// <summary>
        /// Path of the most recent I/O failure; another failure on the same path is not logged
        /// again. For failures on A, A, B, A the log gets A, B, A.
        /// </summary>
        private string m_lastIOExceptionPath;
        protected abstract ILog Logger { get; }

        protected HashStreamWrapper OpenFileForCopy_absolute(string absolutePath)
        {
            try
            {
                // FileShare.ReadWrite lets the open succeed while another process still has the
                // file open for writing.
                return new HashStreamWrapper(new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch (Exception ex)
            {
                Logger.Error("Error opening file for copy", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null instead of throwing on IOException; bFnf tells a missing file or folder
        /// apart from other I/O failures such as a sharing violation. Any other exception is rethrown.
        /// </summary>
        protected HashStreamWrapper TryOpenFileForCopy_absolute(string absolutePath, out bool bFnf, out string msg)
        {
            bFnf = false;
            msg = null;

            try
            {
                return new HashStreamWrapper(new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch (IOException ioex)
            {
                bFnf = ioex is FileNotFoundException || ioex is DirectoryNotFoundException;
                msg = ioex.Message;

                if (m_lastIOExceptionPath != absolutePath)
                {
                    m_lastIOExceptionPath = absolutePath;
                    Logger.Error("Error opening file for copy", ioex);
                }
            }
            catch
            {
                throw;
            }

            // Reached only after an IOException; the out parameters then hold its kind and
            // message.
            return null;
        }

        protected void ResolveEventRelatedItem(FileOrFolderEventBase evt, FileSystemItem currentParentFolder, FileSystemItem oldParentFolder)
        {
            // A created item gets a new FileSystemItem built from the event under the current
            // parent instead of a database lookup.
            if (evt.EventType == EEventType.Created)
            {
                evt.RelatedItem = new FileSystemItem(!evt.IsFolder, evt.Path, evt.ItemName, currentParentFolder);
            }
            else
            {
                if (evt.IsFolder)
                {
                    // Renamed or moved folders are looked up by their old path, since
                    // ServerApiEmulator changes the database entry only after this runs.
                    if (evt.EventType == EEventType.Renamed || evt.EventType == EEventType.Moved)
                        evt.RelatedItem = DbAPI.Instance.GetCachedFolder(((RenamedOrMovedEvent)evt).OldPath);
                    else
                        evt.RelatedItem = DbAPI.Instance.GetCachedFolder(evt.Path);
                }
                else
                {
                    if (evt.EventType == EEventType.Renamed || evt.EventType == EEventType.Moved)
                    {
                        // Without an old parent this falls through and looks the file up by its
                        // current name under the current parent.
                        if (oldParentFolder != null)
                        {
                            var sOldFilename = Path.GetFileName(((RenamedOrMovedEvent)evt).OldPath);
                            evt.RelatedItem = DbAPI.Instance.GetFileInfoWithoutParent(sOldFilename, oldParentFolder);
                            return;
                        }
                    }

                    var sFilename = evt.ItemName;
                    evt.RelatedItem = DbAPI.Instance.GetFileInfoWithoutParent(sFilename, currentParentFolder);
                }
            }
        }
    }
}
