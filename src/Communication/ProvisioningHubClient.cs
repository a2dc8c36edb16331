using System.Threading.Tasks;
using EvvoTra.Authenticators;
using EvvoTra.Authenticators.Interop;
using EvvoTra.Communication.Contracts;
using EvvoTra.Provisioning;
using Microsoft.AspNetCore.SignalR.Client;
using LogLevel = EvvoTra.Communication.Contracts.LogLevel;

namespace EvvoTra.Communication;

/// <summary>
/// The tool's side of the provisioning session: joins the hub with a pairing code, answers the
/// two commands Orca invokes (WipeKey and CreateCredential), pushes its own progress, and waits
/// for the session to be cancelled or the connection to end.
///
/// Authentication is the pairing code, carried on the negotiation request.
/// </summary>
public sealed class ProvisioningHubClient : IAsyncDisposable
{
    /// <summary>Hub path, relative to the server the user entered at the prompt.</summary>
    public const string HubPath = "/fido2ProvisioningHub";

    /// <summary>Header carrying the pairing code on the negotiation request.</summary>
    public const string CodeHeaderName = "X-Pairing-Code";

    const string WipeKeyMethod = "WipeKey";
    const string CreateCredentialMethod = "CreateCredential";
    const string ReceiveLogMethod = "ReceiveLog";
    const string ReceiveResetMethod = "ReceiveReset";
    const string ReceiveCredentialStoredMethod = "ReceiveCredentialStored";
    const string ReceiveCancellationMethod = "ReceiveCancellation";
    const string ReportKeyAttachedMethod = "ReportKeyAttached";
    const string ReportKeyDetachedMethod = "ReportKeyDetached";
    const string ReportWipeStepMethod = "ReportWipeStep";
    const string ReportProvisioningStepMethod = "ReportProvisioningStep";

    readonly HubConnection _connection;
    readonly Func<CreateCredentialRequest, Action<CredentialStep, string?>, CancellationToken, ProvisioningResult> _provision;
    readonly Func<Action<WipeStep>, CancellationToken, KeyInfo> _wipe;
    readonly Action _reset;
    readonly Action<LogLevel, string> _log;

    /// <summary>
    /// Continuations run asynchronously so that a session handler completing this source does not
    /// run the awaiting caller's code inline on the connection's callback.
    /// </summary>
    readonly TaskCompletionSource<bool> _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object _runningLock = new();
    /// <summary>
    /// Holds only the most recent command's source; a second command replaces it, and CancelRunning
    /// then reaches only the newer one.
    /// </summary>
    CancellationTokenSource? _running;

    public ProvisioningHubClient(
        PairingConnectionInfo connection,
        Func<CreateCredentialRequest, Action<CredentialStep, string?>, CancellationToken, ProvisioningResult> provision,
        Func<Action<WipeStep>, CancellationToken, KeyInfo> wipe,
        Action reset,
        Action<LogLevel, string>? log)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(provision);
        ArgumentNullException.ThrowIfNull(wipe);
        ArgumentNullException.ThrowIfNull(reset);

        _provision = provision;
        _wipe = wipe;
        _reset = reset;
        _log = log ?? ((_, _) => { });

        _connection = new HubConnectionBuilder()
            .WithUrl(BuildUrl(connection.Server), options => options.Headers.Add(CodeHeaderName, connection.Code))
            .Build();
        // Raised well above the client default, presumably so a long key operation does not end
        // the session when the server stops sending keep-alives in that time.
        _connection.ServerTimeout = TimeSpan.FromMinutes(5);

        _connection.On<ValvavanResponse<KeyInfo>>(WipeKeyMethod, OnWipeKeyAsync);
        _connection.On<CreateCredentialRequest, ValvavanResponse<CreateCredentialResponse>>(CreateCredentialMethod, OnCreateCredentialAsync);
        _connection.On<LogEntry>(ReceiveLogMethod, entry =>
        {
            if (!string.IsNullOrWhiteSpace(entry?.Message))
                _log(entry!.Level, entry.Message!);
        });
        // The running command is cancelled before the reset callback runs, so the callback does
        // not race a key operation that is still in progress.
        _connection.On(ReceiveResetMethod, () =>
        {
            CancelRunning();
            _reset();
        });
        // Once Orca confirms it stored the credential, there is nothing left unconfirmed.
        _connection.On<ProvisioningResult>(ReceiveCredentialStoredMethod, _ => UnconfirmedResult = null);
        _connection.On<ValvavanErrorResponse>(ReceiveCancellationMethod, reason =>
        {
            Cancellation = reason;
            CancelRunning();
            // TrySetResult because cancellation, connection close and the wait token can all try
            // to end the session; only the first one counts.
            _finished.TrySetResult(false);
        });
        _connection.Closed += _ =>
        {
            CancelRunning();
            _finished.TrySetResult(false);
            return Task.CompletedTask;
        };
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        return _connection.StartAsync(cancellationToken);
    }

    /// <summary>Resolves once Orca cancels, the connection drops, or the token is cancelled.</summary>
    public async Task WaitForSessionAsync(CancellationToken cancellationToken = default)
    {
        // The token ends the wait by completing the shared source, so later waiters and
        // SessionEnded also see the session as over.
        using var _ = cancellationToken.Register(() => _finished.TrySetResult(false));
        await _finished.Task;
    }

    /// <summary>How many credentials this session has prepared.</summary>
    public int PreparedCount { get; private set; }

    /// <summary>
    /// The credential handed to Orca, held until Orca explicitly confirms ReceiveCredentialStored.
    /// Still here at the end means Orca never confirmed storing it.
    /// </summary>
    public ProvisioningResult? UnconfirmedResult { get; private set; }

    /// <summary>The reason Orca cancelled the session, if it did. Null otherwise.</summary>
    public ValvavanErrorResponse? Cancellation { get; private set; }

    /// <summary>The exception that failed the last command.</summary>
    public Exception? Failure { get; private set; }

    /// <summary>Completes when the session ends.</summary>
    public Task SessionEnded => _finished.Task;

    /// <summary>Tells Orca the user put the requested key on.</summary>
    public void ReportKeyAttached(
        Authenticators.AuthenticatorDescriptor descriptor,
        Authenticators.AuthenticatorInfo info,
        string? knownPin)
    {
        Send(ReportKeyAttachedMethod, KeyInfo.From(descriptor, info, knownPin));
    }

    /// <summary>Tells Orca the key left again, so it can ask for a different one.</summary>
    public void ReportKeyDetached()
    {
        Send(ReportKeyDetachedMethod);
    }

    // -- commands ---------------------------------------------------------------

    void Send(string method, params object?[] arguments)
    {
        // A progress update that fails to go out is not worth failing for, and
        // (thrown from a non-async method) would escape the caller's await.
        try
        {
            // The task is not awaited, so only synchronous throws are caught here; a failure while
            // sending later goes unobserved.
            _connection.SendCoreAsync(method, arguments);
        }
        catch
        {
        }
    }

    async Task<ValvavanResponse<KeyInfo>> OnWipeKeyAsync()
    {
        using var cancellation = BeginCommand();
        try
        {
            // Runs on the thread pool because the wipe delegate is synchronous and would otherwise
            // block the hub's message loop.
            var info = await Task.Run(() => _wipe(ReportWipeStep, cancellation.Token));
            return ValvavanResponse<KeyInfo>.Success(info);
        }
        catch (Exception ex)
        {
            // Errors go back to Orca as a response instead of being thrown, so the invocation
            // still receives a structured error code.
            Failure = ex;
            return ValvavanResponse<KeyInfo>.Error(Classify(ex), ex.Message);
        }
        finally
        {
            EndCommand(cancellation);
        }
    }

    async Task<ValvavanResponse<CreateCredentialResponse>> OnCreateCredentialAsync(CreateCredentialRequest request)
    {
        using var cancellation = BeginCommand();
        try
        {
            var result = await Task.Run(() => _provision(request, ReportProvisioningStep, cancellation.Token));
            // Counted and stored only after success; a failed or cancelled provisioning leaves the
            // previous UnconfirmedResult in place.
            PreparedCount++;
            UnconfirmedResult = result;
            return ValvavanResponse<CreateCredentialResponse>.Success(Map(result));
        }
        catch (Exception ex)
        {
            Failure = ex;
            return ValvavanResponse<CreateCredentialResponse>.Error(Classify(ex), ex.Message);
        }
        finally
        {
            EndCommand(cancellation);
        }
    }

    /// <summary>Orca's retry logic keys off the code, not the message.</summary>
    static string Classify(Exception exception) => exception switch
    {
        TouchTimeoutException => ValvavanErrorCode.ProvisioningTouchTimeout,
        AuthenticatorException { Code: FidoErrorCodes.ActionTimeout } => ValvavanErrorCode.ProvisioningTouchTimeout,
        AuthenticatorException { Code: FidoErrorCodes.PinBlocked or FidoErrorCodes.PinAuthBlocked }
            => ValvavanErrorCode.ProvisioningKeyLocked,
        AuthenticatorException => ValvavanErrorCode.Unknown,
        KeyNotPresentException => ValvavanErrorCode.ProvisioningKeyNotPresent,
        ClientBusyException => ValvavanErrorCode.ProvisioningClientBusy,
        UnusableAuthenticatorException => ValvavanErrorCode.ProvisioningKeyNotSupported,
        _ => ValvavanErrorCode.Unknown,
    };

    // -- bookkeeping ------------------------------------------------------------

    CancellationTokenSource BeginCommand()
    {
        var cancellation = new CancellationTokenSource();
        lock (_runningLock)
            _running = cancellation;
        return cancellation;
    }

    void EndCommand(CancellationTokenSource cancellation)
    {
        lock (_runningLock)
        {
            // The check matters when a newer command has already replaced this one, so ending the
            // older command does not clear the newer command's source.
            if (ReferenceEquals(_running, cancellation))
                _running = null;
        }
    }

    void CancelRunning()
    {
        CancellationTokenSource? cancellation;
        lock (_runningLock)
            cancellation = _running;

        try
        {
            // The source is read under the lock but cancelled outside it. It may already be
            // disposed by the command's using block, which is why that exception is swallowed.
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    void ReportWipeStep(WipeStep step) => Send(ReportWipeStepMethod, step);

    void ReportProvisioningStep(CredentialStep step, string? message) => Send(ReportProvisioningStepMethod, step, message);

    static CreateCredentialResponse Map(ProvisioningResult result)
    {
        var credential = result.Credential;

        return new CreateCredentialResponse
        {
            CredentialId = credential.CredentialId,
            PublicKey = credential.CosePublicKey,
            SignCount = credential.SignCount,
            AaGuid = new Guid(credential.Aaguid, bigEndian: true),
            AttestationFormat = credential.Format,
            IsBackupEligible = credential.BackupEligible,
            IsBackedUp = credential.BackedUp,
            AttestationObject = credential.AttestationObjectBytes,
            ClientDataJson = credential.ClientDataJson,
            Transports = [result.Transport],
            AuthenticatorName = result.AuthenticatorName,
            TemporaryPin = result.TemporaryPin,
            PinChangeForced = result.PinChangeForced,
            Warning = result.Warning,
        };
    }

    static string BuildUrl(string server)
    {
        string url = server.Trim();
        if (!url.Contains("://", StringComparison.Ordinal))
            url = "https://" + url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException($"'{server}' is not a valid server address.", nameof(server));

        // The hub lies under the server's own path: that path ends in a slash and HubPath is
        // taken relative to it.
        return new Uri(new Uri(uri.AbsoluteUri.TrimEnd('/') + "/"), HubPath.TrimStart('/')).AbsoluteUri;
    }

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
    }
}
