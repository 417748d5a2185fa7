/*
 * Fixed English texts for errors and notices shown to the user, each a static property returning a
 * literal. Unlike I18NHelper.Localize, nothing here is looked up by key, so the selected language
 * does not change them.
 */
namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// Expression-bodied, so each read returns the literal; callers compare or display the text,
    /// and changing wording changes what every caller shows.
    /// </summary>
    public static string ApiIncompatibleError => "This client version is not compatible with the server. Please update the client.";
    public static string CertificateFailed => "Sign-in with the certificate failed.";
    public static string ClientUpdateFailed => "The client update failed.";
    public static string ControllerConnectionError => "Could not connect to the server. Please check your network connection.";
    /// <summary>
    /// The FIDO2 texts cover a key not registered for the account, a wrong PIN, a blocked PIN, an
    /// unsupported platform and a cancelled operation.
    /// </summary>
    public static string FIDO2IncorrectKeyError => "This security key is not registered for your account.";
    public static string FIDO2InvalidPinError => "The security key PIN is incorrect.";
    public static string FIDO2PinBlocked => "The security key PIN is blocked.";
    public static string FIDO2UnsupportedPlatform => "Security keys are not supported on this platform.";
    public static string FIDO2UserCancelled => "The security key operation was cancelled.";
    public static string InternalError => "An internal error occurred.";
    public static string InvalidCertificateError => "The server certificate is not trusted.";
    /// <summary>
    /// Asks for a new sign-in, unlike LoginFailed, which only reports failure.
    /// </summary>
    public static string InvalidClaimsToken => "The sign-in token is not valid. Please sign in again.";
    public static string InvalidControllerUrl => "The profile link is not valid.";
    public static string InvalidIdentityProvider => "The identity provider is not valid.";
    public static string InvalidPassword => "The user name or password is incorrect.";
    public static string LicenseError => "The server has no valid license.";
    public static string LoginFailed => "Sign-in failed.";
    public static string NoEntitlementToken => "No access was granted for this account.";
    public static string NotAController => "The address does not belong to a server this client can use.";
    public static string OnBoardingFailedError => "Setting up the second factor failed.";
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string ProfilesControlledByAdmin => "Profiles are managed by your administrator.";
    public static string SamlFailed => "Sign-in with the identity provider failed.";
}
