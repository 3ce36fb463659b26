/*
 * Lists the status icons by name: sync, PauseV3 and synced.
 */
namespace Norvinix.UI {

    public enum EStatusIcon
    {
        sync,
        PauseV3,
        synced
    }
}
