namespace Shared.FIDO2
{
    /// <summary>
    /// libfido2's FIDO_ERR_* codes (CTAP2 status bytes, and libfido2's own errors as negative
    /// numbers), plus UserCancelled, which the shim adds.
    /// </summary>
    public enum Fido2ErrorCode
    {
        NoError = 0x00,
        FidoErrCredentialExcluded = 0x19,
        FidoErrInvalidCredential = 0x22,
        FidoErrOperationDenied = 0x27,
        FidoErrNoCredentials = 0x2E,
        FidoErrUserActionTimeout = 0x2F,
        FidoErrPinInvalid = 0x31,
        FidoErrPinAuthInvalid = 0x33,
        FidoErrPinAuthBlocked = 0x34,
        FidoErrPinRequired = 0x36,
        FidoErrActionTimeout = 0x3A,
        FidoErrTx = -1,
        FidoErrRx = -2,
        FidoErrRxNotCbor = -3,
        FidoErrRxInvalidCbor = -4,
        UserCancelled = -1000
    }
}
