namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute key for the MFA decision taken during onboarding.
/// </summary>
public static class EvsatixOnBoardingAttributes
{
    /// <summary>
    /// The boolean mfa_required flag for onboarding decision.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_ON_BOARDING_MFA_REQUIRED = "evsatix.on_boarding.mfa_required";

}
