/*
 * Kinds of client the device-claims code distinguishes.
 */
namespace Shared.Client.DeviceClaims
{
    public enum ClientType
    {
        Full,
        Lite,
        Headless,
        Sso,
        Iot
    }
}
