namespace EvvoTra.Authenticators;

/// <summary>
/// Everything the authenticator reports about itself through authenticatorGetInfo, plus the
/// state fields that are only delivered separately by the library.
/// </summary>
public sealed class AuthenticatorInfo
{
    /// <summary>U2F_V2, FIDO_2_0, FIDO_2_1_PRE, FIDO_2_1...</summary>
    public required IReadOnlyList<string> Versions { get; init; }

    public required IReadOnlyList<string> Extensions { get; init; }

    public required IReadOnlyList<string> Transports { get; init; }

    /// <summary>
    /// Map of option name to value. Absent options mean unsupported.
    /// </summary>
    public required IReadOnlyDictionary<string, bool> Options { get; init; }

    /// <summary>Raw AAGUID bytes.</summary>
    public required byte[] Aaguid { get; init; }

    /// <summary>Packed as reported by the key.</summary>
    public required ulong FirmwareVersion { get; init; }

    /// <summary>
    /// Null when the key does not report how many discoverable credentials remain.
    /// </summary>
    public required int? RemainingResidentKeys { get; init; }

    public required bool IsFido2 { get; init; }

    public required bool HasPin { get; init; }

    public required bool SupportsCredentialManagement { get; init; }

    public required bool SupportsCredProtect { get; init; }

    public required bool SupportsPermissions { get; init; }

    public required bool HasBuiltInUv { get; init; }

    public required int MinPinLength { get; init; }

    public required bool NewPinRequired { get; init; }

    /// <summary>
    /// Null when no PIN is set, because the retry count is only queried in that case.
    /// </summary>
    public required int? PinRetries { get; init; }

    /// <summary>
    /// Only the exact "FIDO_2_1" string counts; a key listing only FIDO_2_1_PRE reports false.
    /// </summary>
    public bool SupportsCtap21 => Versions.Contains("FIDO_2_1");

    /// <summary>"rk" reported and true - discoverable credentials can be created and enumerated.</summary>
    public bool SupportsResidentKeys =>
        Options.TryGetValue("rk", out var rk) && rk;

    /// <summary>
    /// Requires the "authnrCfg" option to be present and true; absent counts as unsupported.
    /// </summary>
    public bool SupportsAuthenticatorConfig =>
        Options.TryGetValue("authnrCfg", out var cfg) && cfg;

    /// <summary>True when makeCredUvNotRqd is present and true - UV can be skipped on creation.</summary>
    public bool MakeCredUvNotRequired =>
        Options.TryGetValue("makeCredUvNotRqd", out var unnecessaryUv) && unnecessaryUv;

    /// <summary>
    /// Absent "alwaysUv" is treated the same as false.
    /// </summary>
    public bool AlwaysUv =>
        Options.TryGetValue("alwaysUv", out var alwaysUv) && alwaysUv;

    /// <summary>The AAGUID as the 32 lowercase hex characters WebAuthn uses on the wire.</summary>
    public string AaguidHex => Convert.ToHexString(Aaguid).ToLowerInvariant();

    /// <summary>
    /// Reads the low three bytes as major.minor.patch, e.g. 0x050402 gives "5.4.2"; zero means not
    /// reported and yields null.
    /// </summary>
    public string? FirmwareVersionText =>
        FirmwareVersion == 0
            ? null
            : $"{FirmwareVersion >> 16 & 0xff}.{FirmwareVersion >> 8 & 0xff}.{FirmwareVersion & 0xff}";
}
