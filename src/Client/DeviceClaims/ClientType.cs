namespace Shared.Client.DeviceClaims
{
    public enum ClientType
    {
        /// <summary>
        /// The members take the values 0 to 4 in this order, so reordering them changes those
        /// values.
        /// </summary>
        Full,
        Lite,
        Headless,
        Sso,
        Iot
    }
}
