/*
 * Shared, prebuilt JSON-RPC outcomes that contract logic hands back, so every caller gets the same
 * instance. General failures use codes -1 to -4, and specific cases use codes down to -2001. Each
 * message text is read from DisplayMessages once, when the class is first used.
 */
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcReturnCodes
    {
        /// <summary>
        /// Success carrying true as its result value.
        /// </summary>
        public static readonly EmpowerJsonRpcResult GeneralSuccess = EmpowerJsonRpcResult.CreateResult(true);
        public static readonly EmpowerJsonRpcResult GeneralError = EmpowerJsonRpcResult.CreateError(-1, DisplayMessages.JsonRpcErrorRequestFailed);
        public static readonly EmpowerJsonRpcResult InternalError = EmpowerJsonRpcResult.CreateError(-2, DisplayMessages.JsonRpcErrorInternalError);
        public static readonly EmpowerJsonRpcResult NotImplementedError = EmpowerJsonRpcResult.CreateError(-3, DisplayMessages.JsonRpcErrorNotImplemented);
        public static readonly EmpowerJsonRpcResult TimeoutError = EmpowerJsonRpcResult.CreateError(-4, DisplayMessages.JsonRpcErrorTimeout);

        /// <summary>
        /// A plain code rather than a prebuilt result, because CreateErrorWithCustomMessage pairs
        /// it with a caller-supplied message.
        /// </summary>
        public const int FunctionErrorReturnCode = -10;

        public static readonly EmpowerJsonRpcResult FullUrlInvalid = EmpowerJsonRpcResult.CreateError(-100, DisplayMessages.JsonRpcFullUrlInvalid);
        public static readonly EmpowerJsonRpcResult LoginStateInvalid = EmpowerJsonRpcResult.CreateError(-101, DisplayMessages.JsonRpcLoginStateInvalid);
        public static readonly EmpowerJsonRpcResult MimeStateInvalid = EmpowerJsonRpcResult.CreateError(-102, DisplayMessages.JsonRpcMimeStateInvalid);
        public static EmpowerJsonRpcResult BadUriFormatError = EmpowerJsonRpcResult.CreateError(-200, DisplayMessages.JsonRpcBadUriFormat);
        public static EmpowerJsonRpcResult SamlStopServerError = EmpowerJsonRpcResult.CreateError(-1100, DisplayMessages.JsonRpcSamlStopServer);

        public static readonly EmpowerJsonRpcResult UaRequestNotFoundError = EmpowerJsonRpcResult.CreateError(-2001, DisplayMessages.JsonRpcUaRequestNotFound);

    }
}
