namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A certificate as base64 DER.
/// </summary>
public class CertificateContract
{
    public string Certificate { get; set; }
}
