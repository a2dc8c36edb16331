/*
 * Produces random digit-only PINs whose length is the key's required minimum, raised to at least 4
 * and refused above 63, using a cryptographic random source.
 */
using System.Security.Cryptography;

namespace EvvoTra.Provisioning;

public static class TemporaryPin
{
    public const int CtapMinLength = 4;
    public const int CtapMaxLength = 63;

    const string Alphabet = "0123456789";

    /// <summary>
    /// Generates a random numeric PIN at least as long as the key requires.
    /// </summary>
    public static string Generate(int minPinLength = CtapMinLength)
    {
        // A key reporting a minimum of 0 still gets 4 digits, while one requiring 8 gets exactly
        // 8.
        var length = Math.Max(minPinLength, CtapMinLength);
        if (length > CtapMaxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(minPinLength),
                $"The authenticator requires a PIN of {minPinLength} characters, " +
                $"which exceeds the CTAP maximum of {CtapMaxLength}.");
        }
        return RandomNumberGenerator.GetString(Alphabet, length);
    }
}
