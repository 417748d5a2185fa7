/*
 * The stages of a security-key attempt, from waiting through to success or error.
 */
namespace Shared.FIDO2
{
    public enum Fido2Status
    {
        Waiting,
        Trying,
        PinRequired,
        Success,
        Error
    }
}
