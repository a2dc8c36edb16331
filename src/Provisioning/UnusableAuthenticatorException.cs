namespace EvvoTra.Provisioning;

/// <summary>
/// Thrown when a key cannot be used for the requested operation, such as a U2F-only
/// authenticator. A retry cannot change it.
/// </summary>
public sealed class UnusableAuthenticatorException(string message) : Exception(message);
