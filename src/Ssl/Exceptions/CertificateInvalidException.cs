namespace Shared.Ssl.Exceptions;

/// <summary>
/// The server certificate was not accepted. InvalidCa: it does not chain to the pinned CA (the
/// CA may have rolled over); otherwise the certificate itself or its local storage is the fault.
/// </summary>
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool invalidCa)
        : base(invalidCa
            ? "The server certificate is not issued by the trusted CA."
            : "The certificate is not valid.")
    {
        InvalidCa = invalidCa;
    }

    public bool InvalidCa { get; }
}
