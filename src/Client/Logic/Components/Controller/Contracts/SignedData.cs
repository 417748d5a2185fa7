namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Data signed with the user's certificate: the base64 data, its base64 signature and the base64
/// certificate that verifies it.
/// </summary>
public class SignedData
{
    public string Data { get; set; }

    public string Signature { get; set; }

    public string Certificate { get; set; }
}
