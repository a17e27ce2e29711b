/*
 * App type named in the ready call; Legacy is the default value.
 */
namespace Shared.Client.App.Connection
{
    public enum LiveAppType
    {
        Legacy,
        Empower
    }
}
