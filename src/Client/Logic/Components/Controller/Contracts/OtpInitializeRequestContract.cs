/*
 * Starts OTP setup for a provider, optionally with the user's password.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }

    public string ProviderId { get; set; }
}
