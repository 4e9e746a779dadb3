/*
 * Shared, prebuilt results for common outcomes. Each error pairs a fixed numeric code with a
 * localized message from DisplayMessages. Because a result has only readonly fields, the same
 * instance is handed to every caller.
 */
using static Shared.Client.Resources.DisplayMessages;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcReturnCodes
    {
        /// <summary>
        /// Code used by CreateErrorWithCustomMessage for errors whose message is supplied by the
        /// caller.
        /// </summary>
        public const int FunctionErrorReturnCode = -10;
        /// <summary>
        /// Success carries the payload true, which GetResultObject returns to the caller.
        /// </summary>
        public static readonly EmpowerJsonRpcResult GeneralSuccess = EmpowerJsonRpcResult.CreateResult(true);
        public static readonly EmpowerJsonRpcResult GeneralError = EmpowerJsonRpcResult.CreateError(-1, JsonRpcErrorRequestFailed);
        public static readonly EmpowerJsonRpcResult InternalError = EmpowerJsonRpcResult.CreateError(-2, JsonRpcErrorInternalError);
        public static readonly EmpowerJsonRpcResult NotImplementedError = EmpowerJsonRpcResult.CreateError(-3, JsonRpcErrorNotImplemented);
        public static readonly EmpowerJsonRpcResult TimeoutError = EmpowerJsonRpcResult.CreateError(-4, JsonRpcErrorTimeout);
        public static readonly EmpowerJsonRpcResult LoginStateInvalid = EmpowerJsonRpcResult.CreateError(-101, JsonRpcLoginStateInvalid);
        public static readonly EmpowerJsonRpcResult BadUriFormatError = EmpowerJsonRpcResult.CreateError(-200, JsonRpcBadUriFormat);
        public static readonly EmpowerJsonRpcResult UaRequestNotFoundError = EmpowerJsonRpcResult.CreateError(-2001, JsonRpcUaRequestNotFound);
    }
}
