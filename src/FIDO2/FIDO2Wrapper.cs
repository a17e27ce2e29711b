using System;
using System.Runtime.InteropServices;

namespace Shared.FIDO2
{
    /// <summary>
    /// Marked Flags, yet several values overlap bitwise, such as 0x2F and 0x27. Compare these
    /// values for equality only.
    /// </summary>
    [Flags]
    public enum FIDO2ErrorCode
    {
        NO_ERROR = 0x00,
        FIDO_ERR_TX = -1,
        FIDO_ERR_RX = -2,
        PIN_INVALID = 0x1F,
        FIDO_ERR_INVALID_CREDENTIAL = 0x22,
        FIDO_ERR_OPERATION_DENIED = 0x27,
        FIDO_ERR_USER_ACTION_TIMEOUT = 0x2F,
        FIDO_ERR_NOT_ALLOWED = 0x30,
        FIDO_ERR_PIN_REQUIRED = 0x36,
        FIDO_ERR_ACTION_TIMEOUT = 0x3A
    }

    public static class FIDO2Wrapper
    {
        /// <summary>
        /// The same native library, shim, also backs the OpenSSL wrapper.
        /// </summary>
        private const string DLLNAME = "shim";

        /// <summary>
        /// The returned string is a result, or an error message when errorCode is set.
        /// </summary>
        [DllImport(DLLNAME)]
        /// <summary>
        /// Calls a FIDO2 key for registration
        /// </summary>
        /// <returns>null if nothing, else a string representing error message</returns>
        public static extern string shim_fido2_register(string request, out FIDO2Error errorCode);

        [DllImport(DLLNAME)]
        /// <summary>
        /// Calls a FIDO2 key for authentication
        /// </summary>
        /// <returns>null if nothing, else a string representing error message</returns>
        public static extern string shim_fido2_authenticate(string request, out FIDO2Error errorCode);
    }
}
