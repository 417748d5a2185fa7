using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user certificate: the request carries data signed with it.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public CertificateProvider(string name) : base(name)
    {
    }

    public SecureCertificate? SecureCertificate { get; set; }

    public SignedData? SignedData { get; set; }

    public override bool RequireUiAction => SecureCertificate == null;

    public override void DiscardToken(bool force = false)
    {
        SignedData = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = SignedData;
        return contract;
    }
}
