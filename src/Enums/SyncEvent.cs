/*
 * Names three kinds of change: create, update and delete.
 */
namespace Plugin.App.Enums
{
    public enum SyncEvent
    {
        Create,
        Update,
        Delete
    }
}
