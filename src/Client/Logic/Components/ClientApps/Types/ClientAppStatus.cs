/*
 * Three client app statuses, valued 0 to 2 in declaration order.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public enum ClientAppStatus
    {
        Available,
        Remedy,
        Blocked
    }
}
