namespace EvvoTra.Provisioning;

/// <summary>
/// Thrown when a request cannot be served because the tool is busy.
/// </summary>
public sealed class ClientBusyException(string message) : Exception(message);
