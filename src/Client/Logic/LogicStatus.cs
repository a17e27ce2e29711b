/*
 * Two logic statuses; Working is 0, so it is the default.
 */
namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Working,
        Idle
    }
}
