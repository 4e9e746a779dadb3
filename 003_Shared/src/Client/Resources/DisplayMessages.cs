/*
 * Exposes each user-facing text as a static property that passes its own property name as the key
 * to I18NHelper.Localize. Nothing is cached: every read looks the text up again, so a language set
 * later through SetLanguageFromLocale shows on the next read. A key without text yields the key
 * name itself, with a warning logged.
 */
namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user, read from DisplayMessages.resx in the language chosen through
/// <see cref="I18NHelper"/>.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// The property name is the resource key, through nameof, so renaming a property without
    /// renaming its resx entry makes the UI show the property's name instead of the text.
    /// </summary>
    public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));
    public static string CertificateFailed => I18NHelper.Localize(nameof(CertificateFailed));
    public static string CertificateLibraryError => I18NHelper.Localize(nameof(CertificateLibraryError));
    public static string CertificateNotSupported => I18NHelper.Localize(nameof(CertificateNotSupported));
    public static string CertificateSignError => I18NHelper.Localize(nameof(CertificateSignError));
    public static string ClientUpdateServiceError => I18NHelper.Localize(nameof(ClientUpdateServiceError));
    public static string ClientUpdateStartError => I18NHelper.Localize(nameof(ClientUpdateStartError));
    public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));
    public static string CouldNotEstablishConnection => I18NHelper.Localize(nameof(CouldNotEstablishConnection));
    public static string DefaultOnBoardingOtpMessage => I18NHelper.Localize(nameof(DefaultOnBoardingOtpMessage));
    public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize(nameof(DefaultOnBoardingOtpPushMessage));
    /// <summary>
    /// Fallback for a security-key error when the key handler supplies no text of its own.
    /// </summary>
    public static string FIDO2InternalError => I18NHelper.Localize(nameof(FIDO2InternalError));
    public static string FIDO2UnsupportedPlatform => I18NHelper.Localize(nameof(FIDO2UnsupportedPlatform));
    /// <summary>
    /// Shown by the OTP handler when no seed can be had for the prompt, so the user sees a generic
    /// failure rather than an empty passcode field.
    /// </summary>
    public static string InternalError => I18NHelper.Localize(nameof(InternalError));
    public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));
    public static string InvalidCertificatePinError => I18NHelper.Localize(nameof(InvalidCertificatePinError));
    public static string InvalidClaimsToken => I18NHelper.Localize(nameof(InvalidClaimsToken));
    public static string InvalidConfigurationUpdate => I18NHelper.Localize(nameof(InvalidConfigurationUpdate));
    public static string InvalidConfigurationUpdateContactAdmin => I18NHelper.Localize(nameof(InvalidConfigurationUpdateContactAdmin));
    public static string InvalidControllerUrl => I18NHelper.Localize(nameof(InvalidControllerUrl));
    /// <summary>
    /// Entries are getters with no setter, so a text can change only through the resx file and the
    /// selected culture.
    /// </summary>
    public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));
    public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));
    public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));
    /// <summary>
    /// Texts are looked up only by name, so the order of these properties carries no meaning and
    /// new texts can go anywhere.
    /// </summary>
    public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));
    public static string LoginValidationFailed => I18NHelper.Localize(nameof(LoginValidationFailed));
    public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));
    public static string NotAController => I18NHelper.Localize(nameof(NotAController));
    public static string OidcFailed => I18NHelper.Localize(nameof(OidcFailed));
    public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));
    public static string OnBoardingLoginFailed => I18NHelper.Localize(nameof(OnBoardingLoginFailed));
    public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));
    public static string ProcessFailedToStart => I18NHelper.Localize(nameof(ProcessFailedToStart));
    public static string ProfilesControlledByAdmin => I18NHelper.Localize(nameof(ProfilesControlledByAdmin));
    /// <summary>
    /// Set as the error after a RADIUS challenge is spent; the extra message from the exception is
    /// shown beside it while a new challenge is fetched.
    /// </summary>
    public static string RadiusReEnter => I18NHelper.Localize(nameof(RadiusReEnter));
    public static string SamlFailed => I18NHelper.Localize(nameof(SamlFailed));
    public static string SamlHttpResponseClose => I18NHelper.Localize(nameof(SamlHttpResponseClose));
    public static string SamlHttpResponseCloseWindow => I18NHelper.Localize(nameof(SamlHttpResponseCloseWindow));
    public static string SamlHttpResponseSuccessfullyAuthenticated => I18NHelper.Localize(nameof(SamlHttpResponseSuccessfullyAuthenticated));
    public static string SamlHttpResponseTitle => I18NHelper.Localize(nameof(SamlHttpResponseTitle));
    public static string UnsupportedUrl => I18NHelper.Localize(nameof(UnsupportedUrl));
    public static string JsonRpcBadUriFormat => I18NHelper.Localize(nameof(JsonRpcBadUriFormat));
    public static string JsonRpcErrorInternalError => I18NHelper.Localize(nameof(JsonRpcErrorInternalError));
    public static string JsonRpcErrorNotImplemented => I18NHelper.Localize(nameof(JsonRpcErrorNotImplemented));
    public static string JsonRpcErrorRequestFailed => I18NHelper.Localize(nameof(JsonRpcErrorRequestFailed));
    public static string JsonRpcErrorTimeout => I18NHelper.Localize(nameof(JsonRpcErrorTimeout));
    public static string JsonRpcLoginStateInvalid => I18NHelper.Localize(nameof(JsonRpcLoginStateInvalid));
    /// <summary>
    /// Each read goes through the shared ResourceManager in I18NHelper, whose Culture stays null
    /// until a locale is set, so until then these texts follow the thread's current UI culture.
    /// </summary>
    public static string JsonRpcUaRequestNotFound => I18NHelper.Localize(nameof(JsonRpcUaRequestNotFound));
}
