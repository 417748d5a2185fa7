using System.Runtime.InteropServices;

namespace Shared.FIDO2
{
    /// <summary>
    /// Error as the FIDO2 shim reports it; the field names follow its C struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Fido2Error
    {
        public Fido2ErrorCode error_code;
        public string error_text;

        public bool IsPinInvalid() => error_code is Fido2ErrorCode.FidoErrPinInvalid
            or Fido2ErrorCode.FidoErrPinAuthInvalid
            or Fido2ErrorCode.FidoErrPinAuthBlocked;

        public bool IsPinRequired() => error_code == Fido2ErrorCode.FidoErrPinRequired;

        public bool IsInvalidKey() => error_code is Fido2ErrorCode.FidoErrNoCredentials
            or Fido2ErrorCode.FidoErrInvalidCredential
            or Fido2ErrorCode.FidoErrCredentialExcluded;

        /// <summary>
        /// Transient errors: a broken transfer or a timeout.
        /// </summary>
        public bool ShouldRetry() => error_code is Fido2ErrorCode.FidoErrTx
            or Fido2ErrorCode.FidoErrRx
            or Fido2ErrorCode.FidoErrRxNotCbor
            or Fido2ErrorCode.FidoErrRxInvalidCbor
            or Fido2ErrorCode.FidoErrUserActionTimeout
            or Fido2ErrorCode.FidoErrActionTimeout;
    }
}
