using EvvoTra.Authenticators;

namespace EvvoTra.Provisioning;

/// <summary>
/// Owns the security key the run is working on.
/// </summary>
/// <remarks>
/// A run works on one key: read its state, reset it, take its first PIN and enrol it.
/// The session holds that one <see cref="Authenticator"/> open, and callers wait for the
/// key to come back through it when they have to.
/// </remarks>
internal sealed class AuthenticatorSession : IDisposable
{
    /// <summary>
    /// How often the port is re-scanned while waiting for a key. Detection is by polling.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// How long a device that failed to open is left alone before it is tried again,
    /// so a broken key does not get re-opened on every scan.
    /// </summary>
    private static readonly TimeSpan FailedKeyRetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One permit: the watch loop and any holder of Hold or TryHold never touch the key at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by HID path, compared without case like Same, so a path differing only in case counts
    /// as the same device.
    /// </summary>
    private readonly Dictionary<string, DateTime> _failed = new(StringComparer.OrdinalIgnoreCase);

    private Authenticator? _device;
    private AuthenticatorDescriptor? _descriptor;
    private AuthenticatorInfo? _info;
    private bool _rescan;
    /// <summary>
    /// Set once a waiting count has been reported, so an empty or crowded port is announced once
    /// per wait rather than on every scan.
    /// </summary>
    private bool _announced;

    /// <summary>The open device. Call only while <see cref="HasKey"/> is <see langword="true"/>.</summary>
    public Authenticator Device
    {
        get => _device ?? throw new InvalidOperationException("No key is open.");
    }

    /// <summary>The open key's HID path and USB identifiers.</summary>
    public AuthenticatorDescriptor Descriptor
    {
        get => _descriptor ?? throw new InvalidOperationException("No key is open.");
    }

    /// <summary>The open key's authenticatorGetInfo data, as last read.</summary>
    public AuthenticatorInfo Info
    {
        get => _info ?? throw new InvalidOperationException("No key is open.");
    }

    /// <summary>Whether a key is currently open.</summary>
    public bool HasKey
    {
        get => _device is not null;
    }

    /// <summary>
    /// The temporary PIN set on the open key during the current run, or <see langword="null"/>
    /// when there is none. Closing the key clears it.
    /// </summary>
    public string? TemporaryPin { get; private set; }

    /// <summary>
    /// Records the PIN that has just been set on the open key, so that the next operation on
    /// it does not have to ask for it.
    /// </summary>
    public void RememberPin(string pin)
    {
        TemporaryPin = pin;
    }

    /// <summary>
    /// Forgets the current run's PIN, for the start of the next one.
    /// A PIN that was set on the key stays there - just not here.
    /// </summary>
    public void ForgetPin()
    {
        TemporaryPin = null;
    }

    /// <summary>Blocks until the session is free, and holds it until the result is disposed.</summary>
    public IDisposable Hold()
    {
        _gate.Wait();
        return new Holder(_gate);
    }

    /// <summary>
    /// Holds the session, or returns <see langword="null"/> when it is still held after <paramref name="timeout"/>.
    /// </summary>
    public IDisposable? TryHold(TimeSpan timeout)
    {
        return _gate.Wait(timeout) ? new Holder(_gate) : null;
    }

    /// <summary>
    /// Watches the port until <paramref name="until"/> completes, opening the key that is in
    /// the port when there is exactly one.
    ///
    /// Runs on the caller's thread.
    /// </summary>
    public void Watch(
        Task until,
        Action<AuthenticatorDescriptor, AuthenticatorInfo> attached,
        Action detached,
        Action<int> waiting,
        Action<string> failed)
    {
        while (!until.IsCompleted)
        {
            // Waits at most one poll interval for the gate, so a long Hold elsewhere never stops
            // the loop from noticing that until has completed.
            if (!_gate.Wait(PollInterval))
            {
                continue;
            }

            try
            {
                // until may have completed while this thread waited for the gate; checked again so
                // no tick runs after the caller is done.
                if (until.IsCompleted)
                {
                    break;
                }

                Tick(attached, detached, waiting, failed);
            }
            catch (AuthenticatorException ex)
            {
                failed(ex.Message);
            }
            finally
            {
                _gate.Release();
            }

            // Sleeps with the gate released, so other callers can take the session between scans.
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>
    /// Asks the loop to read and announce the open key again at its next opportunity.
    /// </summary>
    public void Rescan()
    {
        _rescan = true;
    }

    /// <summary>
    /// Reads the open key's authenticatorGetInfo data again.
    /// </summary>
    public AuthenticatorInfo Refresh()
    {
        _info = Device.GetInfo();
        return _info;
    }

    /// <summary>Lets go of the open key.</summary>
    public void Close()
    {
        _device?.Dispose();
        _device = null;
        _info = null;
        TemporaryPin = null;
    }

    /// <summary>
    /// One pass of the loop.
    /// </summary>
    private void Tick(Action<AuthenticatorDescriptor, AuthenticatorInfo> attached, Action detached, Action<int> waiting, Action<string> failed)
    {
        var present = Attached();

        // Forget failures for keys that are gone, and for long enough that a device can be
        // tried again.
        foreach (var failure in _failed.ToList())
        {
            // Entries older than FailedKeyRetryDelay expire; for example a key that failed at
            // 10:00:00 becomes a candidate again after 10:00:03.
            if (!present.Any(d => Same(d.Path, failure.Key)) || failure.Value.Add(FailedKeyRetryDelay) < DateTime.UtcNow)
            {
                _failed.Remove(failure.Key);
            }
        }

        // The key goes when its descriptor does. It is matched by path.
        if (_descriptor is not null && !present.Any(d => Same(d.Path, _descriptor.Path)))
        {
            // Close keeps the descriptor, so it is cleared here as well; otherwise the next tick
            // would compare against a key that is gone.
            Close();
            _descriptor = null;
            _rescan = false;
            detached();
        }

        if (_device is not null)
        {
            if (!_rescan)
            {
                return;
            }

            _rescan = false;
            AuthenticatorInfo info;
            try
            {
                info = Refresh();
            }
            catch (AuthenticatorException)
            {
                // It could not be read again; let go of it so the next scan starts over.
                Close();
                _descriptor = null;
                throw;
            }

            // A rescan announces the key as attached again, so the next wait announcement is
            // allowed to fire.
            _announced = false;
            attached(_descriptor!, info);
            return;
        }

        // A key that recently failed to open is left out, so one bad key next to a good one still
        // leaves exactly one candidate.
        var candidates = present.Where(d => !_failed.ContainsKey(d.Path)).ToList();
        // Zero or several candidates both mean wait: with two keys in, the loop never guesses
        // which one to open.
        if (candidates.Count != 1)
        {
            if (!_announced)
            {
                _announced = true;
                waiting(candidates.Count);
            }
            return;
        }

        try
        {
            Open(candidates[0]);
            _rescan = false;
            _announced = false;
            attached(_descriptor!, _info!);
        }
        catch (AuthenticatorException ex)
        {
            // Recorded before Close so the same path is skipped until it is pulled out or
            // FailedKeyRetryDelay passes.
            _failed[candidates[0].Path] = DateTime.UtcNow;
            Close();
            _descriptor = null;
            failed(ex.Message);
        }
    }

    /// <summary>
    /// Any key already open is closed first; the descriptor is set before opening, so a failed open
    /// still leaves it pointing at the key that failed.
    /// </summary>
    public void Open(AuthenticatorDescriptor descriptor)
    {
        Close();
        _descriptor = descriptor;
        _device = Authenticator.Open(descriptor.Path);
        _info = _device.GetInfo();
    }

    /// <summary>
    /// Waits until no key is in the port, or until <paramref name="timeout"/> passes.
    /// </summary>
    public static void WaitUntilPortIsEmpty(TimeSpan timeout, CancellationToken cancellationToken)
    {
        Wait(() => Attached().Count == 0, timeout, cancellationToken, "The key was not removed from the port.");
    }

    /// <summary>
    /// Waits for exactly one key in the port, and hands back its descriptor.
    /// Exactly one, because a second device sitting there is what would get opened by mistake.
    /// </summary>
    public static AuthenticatorDescriptor WaitForKey(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Wait(() =>
        {
            var present = Attached();
            return present is { Count: 1 } ? present[0] : null;
        }, timeout, cancellationToken, "No security key was inserted.")!;
    }

    private static T? Wait<T>(Func<T?> condition, TimeSpan timeout, CancellationToken cancellationToken, string onTimeout)
        where T : class
    {
        T? found = null;
        // The found value is captured by the predicate, so the value that ended the wait is the
        // one returned, not a second scan.
        Wait(() => (found = condition()) is not null, timeout, cancellationToken, onTimeout);
        return found;
    }

    private static void Wait(Func<bool> condition, TimeSpan timeout, CancellationToken cancellationToken, string onTimeout)
    {
        // The cancellation check and the condition run at least once for any positive timeout; a
        // zero or negative timeout throws TimeoutException straight away.
        var deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (condition())
            {
                return;
            }
            Thread.Sleep(PollInterval);
        }
        throw new TimeoutException(onTimeout);
    }

    private static IReadOnlyList<AuthenticatorDescriptor> Attached()
    {
        try
        {
            // A list read in one scan; callers that compare counts use that single snapshot, not
            // repeated scans.
            return Authenticator.List();
        }
        catch (AuthenticatorException)
        {
            // A failed scan is treated as an empty port; the next scan picks the key up again.
            return Array.Empty<AuthenticatorDescriptor>();
        }
    }

    private static bool Same(string path, string other) =>
        path.Equals(other, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        Close();
        // Close runs before the semaphore goes away, while the device is still disposable.
        _gate.Dispose();
    }

    private sealed class Holder(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }
}
