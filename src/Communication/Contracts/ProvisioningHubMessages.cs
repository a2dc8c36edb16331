using System.Text.Json.Serialization;
using EvvoTra.Authenticators;

namespace EvvoTra.Communication.Contracts;

/// <summary>Sent by Orca to register a WebAuthn credential on the connected key.</summary>
public sealed class CreateCredentialRequest
{
    /// <summary>
    /// The string and byte-array members default to empty values, so a field missing from the
    /// message never arrives as null.
    /// </summary>
    public string Origin { get; set; } = string.Empty;
    public string RelyingPartyId { get; set; } = string.Empty;
    public string? RelyingPartyName { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? UserDisplayName { get; set; }
    public byte[] UserHandle { get; set; } = [];
    public byte[] Challenge { get; set; } = [];
    public bool ResidentKey { get; set; }
    public bool UserVerification { get; set; }
    public bool ForceChangePin { get; set; }
}

/// <summary>Returned to Orca once the credential has been made on the key.</summary>
public sealed class CreateCredentialResponse
{
    /// <summary>
    /// The defaults are empty arrays rather than null, so Orca always receives arrays on the wire.
    /// </summary>
    public byte[] CredentialId { get; set; } = [];
    public byte[] PublicKey { get; set; } = [];
    public uint SignCount { get; set; }
    public Guid AaGuid { get; set; }
    public string? AttestationFormat { get; set; }
    public byte[] AttestationObject { get; set; } = [];
    public byte[] ClientDataJson { get; set; } = [];
    public string[] Transports { get; set; } = [];
    public bool IsBackupEligible { get; set; }
    public bool IsBackedUp { get; set; }

    /// <summary>Display name of the provisioning authenticator.</summary>
    public string? AuthenticatorName { get; set; }

    /// <summary>The PIN the tool set on the key, if any.</summary>
    public string? TemporaryPin { get; set; }

    /// <summary>Whether a PIN change was forced on the key.</summary>
    public bool PinChangeForced { get; set; }

    /// <summary>An optional warning about the provisioning. Null otherwise.</summary>
    public string? Warning { get; set; }
}

/// <summary>
/// What the tool knows about the connected key, as reported to Orca.
/// </summary>
public sealed class KeyInfo
{
    /// <summary>CTAP protocol versions the key reported.</summary>
    public string[] Versions { get; set; } = [];

    /// <summary>The platform's own device manufacturer string, e.g. "Feitian".</summary>
    public string? Manufacturer { get; set; }

    /// <summary>For example "Solo 2 A050", "YubiKey 5 NFC" or "FEITIAN ePass K13".</summary>
    public string? Name { get; set; }

    /// <summary>True when the key speaks CTAP2.x.</summary>
    public bool IsFido2 { get; set; }

    /// <summary>All-zero for keys that do not report one.</summary>
    public Guid AaGuid { get; set; }

    /// <summary>Firmware version, "5.4.3".</summary>
    public string? FirmwareVersion { get; set; }

    /// <summary>Transports the key supports.</summary>
    public string[] Transports { get; set; } = [];

    /// <summary>
    /// Reports only whether the key has a PIN set; whether the tool knows that PIN is reported
    /// separately as PinKnown.
    /// </summary>
    public bool HasPin { get; set; }

    /// <summary>True when the key has a PIN and the tool knows it.</summary>
    public bool PinKnown { get; set; }

    /// <summary>The key requires its PIN to be changed.</summary>
    public bool PinChangeRequired { get; set; }

    /// <summary>CTAP 2.1 with authenticatorConfig support.</summary>
    public bool SupportsForcePinChange { get; set; }

    /// <summary>Built-in user verification (e.g. fingerprint).</summary>
    public bool HasBuiltInUv { get; set; }

    public bool SupportsResidentKeys { get; set; }

    /// <summary>
    /// Follows IsFido2 in From; nothing from the key reports reset support directly.
    /// </summary>
    public bool SupportsReset { get; set; }

    /// <summary>Builds the payload from the descriptor and the enumerated capabilities.</summary>
    public static KeyInfo From(Authenticators.AuthenticatorDescriptor descriptor, Authenticators.AuthenticatorInfo info, string? knownPin = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(info);

        return new KeyInfo
        {
            Name = descriptor.DisplayName,
            Manufacturer = string.IsNullOrWhiteSpace(descriptor.Manufacturer) ? null : descriptor.Manufacturer.Trim(),
            IsFido2 = info.IsFido2,
            AaGuid = info.Aaguid.Length == 16 ? new Guid(info.Aaguid, bigEndian: true) : Guid.Empty,
            FirmwareVersion = info.FirmwareVersionText,
            Versions = info.Versions.ToArray(),
            Transports = info.Transports.Count > 0 ? info.Transports.ToArray() : [descriptor.Transport],
            HasPin = info.HasPin,
            PinKnown = info.HasPin && !string.IsNullOrEmpty(knownPin),
            PinChangeRequired = info.NewPinRequired,
            SupportsForcePinChange = info.SupportsCtap21 && info.SupportsAuthenticatorConfig,
            HasBuiltInUv = info.HasBuiltInUv,
            SupportsResidentKeys = info.SupportsResidentKeys,
            SupportsReset = info.IsFido2,
        };
    }
}
