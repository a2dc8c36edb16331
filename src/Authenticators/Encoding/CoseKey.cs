/*
 * Turns a raw public key into CTAP2-canonical CBOR COSE_Key bytes. Encode picks a builder from the
 * COSE algorithm identifier, and each builder writes a fixed-size map of integer labels to values.
 * EC2 keys are split into x and y halves, OKP keys are written whole as x, and RSA keys are parsed
 * from DER to get the modulus and exponent. Any other algorithm throws NotSupportedException.
 */
using System;
using System.Formats.Cbor;
using System.Security.Cryptography;
using EvvoTra.Authenticators.Interop;

namespace EvvoTra.Authenticators.Encoding;

/// <summary>
/// Encodes an attested public key as a canonical (CTAP2) COSE_Key.
/// </summary>
public static class CoseKey
{
    // COSE key parameter labels (RFC 9052).
    private const int LabelKty = 1;
    private const int LabelAlg = 3;
    private const int LabelCrv = -1;
    private const int LabelX = -2;
    private const int LabelY = -3;

    // Key type and curve values.
    private const int KtyOkp = 1;
    private const int KtyEc2 = 2;
    private const int KtyRsa = 3;
    private const int CrvP256 = 1;
    private const int CrvP384 = 2;
    private const int CrvEd25519 = 6;

    /// <summary>
    /// Encodes <paramref name="rawPublicKey"/> as a COSE_Key for the given algorithm.
    /// EC2 and OKP keys use raw coordinates; <c>RS256</c> carries the
    /// DER-encoded RSAPublicKey.
    /// </summary>
    public static byte[] Encode(int coseAlgorithm, byte[] rawPublicKey)
    {
        ArgumentNullException.ThrowIfNull(rawPublicKey);

        // The last argument is the byte size of one coordinate, so ES256 expects 64 bytes of x
        // then y, and ES384 expects 96.
        return coseAlgorithm switch
        {
            CoseAlgorithms.Es256 => Ec2(coseAlgorithm, CrvP256, rawPublicKey, 32),
            CoseAlgorithms.Es384 => Ec2(coseAlgorithm, CrvP384, rawPublicKey, 48),
            CoseAlgorithms.EdDsa => Okp(coseAlgorithm, CrvEd25519, rawPublicKey),
            CoseAlgorithms.Rs256 => Rsa(coseAlgorithm, rawPublicKey),
            _ => throw new NotSupportedException(
                $"COSE algorithm {coseAlgorithm} is not supported by this tool."),
        };
    }

    private static byte[] Ec2(int alg, int crv, byte[] raw, int coordinateSize)
    {
        // For ES256, a 64-byte input passes and a 65-byte input throws, so no prefix byte may come
        // before x.
        if (raw.Length != coordinateSize * 2)
        {
            throw new ArgumentException(
                $"Expected {coordinateSize * 2} bytes of raw EC2 key material, got {raw.Length}.", nameof(raw));
        }

        var writer = new CborWriter(CborConformanceMode.Ctap2Canonical);
        // The declared count of five must equal the label/value pairs written before WriteEndMap.
        writer.WriteStartMap(5);
        writer.WriteInt32(LabelKty);
        writer.WriteInt32(KtyEc2);
        writer.WriteInt32(LabelAlg);
        writer.WriteInt32(alg);
        writer.WriteInt32(LabelCrv);
        writer.WriteInt32(crv);
        writer.WriteInt32(LabelX);
        writer.WriteByteString(raw.AsSpan(0, coordinateSize));
        writer.WriteInt32(LabelY);
        writer.WriteByteString(raw.AsSpan(coordinateSize, coordinateSize));
        writer.WriteEndMap();
        return writer.Encode();
    }

    /// <summary>
    /// The length of raw is not checked here, so any length is written as x.
    /// </summary>
    private static byte[] Okp(int alg, int crv, byte[] raw)
    {
        var writer = new CborWriter(CborConformanceMode.Ctap2Canonical);
        writer.WriteStartMap(4);
        writer.WriteInt32(LabelKty);
        writer.WriteInt32(KtyOkp);
        writer.WriteInt32(LabelAlg);
        writer.WriteInt32(alg);
        writer.WriteInt32(LabelCrv);
        writer.WriteInt32(crv);
        writer.WriteInt32(LabelX);
        writer.WriteByteString(raw);
        writer.WriteEndMap();
        return writer.Encode();
    }

    private static byte[] Rsa(int alg, byte[] der)
    {
        using var rsa = RSA.Create();
        // Input that is not a PKCS#1 RSAPublicKey throws CryptographicException. The byte count
        // read is discarded.
        rsa.ImportRSAPublicKey(der, out _);
        // Passing false exports only the public parameters, so Modulus and Exponent are populated.
        RSAParameters p = rsa.ExportParameters(false);

        var writer = new CborWriter(CborConformanceMode.Ctap2Canonical);
        writer.WriteStartMap(4);
        writer.WriteInt32(LabelKty);
        writer.WriteInt32(KtyRsa);
        writer.WriteInt32(LabelAlg);
        writer.WriteInt32(alg);
        writer.WriteInt32(LabelCrv);   // RSA modulus (n) uses label -1
        writer.WriteByteString(p.Modulus!);
        writer.WriteInt32(LabelX);     // RSA exponent (e) uses label -2
        writer.WriteByteString(p.Exponent!);
        writer.WriteEndMap();
        return writer.Encode();
    }
}
