namespace EvvoTra.Provisioning;

/// <summary>
/// Thrown when the security key an operation needs is not in the port.
/// </summary>
public sealed class KeyNotPresentException(string message) : Exception(message);
