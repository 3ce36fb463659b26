namespace Norvinix
{
    /// <summary>
    /// Interface for event handling objects.
    /// </summary>
    interface IFileSystemEventHandler
    {
        /// <summary>
        /// General interface for event handling.
        /// The event object contains a type and is handled accordingly to it.
        /// </summary>
        EventHandlingResult OnFileSystemEvent(FileOrFolderEventBase evt);

        /// <summary>
        /// Decides separately from OnFileSystemEvent whether the user should hear about this event.
        /// </summary>
        bool IsUserNotificationRequired(FileOrFolderEventBase evt);

        void OnErrorEvent(ErrorEvent evt);

        /// <summary>
        /// Called once when handling stops; no events should be passed in afterwards.
        /// </summary>
        void Shutdown();
    }
}
