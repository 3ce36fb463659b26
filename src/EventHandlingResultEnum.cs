/*
 * Names the outcomes of handling an event: Success or one of several offline, consistency,
 * exception and error cases.
 */
namespace Norvinix
{
    public enum EventHandlingResultEnum
    {
        Success,
        Offline,
        NonAccountItem,
        ConsistencyError,
        IOException,
        PermissionException,
        NotFoundException,
        APIError,
        HTTPError,
        Error
    }
}
