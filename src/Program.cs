/*
 * Reads a pairing code from the console, opens one AuthenticatorSession, and hands three commands
 * (Provision, Wipe and Reset) to a ProvisioningHubClient, which runs them when Orca calls. After
 * connecting, session.Watch gets the client's session-wait task and turns key attach, detach,
 * count and open-failure events into console lines and reports to the client. The commands and the
 * watch share the session through its hold. Provision and Wipe take the hold with the five-second
 * Hold below and rescan before releasing it. Once the watch returns, the program prints a summary
 * from the client's state.
 */
using EvvoTra.Authenticators;
using EvvoTra.Authenticators.Interop;
using EvvoTra.Communication;
using EvvoTra.Communication.Contracts;
using EvvoTra.Provisioning;

// The start: asks for the pairing code, joins the session, and watches the port for the one key
// until Orca ends the session, the connection closes, or the operator presses Ctrl+C.

PairingConnectionInfo? pairing;
Console.WriteLine($"Enter the pairing code Orca shows, e.g. {PairingConnectionInfo.Example}:");
while (true)
{
    var line = Console.ReadLine();
    // ReadLine gives null when input has ended, for example when stdin is closed, so the program
    // exits with 0 and never connects.
    if (line is null)
    {
        return 0;
    }

    // The loop asks again until a line parses, so pairing is assigned before any later use.
    if (PairingConnectionInfo.TryParse(line, out pairing))
    {
        break;
    }

    Console.WriteLine($"That is not a pairing code. It looks like {PairingConnectionInfo.Example}.");
}

using var session = new AuthenticatorSession();

// How long a command waits for the session while the watch loop or another command holds it.
IDisposable Hold() =>
    session.TryHold(TimeSpan.FromSeconds(5)) ?? throw new ClientBusyException("The tool is busy with another command.");

ProvisioningResult Provision(CreateCredentialRequest request, Action<CredentialStep, string?> report, CancellationToken token)
{
    // The hold is released when the method ends, after the finally block, so Rescan still runs
    // while this command holds the session.
    using var hold = Hold();
    try
    {
        // This throw is inside the try, so the finally block still rescans the key.
        if (!session.HasKey)
        {
            throw new KeyNotPresentException("There is no security key in the port.");
        }

        // A missing display name falls back to the user name, and the boolean UserVerification
        // flag becomes FidoOption.True or FidoOption.False.
        var makeCredential = new MakeCredentialRequest
        {
            RelyingPartyId = request.RelyingPartyId,
            RelyingPartyName = request.RelyingPartyName,
            Origin = request.Origin,
            Challenge = request.Challenge,
            UserId = request.UserHandle,
            UserName = request.UserName,
            UserDisplayName = request.UserDisplayName ?? request.UserName,
            ResidentKey = request.ResidentKey,
            UserVerification = request.UserVerification ? FidoOption.True : FidoOption.False,
        };

        // The key is read afresh, so a retry sees the PIN the last attempt set.
        return ProvisioningProcess.Run(session.Device, session.Descriptor, session.Refresh(), makeCredential, token,
            request.ForceChangePin, session.TemporaryPin, session.RememberPin, report,
            warning => Console.WriteLine($"Warning: {warning}"));
    }
    finally
    {
        // Orca is told the key's new state, whatever the outcome.
        session.Rescan();
    }
}

KeyInfo Wipe(Action<WipeStep> report, CancellationToken token)
{
    using var hold = Hold();
    try
    {
        return WipeProcess.Run(session, report, token);
    }
    finally
    {
        session.Rescan();
    }
}

void Reset()
{
    // Reset waits through the session's own Hold, not the five-second one, and rescans only after
    // releasing the hold.
    using (session.Hold())
    {
        session.ForgetPin();
    }

    session.Rescan();
}

// The null-forgiving operator holds because the loop above only leaves through break after
// TryParse succeeds; every other exit returns.
await using var client = new ProvisioningHubClient(pairing!, Provision, Wipe, Reset,
    (level, message) => Console.WriteLine($"[{level}] {message}"));

using var ctrlC = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel stops Ctrl+C from killing the process. The token is cancelled instead, so
    // connect and watch can end and the summary still prints.
    e.Cancel = true;
    ctrlC.Cancel();
};

try
{
    // Any connection failure, including cancellation by Ctrl+C during connect, ends the program
    // with exit code 1.
    await client.ConnectAsync(ctrlC.Token);
}
catch (Exception ex)
{
    Console.WriteLine($"Could not join the session at {pairing}: {ex.Message}");
    return 1;
}

Console.WriteLine($"Joined the session at {pairing!.Server}. Press Ctrl+C to leave.");

// The count callback gets zero when the port is empty and the number of keys when there is more
// than one.
session.Watch(
    client.WaitForSessionAsync(ctrlC.Token),
    (descriptor, info) =>
    {
        Console.WriteLine($"Key attached: {descriptor.DisplayName}.");
        client.ReportKeyAttached(descriptor, info, session.TemporaryPin);
    },
    () =>
    {
        Console.WriteLine("The key was removed.");
        client.ReportKeyDetached();
    },
    count => Console.WriteLine(count == 0
        ? "Insert one security key."
        : $"{count} security keys are in the port. Leave exactly one."),
    message => Console.WriteLine($"The key could not be opened: {message}"));

Console.WriteLine("The session has ended.");
if (client.Cancellation is { } cancellation)
{
    Console.WriteLine($"Orca ended the session: {cancellation.ErrorMessage} ({cancellation.ErrorCode})");
}

Console.WriteLine($"Credentials prepared: {client.PreparedCount}");
// The end-to-end tests show this is set after an enrolment that Orca did not follow with its
// stored confirmation.
if (client.UnconfirmedResult is { } unconfirmed)
{
    Console.WriteLine($"Orca never confirmed the credential on {unconfirmed.AuthenticatorName}. " +
        $"Its temporary PIN is {unconfirmed.TemporaryPin}; keep the key and the PIN together.");
}

if (client.Failure is { } failure)
{
    Console.WriteLine($"Last failure: {failure.Message}");
}

// The exit code is 0 whenever the session was joined, even if a failure was recorded.
return 0;
