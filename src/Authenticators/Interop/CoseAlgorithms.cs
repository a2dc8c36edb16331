namespace EvvoTra.Authenticators.Interop;

/// <summary>
/// COSE algorithm identifiers (RFC 9053) accepted by platform APIs.
/// </summary>
internal static class CoseAlgorithms
{
    /// <summary>
    /// Values are negative COSE identifiers and must match the platform's numbers exactly.
    /// </summary>
    internal const int Es256 = -7;    // ECDSA w/ SHA-256 over P-256
    internal const int EdDsa = -8;    // EdDSA (Ed25519)
    internal const int Es384 = -35;   // ECDSA w/ SHA-384 over P-384
    internal const int Rs256 = -257;  // RSASSA-PKCS1-v1_5 w/ SHA-256
}
