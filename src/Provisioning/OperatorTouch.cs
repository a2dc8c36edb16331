using EvvoTra.Authenticators;
using EvvoTra.Authenticators.Interop;

namespace EvvoTra.Provisioning;

/// <summary>
/// Runs a key operation that waits for the operator to touch the key.
/// </summary>
/// <remarks>
/// The wait is bounded by <see cref="Timeout"/> and by the caller's cancellation, either of
/// which cancels the pending command on the device.
/// </remarks>
internal static class OperatorTouch
{
    /// <summary>
    /// How long a call may wait for a touch.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs <paramref name="call"/>, cancelling it on the device when <paramref name="cancellationToken"/>
    /// is cancelled or the touch timeout passes.
    /// </summary>
    internal static void Wait(Authenticator device, CancellationToken cancellationToken, Action call)
    {
        Wait(device, cancellationToken, () =>
        {
            call();
            return true;
        });
    }

    internal static T Wait<T>(Authenticator device, CancellationToken cancellationToken, Func<T> call)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(call);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout is on the linked source, so it fires even if the caller's token never does.
        linked.CancelAfter(Timeout);

        try
        {
            // Registered inside the try: a timeout or cancellation asks the device to abandon the
            // pending command, and disposing the registration afterwards stops a late Cancel
            // reaching the next command.
            using var registration = linked.Token.Register(device.Cancel);
            return call();
        }
        catch (Exception) when (linked.IsCancellationRequested)
        {
            // The caller's own cancellation is reported as cancellation; only the internal timeout
            // becomes a touch timeout.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TouchTimeoutException("The key was not touched in time.");
        }
        catch (AuthenticatorException ex) when (ex.Code == FidoErrorCodes.ActionTimeout)
        {
            // The key's own timer ran out.
            throw new TouchTimeoutException(ex.Message);
        }
    }
}
