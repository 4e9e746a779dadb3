/*
 * Declares the FIDO2 register and authenticate contract with its result, status and error-code
 * types, and binds the native shim library through P/Invoke. Each shim call takes a request string
 * and returns a string. It reports a Fido2ErrorCode through an out parameter. A log callback with
 * its own level can be registered separately.
 */
using System.Runtime.InteropServices;

namespace Shared.FIDO2;

public interface IFido2Communication
{
    Task<Fido2Result> RegisterAsync(string request, CancellationToken token);
    Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token);
    bool IsNull();
}

[Flags]
public enum Fido2ErrorCode
{
    NoError = 0,
    FidoErrTx = -1,
    FidoErrRx = -2,
    FidoErrInternal = -9,
    FidoErrInvalidParameter = 2,
    PinInvalid = 31,
    FidoErrInvalidCredential = 34,
    FidoErrNoCredentials = 46,
    FidoErrOperationDenied = 39,
    FidoErrUserActionTimeout = 47,
    FidoErrNotAllowed = 48,
    FidoErrPinRequired = 54,
    FidoErrPinInvalid = 49,
    FidoErrPinBlocked = 50,
    FidoErrPinAuthInvalid = 51,
    FidoErrPinAuthBlocked = 52,
    FidoErrActionTimeout = 58,
    UserCancelled = 999
}

public enum Fido2Status
{
    Inactive,
    WaitingForAuthenticator,
    PinRequired,
    Error,
    Success
}

public static class Fido2Wrapper
{
    /// <summary>
    /// The runtime resolves this bare name with its platform-specific prefix and extension during
    /// native library lookup.
    /// </summary>
    private const string Dllname = "shimfido2";

    public enum Fido2ShimLogLevel
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2
    }

    /// <summary>
    /// StdCall delegate that the native shim calls for log output. The registered instance must
    /// stay referenced from managed code, because marshaling it as a function pointer does not keep
    /// it from being garbage collected.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    [DllImport(Dllname)]
    public static extern string shim_fido2_register(string request, out Fido2ErrorCode errorCode);

    [DllImport(Dllname)]
    public static extern string shim_fido2_authenticate(string request, out Fido2ErrorCode errorCode);

    [DllImport(Dllname)]
    public static extern void shim_fido2_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, Fido2ShimLogLevel logLevel);
}
