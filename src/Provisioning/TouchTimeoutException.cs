namespace EvvoTra.Provisioning;

/// <summary>
/// Thrown when the key sat waiting for a touch and nothing came back.
/// </summary>
public sealed class TouchTimeoutException(string message) : Exception(message);
