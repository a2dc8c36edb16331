using EvvoTra.Authenticators.Encoding;
using EvvoTra.Authenticators.Interop;

namespace EvvoTra.Authenticators;

/// <summary>Asks an authenticator to create a new credential.</summary>
public sealed class MakeCredentialRequest
{
    public required string RelyingPartyId { get; init; }

    public string? RelyingPartyName { get; init; }

    /// <summary>
    /// The origin the client data is claimed to come from. Authenticators never see this, but
    /// WebAuthn verifiers check it against their configured origins.
    /// </summary>
    public required string Origin { get; init; }

    /// <summary>The WebAuthn challenge, as raw bytes.</summary>
    public required byte[] Challenge { get; init; }

    public required byte[] UserId { get; init; }

    public required string UserName { get; init; }

    public required string UserDisplayName { get; init; }

    /// <summary>Defaults to ES256 (COSE -7).</summary>
    public int CoseAlgorithm { get; init; } = CoseAlgorithms.Es256;

    /// <summary>
    /// Discoverable credential. Defaults to true.
    /// </summary>
    public bool ResidentKey { get; init; } = true;

    public FidoOption UserVerification { get; init; } = FidoOption.True;

    private byte[]? _clientDataJson;
    
    /// <summary>
    /// Built once and cached, so every read returns identical bytes; Challenge and Origin must be
    /// final before the first read, since later changes are not reflected.
    /// </summary>
    public byte[] ClientDataJson =>
        _clientDataJson ??= System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, object?>
            {
                ["type"] = "webauthn.create",
                ["challenge"] = Base64Url.Encode(Challenge),
                ["origin"] = Origin,
                ["crossOrigin"] = false,
            });
}

/// <summary>
/// The result of a credential creation, together with the client data that produced the
/// challenge encoded inside it.
/// </summary>
public sealed class MakeCredentialResult
{
    public required string Format { get; init; }

    public required byte[] CredentialId { get; init; }

    /// <summary>The public key as returned by libfido2.</summary>
    public required byte[] PublicKey { get; init; }

    public required byte[] AuthenticatorData { get; init; }

    public required byte[] Signature { get; init; }

    /// <summary>Leaf attestation certificate, empty for "none" attestation.</summary>
    public required byte[] AttestationCertificate { get; init; }

    public required byte[] Aaguid { get; init; }

    /// <summary>CTAP2 credProtect level.</summary>
    public required int CredProtect { get; init; }

    public required bool AttestationVerified { get; init; }

    /// <summary>Exactly what was hashed, needed by verifiers.</summary>
    public required byte[] ClientDataJson { get; init; }

    public required MakeCredentialRequest Request { get; init; }

    private byte[]? _cosePublicKey;
    private byte[]? _attestationObject;

    /// <summary>
    /// The flags byte follows the 32-byte RP ID hash in authenticator data; shorter data yields 0,
    /// so every flag below reads false.
    /// </summary>
    public byte Flags => AuthenticatorData.Length > 32 ? AuthenticatorData[32] : (byte)0;

    public bool UserPresent => (Flags & 0x01) != 0;
    public bool UserVerified => (Flags & 0x04) != 0;
    public bool BackupEligible => (Flags & 0x08) != 0;
    public bool BackedUp => (Flags & 0x10) != 0;
    public bool AttestedCredentialData => (Flags & 0x40) != 0;

    /// <summary>
    /// The 4-byte big-endian counter sits at offsets 33..36, right after the flags byte; data under
    /// 37 bytes yields 0.
    /// </summary>
    public uint SignCount =>
        AuthenticatorData.Length < 37
            ? 0u
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(AuthenticatorData.AsSpan(33, 4));

    /// <summary>The credential public key encoded as a COSE_Key.</summary>
    public byte[] CosePublicKey =>
        _cosePublicKey ??= CoseKey.Encode(Request.CoseAlgorithm, PublicKey);

    /// <summary>
    /// The attestation statement plus authenticator data, ready to be base64url-encoded into a
    /// WebAuthn attestationObject.
    /// </summary>
    public byte[] AttestationObjectBytes =>
        _attestationObject ??= AttestationObject.Encode(this);

    public string CredentialIdBase64Url => Base64Url.Encode(CredentialId);

    public string AaguidHex => Convert.ToHexString(Aaguid).ToLowerInvariant();
}
