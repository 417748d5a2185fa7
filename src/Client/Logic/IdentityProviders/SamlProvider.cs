using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an external identity provider in the browser; its answer is sent once.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public SamlProvider(string name) : base(name)
    {
    }

    public string? SamlResponse { get; set; }

    public override bool RequireUiAction => true;

    public override void DiscardToken(bool force = false)
    {
        SamlResponse = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = SamlResponse;
        return contract;
    }
}
