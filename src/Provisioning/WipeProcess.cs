using EvvoTra.Authenticators;
using EvvoTra.Communication.Contracts;

namespace EvvoTra.Provisioning;

/// <summary>
/// Resets a security key and confirms the reset took.
/// </summary>
/// <remarks>
/// authenticatorReset only works shortly after power-up, so the key is pulled out and put
/// back first, and the reset needs a touch. The key that comes back is checked to be the same
/// key before it is reset.
/// </remarks>
public static class WipeProcess
{
    private const string WrongKeyMessage =
        "A different security key was inserted. The key this wipe was for was not put back, so nothing was reset.";

    /// <summary>
    /// How long the wipe may wait at each step of its own: the key being removed, the key
    /// being put back, and the touch.
    /// </summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a reinserted key is given to settle before it is read.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Runs the pull-and-reinsert reset on the key the session is holding, and then re-reads it.
    /// The PIN, the credentials, everything - the CTAP reset restores factory defaults.
    /// </summary>
    internal static KeyInfo Run(AuthenticatorSession session, Action<WipeStep> report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(report);

        report(WipeStep.None);

        if (!session.HasKey)
        {
            throw new KeyNotPresentException("There is no security key in the port.");
        }

        if (!session.Info.IsFido2)
        {
            throw new UnusableAuthenticatorException("A U2F-only authenticator cannot be reset.");
        }

        // Taken before Close, since Info and Descriptor throw once the key is let go.
        var target = KeyIdentity.Of(session.Descriptor, session.Info);
        var targetPin = KeyPinState.Of(session.Info);

        // Let go of the key before the operator is asked to take it out.
        session.Close();

        report(WipeStep.RemoveKey);
        AuthenticatorSession.WaitUntilPortIsEmpty(StepTimeout, cancellationToken);
        report(WipeStep.ReinsertKey);

        // Only the same key is accepted back; a different key is refused.
        WaitForTargetKey(session, target, targetPin, cancellationToken);

        report(WipeStep.TouchKey);

        // The reset is only attempted on the key that passed WaitForTargetKey, right after
        // reinsertion while it is still freshly powered.
        OperatorTouch.Wait(session.Device, cancellationToken, session.Device.Reset);

        cancellationToken.ThrowIfCancellationRequested();

        report(WipeStep.Verifying);
        var info = Reread(session, target, cancellationToken);

        // Factory defaults have no PIN, so a PIN still reported means the reset did not take.
        if (info.HasPin)
        {
            throw new InvalidOperationException("The key still reports a PIN after the reset - it was not wiped.");
        }

        return KeyInfo.From(session.Descriptor, info);
    }

    /// <summary>
    /// Waits for a key whose device identity and PIN state are the ones this wipe is working on.
    /// A different key has to be taken out again before the right one can be put in.
    /// </summary>
    private static void WaitForTargetKey(
        AuthenticatorSession session,
        KeyIdentity target,
        KeyPinState targetPin,
        CancellationToken cancellationToken)
    {
        // One deadline covers all attempts, so removing a wrong key and reinserting still shares
        // the single StepTimeout.
        var deadline = DateTime.UtcNow + StepTimeout;
        var keyWasWrong = false;
        while (true)
        {
            AuthenticatorDescriptor present;
            try
            {
                present = AuthenticatorSession.WaitForKey(Remaining(deadline), cancellationToken);
            }
            catch (TimeoutException) when (keyWasWrong)
            {
                // A key went back in and it was not this one.
                throw new KeyNotPresentException(WrongKeyMessage);
            }

            // Let the key settle before it is read.
            Thread.Sleep(SettleDelay);
            cancellationToken.ThrowIfCancellationRequested();

            session.Open(present);

            // The PIN state must match as well, which tells apart two keys of the same model and
            // firmware that differ in PIN or retry count.
            if (KeyIdentity.Of(present, session.Info) == target
                && KeyPinState.Of(session.Info) == targetPin)
            {
                return;
            }

            session.Close();
            keyWasWrong = true;
            try
            {
                // A wrong key has to leave the port before WaitForKey can see exactly one key
                // again.
                AuthenticatorSession.WaitUntilPortIsEmpty(Remaining(deadline), cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new KeyNotPresentException(WrongKeyMessage);
            }
        }
    }

    /// <summary>
    /// Reads the key again after the reset, waiting for it to be reinserted if it cannot be read.
    /// </summary>
    private static AuthenticatorInfo Reread(AuthenticatorSession session, KeyIdentity target, CancellationToken cancellationToken)
    {
        try
        {
            return session.Refresh();
        }
        catch (AuthenticatorException)
        {
            session.Close();
            var present = AuthenticatorSession.WaitForKey(StepTimeout, cancellationToken);
            Thread.Sleep(SettleDelay);
            cancellationToken.ThrowIfCancellationRequested();
            session.Open(present);

            // A key other than the one this wipe ran on is not the one being verified.
            if (KeyIdentity.Of(present, session.Info) != target)
            {
                throw new InvalidOperationException(
                    "The reset went through, but a different security key is in the port now, so the result could not be confirmed.");
            }

            return session.Info;
        }
    }

    private static TimeSpan Remaining(DateTime deadline)
    {
        var left = deadline - DateTime.UtcNow;
        // Clamped to zero so an expired deadline makes the next wait time out at once rather than
        // receive a negative span.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>
    /// What has to be the same about a key for a reset to be the same key's reset.
    /// The serial is not included, because a factory-default key has none at all.
    /// </summary>
    private readonly record struct KeyIdentity(ushort VendorId, ushort ProductId, string Aaguid, ulong FirmwareVersion)
    {
        public static KeyIdentity Of(AuthenticatorDescriptor descriptor, AuthenticatorInfo info) =>
            new(descriptor.VendorId, descriptor.ProductId, info.AaguidHex, info.FirmwareVersion);
    }

    /// <summary>
    /// Whether the key holds a PIN, and how many PIN retries it reports.
    /// </summary>
    private readonly record struct KeyPinState(bool HasPin, int? Retries)
    {
        public static KeyPinState Of(AuthenticatorInfo info) => new(info.HasPin, info.PinRetries);
    }
}
