/*
 * Turns nonzero libfido2 status codes into exceptions with readable messages. Check is the helper
 * other code calls after each native call: zero passes, anything else throws. The message joins
 * the operation name, the library's error string, an optional hint and the raw code, and Code
 * keeps the number for callers.
 */
using System.Runtime.InteropServices;
using EvvoTra.Authenticators.Interop;

namespace EvvoTra.Authenticators;

/// <summary>
/// A libfido2 operation that reported failure. <see cref="Code"/> is the raw FIDO_ERR_* value.
/// </summary>
public sealed class AuthenticatorException : Exception
{
    /// <summary>
    /// Raw status code exactly as returned by the failing native call.
    /// </summary>
    public int Code { get; }

    /// <summary>
    /// The message takes the form "operation failed: text (code N)", with " - hint" added to the
    /// text when Describe knows one.
    /// </summary>
    public AuthenticatorException(int code, string operation)
        : base($"{operation} failed: {Describe(code)} (code {code})")
    {
        Code = code;
    }

    /// <summary>
    /// Zero is success; any other value throws with the given operation name.
    /// </summary>
    internal static void Check(int code, string operation)
    {
        if (code != 0)
        {
            throw new AuthenticatorException(code, operation);
        }
    }

    private static string Describe(int code)
    {
        // The library's own text for the code, or "unknown error" if it returns no string.
        var canned = Marshal.PtrToStringUTF8(NativeMethods.fido_strerr(code)) ?? "unknown error";

        // Hints exist only for the codes listed; any other code gets null and keeps the bare
        // library text.
        string? hint = code switch
        {
            FidoErrorCodes.Internal => "internal error - on Windows this usually means the process is not elevated",
            FidoErrorCodes.Rx => "the key stopped answering - it may have been unplugged",
            FidoErrorCodes.OperationDenied => "the operation was denied by the authenticator",
            FidoErrorCodes.KeyStoreFull => "no free slots for discoverable credentials on the key",
            FidoErrorCodes.UnsupportedOption or FidoErrorCodes.InvalidOption => "the authenticator does not support the requested option",
            FidoErrorCodes.NotAllowed => "the key refused the operation - a reset is only accepted in the first seconds after it is plugged in",
            FidoErrorCodes.PinInvalid => "wrong PIN",
            FidoErrorCodes.PinBlocked => "PIN retries exhausted, the key must be reset",
            FidoErrorCodes.PinAuthBlocked => "too many wrong PIN attempts, re-insert the key",
            FidoErrorCodes.PinNotSet => "no PIN is set on the authenticator",
            FidoErrorCodes.PinRequired => "the authenticator requires a PIN for this operation",
            FidoErrorCodes.PinPolicyViolation => "the PIN violates the authenticator policy (length/complexity)",
            FidoErrorCodes.ActionTimeout => "the user did not touch the key in time",
            _ => null,
        };

        return hint is null ? canned : canned + " - " + hint;
    }
}
