using EvvoTra.Authenticators;

namespace EvvoTra.Provisioning;

/// <summary>The outcome of enrolling a key.</summary>
public sealed class ProvisioningResult
{
    /// <summary>
    /// Filled from the descriptor and the credential result; PIN handling lives in the members
    /// below.
    /// </summary>
    public required MakeCredentialResult Credential { get; init; }
    public required string AuthenticatorName { get; init; }
    public required string Transport { get; init; }

    /// <summary>
    /// The temporary PIN set on the key, still configured at the end of the run.
    /// </summary>
    public required string TemporaryPin { get; init; }

    /// <summary>Whether authenticatorConfig accepted forceChangePin and the key then reported it.</summary>
    public required bool PinChangeForced { get; init; }

    /// <summary>
    /// Set when the run could not force the PIN change and continued anyway. The caller
    /// should surface this to the operator rather than treat the run as clean.
    /// </summary>
    public required string? Warning { get; init; }
}
