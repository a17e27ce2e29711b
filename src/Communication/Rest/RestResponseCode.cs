namespace Shared.Communication.Rest
{
    /// <summary>
    /// Success is the first member and so holds the default value zero.
    /// </summary>
    public enum RestResponseCode
    {
        Success,
        General,
        InternalError,
        CouldNotConnect,
        Unauthorized,
        Timeout
    }
}
