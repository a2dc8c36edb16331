using EvvoTra.Authenticators;

namespace EvvoTra.Provisioning;

/// <summary>
/// Enrols a credential on the one security key this run is working on.
/// </summary>
/// <remarks>
/// The key is not looked for here. It is whichever one the caller hands in.
/// </remarks>
public static class ProvisioningProcess
{
    /// <summary>
    /// How many touches an enrolment is given before it is given up on.
    /// </summary>
    private const int TouchAttempts = 2;

    /// <summary>
    /// Makes a credential for the given key.
    /// </summary>
    public static ProvisioningResult Run(
        Authenticator device,
        AuthenticatorDescriptor descriptor,
        AuthenticatorInfo info,
        MakeCredentialRequest request,
        CancellationToken cancellationToken,
        bool forceChangePin = true,
        string? knownPin = null,
        Action<string>? pinSet = null,
        Action<CredentialStep, string>? progress = null,
        Action<string>? warn = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(request);

        var step = CredentialStep.CreatingCredential;
        void Progress(string message) => progress?.Invoke(step, message);
        void Advance(CredentialStep next, string message)
        {
            step = next;
            Progress(message);
        }
        void Warn(string message) => warn?.Invoke(message);

        // U2F-only keys are refused before anything is written to them.
        if (!info.IsFido2)
        {
            throw new InvalidOperationException("A U2F-only authenticator cannot be provisioned.");
        }

        // The user signs in without typing a username, so the credential has to be discoverable.
        if (!info.SupportsResidentKeys)
        {
            throw new InvalidOperationException("The key does not support discoverable credentials (options.rk), " +
                "so the user could not sign in without a server-supplied allowList.");
        }

        // A key with a PIN nobody here knows has to be wiped first.
        if (info.HasPin && string.IsNullOrEmpty(knownPin))
        {
            throw new InvalidOperationException("The key already has a PIN. It has to be wiped before a credential can be put on it.");
        }

        // A retry after the PIN step finds the key still holding the PIN it was set with,
        // so it carries on with that PIN rather than generating a new one.
        string pin;
        // knownPin is used only when the key still reports a PIN; a key without one gets a new PIN
        // even if a known one was passed in.
        if (info.HasPin && knownPin is not null)
        {
            pin = knownPin;
            Progress("Continuing with the temporary PIN from the previous attempt...");
        }
        else
        {
            // There is no interactive PIN entry, so a random temporary PIN is set.
            pin = TemporaryPin.Generate(info.MinPinLength);
            Progress("Setting the temporary PIN on the key...");
            // Passing no current PIN sets a first PIN; this path is reached only when the key
            // reports none.
            device.SetPin(pin, currentPin: null);
            // Reported straight after the PIN is set, before the touch, so a failed enrolment can
            // still be retried with this PIN.
            pinSet?.Invoke(pin);
        }

        Advance(CredentialStep.AwaitingTouch, $"Touch the security key to create the credential for {request.UserName}.");
        var result = MakeCredential(device, request, pin, Progress, cancellationToken);

        if (!result.UserVerified)
        {
            Warn("The authenticator did not set the UV flag - the server may refuse " +
                "this credential for passwordless sign-in.");
        }

        // The temporary PIN has to be changed at first use; forceChangePin tells the key so.
        var pinChangeForced = false;
        string? pinWarning = null;
        if (forceChangePin)
        {
            // Both flags are required; a key missing either gets a warning instead of a command it
            // may reject.
            if (!info.SupportsCtap21 || !info.SupportsAuthenticatorConfig)
            {
                pinWarning = "This security key does not support CTAP 2.1 authenticatorConfig,\n" +
                    "so the forceChangePin flag could not be set. The temporary PIN will remain\n" +
                    "valid until the user changes it manually.";
                Warn(pinWarning);
            }
            else
            {
                try
                {
                    device.ForcePinChange(pin);
                    pinChangeForced = true;
                }
                catch (AuthenticatorException e)
                {
                    pinWarning = "forceChangePin failed: " + e.Message;
                    Warn(pinWarning);
                }
            }
        }

        // Accepting the command is not taken as proof: the key has to report NewPinRequired
        // afterwards, or the warning replaces success.
        if (pinChangeForced)
        {
            try
            {
                var after = device.GetInfo();
                if (!after.NewPinRequired)
                {
                    pinChangeForced = false;
                    pinWarning = "forceChangePin was accepted but the key does not report it,\n" +
                        "so the temporary PIN may stay valid until the user changes it manually.";
                    Warn(pinWarning);
                }
            }
            catch (AuthenticatorException e)
            {
                pinChangeForced = false;
                pinWarning = "forceChangePin was accepted but could not be verified: " + e.Message;
                Warn(pinWarning);
            }
        }

        // A later warning overwrites an earlier one; only the last pin warning reaches the result.
        Advance(CredentialStep.Uploading, "Sending the credential to the server...");

        return new ProvisioningResult
        {
            Credential = result,
            AuthenticatorName = descriptor.DisplayName,
            Transport = descriptor.Transport,
            TemporaryPin = pin,
            PinChangeForced = pinChangeForced,
            Warning = pinWarning
        };
    }

    private static MakeCredentialResult MakeCredential(
        Authenticator device,
        MakeCredentialRequest request,
        string pin,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        // Retried on a lost touch, up to TouchAttempts attempts in all.
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return OperatorTouch.Wait(
                    device,
                    cancellationToken,
                    () => device.MakeCredential(request, pin));
            }
            catch (TouchTimeoutException) when (attempt < TouchAttempts)
            {
                report("The key was not touched in time. Touch it now to try again.");
            }
        }
    }
}
