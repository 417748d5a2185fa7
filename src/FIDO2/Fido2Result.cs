namespace Shared.FIDO2
{
    /// <summary>
    /// The authenticator's answer (sent on to the controller) or the error that stopped it.
    /// </summary>
    public class Fido2Result
    {
        public string Result { get; set; }
        public Fido2Error ErrorCode { get; set; }
    }
}
