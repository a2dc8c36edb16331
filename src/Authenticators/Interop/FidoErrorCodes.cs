namespace EvvoTra.Authenticators.Interop;

/// <summary>
/// Status codes for the failures the provisioning flow has to act on.
/// </summary>
internal static class FidoErrorCodes
{
    /// <summary>
    /// Positive values are CTAP2 status bytes from the authenticator.
    /// </summary>
    internal const int Ok = 0x00;
    /// <summary>
    /// Negative values do not collide with CTAP2 status bytes, which are all non-negative.
    /// </summary>
    internal const int Rx = -2;                      // receive error
    internal const int Internal = -9;                // internal error
    /// <summary>
    /// Numbers are listed by meaning, not in numeric order.
    /// </summary>
    internal const int NotAllowed = 0x30;
    internal const int OperationDenied = 0x27;
    internal const int KeyStoreFull = 0x28;
    internal const int UnsupportedOption = 0x2B;
    internal const int InvalidOption = 0x2C;
    internal const int PinInvalid = 0x31;
    internal const int PinBlocked = 0x32;
    internal const int PinAuthBlocked = 0x34;
    internal const int PinNotSet = 0x35;
    internal const int PinRequired = 0x36;
    internal const int PinPolicyViolation = 0x37;
    /// <summary>
    /// Raised when the user presence check is not answered within the authenticator's window.
    /// </summary>
    internal const int ActionTimeout = 0x3A;         // touch did not arrive in time
}
