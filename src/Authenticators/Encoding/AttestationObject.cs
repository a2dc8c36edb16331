using System.Formats.Cbor;

namespace EvvoTra.Authenticators.Encoding;

/// <summary>
/// Re-emits a WebAuthn attestation object as canonical CBOR so a relying party can parse it.
/// libfido2's <c>fido_cred_fmt</c> returns the authenticator's own fmt string,
/// so the statement must be rebuilt from the individual artifacts libfido2 does expose, keyed by
/// that same string. Only statements whose payload is fully exposed as artifacts are handled.
/// </summary>
public static class AttestationObject
{
    public static byte[] Encode(MakeCredentialResult credential)
    {
        ArgumentNullException.ThrowIfNull(credential);

        // Ctap2Canonical makes the writer sort map keys and reject duplicate keys, so the output
        // bytes do not depend on the order of writes.
        var writer = new CborWriter(CborConformanceMode.Ctap2Canonical, convertIndefiniteLengthEncodings: false,
                                    allowMultipleRootLevelValues: false);

        // Three text-string-keyed entries, sorted canonically (length 3/7/8, then bytewise).
        writer.WriteStartMap(3);

        writer.WriteTextString("fmt");
        writer.WriteTextString(credential.Format);

        writer.WriteTextString("attStmt");
        WriteStatement(writer, credential);

        writer.WriteTextString("authData");
        writer.WriteByteString(credential.AuthenticatorData);

        writer.WriteEndMap();
        // Encode throws if the root map has not been completed.
        return writer.Encode();
    }

    /// <summary>
    /// Writes the attestation statement matching <paramref name="credential"/>'s format string.
    /// Throws <see cref="NotSupportedException"/> for a format without a branch here.
    /// </summary>
    private static void WriteStatement(CborWriter writer, MakeCredentialResult credential)
    {
        // An empty certificate array means there is no statement certificate.
        var hasAttestationCert = credential.AttestationCertificate.Length > 0;

        switch (credential.Format)
        {
            case "none":
                // Empty map.
                writer.WriteStartMap(0);
                writer.WriteEndMap();
                break;

            case "packed":
                // Self attestation vs. full attestation:
                // packed emits an {alg, sig} map when there is no statement certificate, and adds
                // x5c as the third member when there is one.
                writer.WriteStartMap(hasAttestationCert ? 3 : 2);

                // The declared map size must equal the number of members written, or WriteEndMap
                // throws. Keep it tied to the x5c condition.
                writer.WriteTextString("alg");
                // COSE algorithm identifiers are signed. ES256 is -7 and is written as a CBOR
                // negative integer.
                writer.WriteInt32(credential.Request.CoseAlgorithm);

                writer.WriteTextString("sig");
                writer.WriteByteString(credential.Signature);

                if (hasAttestationCert)
                    WriteX5c(writer, credential.AttestationCertificate);

                writer.WriteEndMap();
                break;

            case "fido-u2f":
                // {sig, x5c}.
                writer.WriteStartMap(2);

                writer.WriteTextString("sig");
                writer.WriteByteString(credential.Signature);

                WriteX5c(writer, credential.AttestationCertificate);

                writer.WriteEndMap();
                break;

            default:
                // Other formats need structured data that is not exposed as an artifact.
                throw new NotSupportedException(
                    $"Attestation format \"{credential.Format}\" cannot be re-encoded by this tool. Add a branch for it or store the raw response instead.");
        }
    }

    /// <summary>x5c is an array of one byte string per certificate in the chain.</summary>
    private static void WriteX5c(CborWriter writer, byte[] certificate)
    {
        writer.WriteTextString("x5c");
        // Only one certificate is passed in, so the chain array always has exactly one element.
        writer.WriteStartArray(1);
        writer.WriteByteString(certificate);
        writer.WriteEndArray();
    }
} // class AttestationObject
