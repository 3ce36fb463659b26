namespace Norvinix
{
    /// <summary>
    /// FilesystemEvents are normally expressed as general events and handled by the interface on event level
    /// CONTRACT: implementers must also provide handling by event type
    /// </summary>
    interface IFileSystemEventHandlerEx : IFileSystemEventHandler
    {
        /// <summary>
        /// Create and change events take the file content as a stream, because these two carry
        /// data.
        /// </summary>
        EventHandlingResult ExecuteCreateEvent(CreatedEvent createEvent, System.IO.Stream fileContent);
        EventHandlingResult ExecuteChangedEvent(ChangedEvent changedEvent, System.IO.Stream fileContent);
        /// <summary>
        /// Move, rename and delete need only the paths held in the event, so no stream is passed.
        /// </summary>
        EventHandlingResult ExecuteMovedEvent(MovedEvent movedEvent);
        EventHandlingResult ExecuteRenamedEvent(RenamedEvent renamedEvent);
        EventHandlingResult ExecuteDeletedEvent(DeletedEvent deletedEvent);
    }
}
