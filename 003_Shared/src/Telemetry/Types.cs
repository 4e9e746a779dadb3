/*
 * Enumerations for sign-in outcomes, the sign-in controller phases, and what triggered a sign-in.
 */
namespace Shared.Telemetry;

public enum SigninResult
{
    Success,
    Failed,
    Cancelled
}

public enum SigninControllerPhase
{
    Initialize,
    Authentication,
    Authorize,
    VpnCertificate
}

public enum SigninTrigger
{
    User,
    Auto
}
