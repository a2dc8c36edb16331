/*
 * Tests the bytes the tool hands to Orca: the COSE public key, the attestation object and its
 * statement, the flags and sign count read from authenticator data, and the client data JSON.
 * Request and Result build small fixed inputs. Statement walks an attestation object in CTAP2
 * canonical order and records only the CBOR type of each statement entry, so tests can check which
 * keys a format writes without decoding their values.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Text.Json;
using EvvoTra.Authenticators;
using EvvoTra.Authenticators.Encoding;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>The COSE key, attestation object, flags and client data handed to Orca.</summary>
public class EncodingTests
{
    /// <summary>
    /// The default challenge is three bytes so that its base64url form has no padding.
    /// </summary>
    static MakeCredentialRequest Request(byte[]? challenge = null) => new()
    {
        RelyingPartyId = "localhost",
        Origin = "https://localhost:5001",
        Challenge = challenge ?? [0xfb, 0xff, 0x01],
        UserId = [1, 2, 3],
        UserName = "alice",
        UserDisplayName = "Alice",
    };

    /// <summary>
    /// AttestationVerified is true for every format except none. The public key is 64 zero bytes,
    /// the length that CoseKey.Encode accepts for algorithm -7.
    /// </summary>
    static MakeCredentialResult Result(string format, byte[] authData, byte[]? certificate = null) => new()
    {
        Format = format,
        CredentialId = [9],
        PublicKey = new byte[64],
        AuthenticatorData = authData,
        Signature = [0x30, 0x01],
        AttestationCertificate = certificate ?? [],
        Aaguid = new byte[16],
        CredProtect = 0,
        AttestationVerified = format != "none",
        ClientDataJson = [],
        Request = Request(),
    };

    /// <summary>Reads the attestation object's statement as a map of its keys.</summary>
    static Dictionary<string, CborReaderState> Statement(byte[] attestationObject, out string format)
    {
        // In Ctap2Canonical mode the reader rejects encoding that is not canonical. Map keys are
        // sorted by encoded length, so the order is fmt (3), attStmt (7), then authData (8).
        var reader = new CborReader(attestationObject, CborConformanceMode.Ctap2Canonical);
        reader.ReadStartMap();
        Assert.Equal("fmt", reader.ReadTextString());
        format = reader.ReadTextString();
        Assert.Equal("attStmt", reader.ReadTextString());
        var statement = new Dictionary<string, CborReaderState>();
        var count = reader.ReadStartMap();
        for (var i = 0; i < count; i++)
        {
            var key = reader.ReadTextString();
            // PeekState records the value's type before SkipValue steps over it.
            statement[key] = reader.PeekState();
            reader.SkipValue();
        }
        reader.ReadEndMap();
        Assert.Equal("authData", reader.ReadTextString());
        reader.ReadByteString();
        reader.ReadEndMap();
        return statement;
    }

    [Fact]
    public void Es256KeyEncodesAsCanonicalCoseKey()
    {
        var raw = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
        var reader = new CborReader(CoseKey.Encode(-7, raw), CborConformanceMode.Ctap2Canonical);

        // There are five COSE entries: 1 kty = 2 (EC2), 3 alg = -7 (ES256), -1 crv = 1 (P-256),
        // then the coordinates -2 x and -3 y. Canonical order puts positive labels before negative
        // ones.
        Assert.Equal(5, reader.ReadStartMap());
        Assert.Equal((1, 2), (reader.ReadInt32(), reader.ReadInt32()));
        Assert.Equal((3, -7), (reader.ReadInt32(), reader.ReadInt32()));
        Assert.Equal((-1, 1), (reader.ReadInt32(), reader.ReadInt32()));
        Assert.Equal(-2, reader.ReadInt32());
        // The raw key is x followed by y, 32 bytes each, so bytes 1 to 32 become x and bytes 33 to
        // 64 become y.
        Assert.Equal(raw[..32], reader.ReadByteString());
        Assert.Equal(-3, reader.ReadInt32());
        Assert.Equal(raw[32..], reader.ReadByteString());
        reader.ReadEndMap();
    }

    [Fact]
    public void CoseKeyRefusesAWrongLengthAndAnUnknownAlgorithm()
    {
        // A length of 65 is refused as an argument error. An unknown algorithm, -999, is refused
        // as not supported.
        Assert.Throws<ArgumentException>(() => CoseKey.Encode(-7, new byte[65]));
        Assert.Throws<NotSupportedException>(() => CoseKey.Encode(-999, new byte[64]));
    }

    [Fact]
    public void AttestationStatementFollowsTheFormat()
    {
        var authData = new byte[37];
        Assert.Empty(Statement(AttestationObject.Encode(Result("none", authData)), out var none));
        Assert.Equal("none", none);

        // A packed result with no certificate gives a self-attestation statement of alg and sig
        // only. Adding a certificate adds an x5c array.
        var self = Statement(AttestationObject.Encode(Result("packed", authData)), out var packed);
        Assert.Equal("packed", packed);
        Assert.Equal(["alg", "sig"], self.Keys.Order());
        Assert.Equal(CborReaderState.NegativeInteger, self["alg"]);

        var full = Statement(AttestationObject.Encode(Result("packed", authData, [0x30, 0x00])), out _);
        Assert.Equal(["alg", "sig", "x5c"], full.Keys.Order());
        Assert.Equal(CborReaderState.StartArray, full["x5c"]);

        // A format the encoder does not handle, here tpm, throws instead of producing a statement.
        Assert.Throws<NotSupportedException>(() => AttestationObject.Encode(Result("tpm", authData)));
    }

    [Fact]
    public void FlagsAndSignCountAreReadFromAuthenticatorData()
    {
        var authData = new byte[37];
        // Byte 32 is the flags byte. 0x45 = 0x40 | 0x04 | 0x01 sets the attested-credential-data,
        // user-verified and user-present bits and leaves backup-eligible (0x08) clear. Bytes 33 to
        // 36 hold the sign count, big-endian 7.
        authData[32] = 0x45;
        BinaryPrimitives.WriteUInt32BigEndian(authData.AsSpan(33), 7);
        var result = Result("none", authData);

        Assert.True(result.UserPresent);
        Assert.True(result.UserVerified);
        Assert.True(result.AttestedCredentialData);
        Assert.False(result.BackupEligible);
        Assert.Equal(7u, result.SignCount);

        // Cut to 33 bytes, the flags survive but the count is missing and reads as 0. With only 32
        // bytes, even the flags read as 0.
        var truncated = Result("none", authData[..33]);
        Assert.True(truncated.UserVerified);
        Assert.Equal(0u, truncated.SignCount);
        Assert.Equal(0, Result("none", new byte[32]).Flags);
    }

    [Fact]
    public void ClientDataCarriesTypeChallengeAndOrigin()
    {
        using var json = JsonDocument.Parse(Request([0xfb, 0xff, 0x01]).ClientDataJson);

        Assert.Equal("webauthn.create", json.RootElement.GetProperty("type").GetString());
        // The bytes FB FF 01 are +/8B in standard Base64. The URL-safe alphabet swaps + and / for
        // - and _, and three bytes need no padding.
        Assert.Equal("-_8B", json.RootElement.GetProperty("challenge").GetString());
        Assert.Equal("https://localhost:5001", json.RootElement.GetProperty("origin").GetString());
    }
}
