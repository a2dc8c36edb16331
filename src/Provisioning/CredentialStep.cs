namespace EvvoTra.Provisioning;

/// <summary>
/// Progress of a credential request, in order.
/// </summary>
public enum CredentialStep
{
    /// <summary>
    /// Member order is the step order, so new steps must go where they occur.
    /// </summary>
    CreatingCredential,
    AwaitingTouch,
    Uploading,
    Completed,
}
