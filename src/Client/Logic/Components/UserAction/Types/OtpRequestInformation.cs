namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The answer to a second-factor remedy (code, push or FIDO2).
/// </summary>
public class OtpRequestInformation
{
    public OtpRequestInformation(RemedyProperties remedyProperties)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// The code, the user's password when SendPassword is set, or "push".
    /// </summary>
    public string Otp { get; set; } = string.Empty;

    public bool SendPassword { get; set; }

    /// <summary>
    /// Set for a RADIUS challenge follow-up.
    /// </summary>
    public string? State { get; set; }

    public bool Push { get; set; }

    public bool FIDO2 { get; set; }

    public int Timeout { get; set; }

    /// <summary>
    /// Logged; leaves out Otp, which can hold the password.
    /// </summary>
    public override string ToString() =>
        $"RemedyProperties: {RemedyProperties}, SendPassword: {SendPassword}, State: {State != null}, " +
        $"Push: {Push}, FIDO2: {FIDO2}, Timeout: {Timeout}";
}
