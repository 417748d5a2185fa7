using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The answer to a re-enter-password remedy: a password, a SAML/OIDC token or data signed with the
/// user certificate.
/// </summary>
public class EnterPasswordInfo
{
    public EnterPasswordInfo(RemedyProperties remedyProperties)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string? SamlToken { get; set; }

    public string? IdToken { get; set; }

    public SignedData? SignedData { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Logged; tells which kind of answer is present, never its value.
    /// </summary>
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, SamlToken: {SamlToken != null}, IdToken: {IdToken != null}, " +
        $"SignedData: {SignedData != null}, Password: {Password != null}";
}
