namespace EvvoTra.Provisioning;

/// <summary>
/// Progress of the FIDO reset ceremony, in order.
/// </summary>
public enum WipeStep
{
    /// <summary>Waiting for a key to start the reset.</summary>
    None,

    /// <summary>Key found; waiting for the user to remove and reinsert it.</summary>
    RemoveKey,

    /// <summary>Removal detected; waiting for the reinserted key.</summary>
    ReinsertKey,

    /// <summary>
    /// After reinsertion, the user must touch the key to confirm the reset.
    /// </summary>
    TouchKey,
    /// <summary>
    /// The last step; the reset result is checked here.
    /// </summary>
    Verifying,
}
