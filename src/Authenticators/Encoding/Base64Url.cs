/*
 * Converts bytes to unpadded base64url text by rewriting standard base64 output with URL-safe
 * characters.
 */
namespace EvvoTra.Authenticators.Encoding;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
    {
        var s = Convert.ToBase64String(data, Base64FormattingOptions.None);
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
} // class Base64Url
