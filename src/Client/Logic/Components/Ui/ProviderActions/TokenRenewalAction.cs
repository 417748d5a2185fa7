namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks a signed-in user to sign in again so the tokens can be renewed: the password
/// (renewCredentials), the certificate (renewCertificate, or renewCertificatePin with its PIN) or the
/// external identity provider in the browser (renewExternal).
/// </summary>
public class TokenRenewalAction : UserAction
{
    public TokenRenewalAction(string type, System.Action onRenewalFinished)
    {
        Type = type;
        OnRenewalFinished = onRenewalFinished;
    }

    public override string Type { get; }

    public System.Action OnRenewalFinished { get; }

    public string? Password { get; set; }

    public string? Pin { get; set; }
}
