/*
 * Lists the kinds of filesystem event, plus Error and Exit entries.
 */
namespace Norvinix.Dto {
    internal enum EEventType {
        Error,
        Created,
        Deleted,
        Renamed,
        Changed,
        Moved,
        Exit
    }
}
