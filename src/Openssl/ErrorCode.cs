namespace Shared.Openssl
{
    /// <summary>
    /// Negative results of the shim read calls; any other negative value means the link failed.
    /// </summary>
    public enum ErrorCode
    {
        SHIM_TIMEOUT = -2
    }
}
