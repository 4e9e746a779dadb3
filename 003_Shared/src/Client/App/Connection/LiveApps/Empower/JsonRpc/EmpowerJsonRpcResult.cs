/*
 * Holds the outcome of a JSON-RPC handler as either a result payload or a
 * RemoteInvocationException. The private constructors keep the two states apart. GetResultObject
 * either returns the payload or throws the stored error for the JSON-RPC layer to report.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public class EmpowerJsonRpcResult
    {
        private readonly JsonRpcResult _jsonResult;
        private readonly RemoteInvocationException _jsonError;
        private readonly bool _success;

        private EmpowerJsonRpcResult(JsonRpcResult jsonResult)
        {
            _success = true;
            _jsonResult = jsonResult;
        }

        public object GetResultObject()
        {
            if (_success)
            {
                // May be null, since a success can carry a null payload.
                return _jsonResult?.Result;
            }

            // The fallback with code -3000 covers an error state built with a null exception.
            throw _jsonError ?? new RemoteInvocationException("JSON error not set after failure", -3000, (object?)null);
        }

        private EmpowerJsonRpcResult(RemoteInvocationException error)
        {
            _success = false;
            _jsonError = error;
        }

        public static EmpowerJsonRpcResult CreateResult(object result)
        {
            return new EmpowerJsonRpcResult(new JsonRpcResult
            {
                Result = result
            });
        }

        public static EmpowerJsonRpcResult CreateError(int code, string error)
        {
            return new EmpowerJsonRpcResult(new RemoteInvocationException(error, code, (object?)null));
        }

        public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string error)
        {
            // Uses FunctionErrorReturnCode (-10), so callers supply only the message.
            return new EmpowerJsonRpcResult(new RemoteInvocationException(error, EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, (object?)null));
        }
    }
}
