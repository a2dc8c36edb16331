namespace EvvoTra.Authenticators.Interop;

/// <summary>
/// How an optional CTAP2 makeCredential option should be requested.
/// </summary>
public enum FidoOption
{
    /// <summary>Leave the option out of the request (the authenticator applies its default).</summary>
    Omit,

    /// <summary>Request the option explicitly as false.</summary>
    False,

    /// <summary>Request the option explicitly as true.</summary>
    True,
}
