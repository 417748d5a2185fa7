namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Follow-up of a RADIUS challenge: carries the challenge state back to the controller.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    public string State { get; set; }
}
