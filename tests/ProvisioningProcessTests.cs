using System.Formats.Cbor;
using EvvoTra.Authenticators;
using EvvoTra.Provisioning;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>Enrolling a credential on a stand-in key: temporary PIN, touch, forced PIN change.</summary>
public class ProvisioningProcessTests
{
    /// <summary>
    /// Each test starts with an empty shared port folder.
    /// </summary>
    public ProvisioningProcessTests() => KeyPort.Clear();

    static readonly MakeCredentialRequest Request = new()
    {
        RelyingPartyId = "localhost",
        Origin = "https://localhost:5001",
        Challenge = [1, 2, 3, 4],
        UserId = [5, 6, 7, 8],
        UserName = "alice",
        UserDisplayName = "Alice",
    };

    /// <summary>Runs the enrolment on the key at path, touching it once it asks for a touch.</summary>
    static ProvisioningResult Enrol(string path, string? knownPin = null, List<string>? said = null, bool touch = true)
    {
        // The descriptor must come from the listing, and exactly one listed key must have this
        // path.
        var descriptor = Authenticator.List().Single(d => d.Path == path);
        using var device = Authenticator.Open(path);
        IDisposable? touching = null;
        try
        {
            return ProvisioningProcess.Run(device, descriptor, device.GetInfo(), Request, CancellationToken.None,
                knownPin: knownPin,
                pinSet: pin => said?.Add("pin " + pin),
                progress: (step, message) =>
                {
                    said?.Add(message);
                    // The ??= starts only one touch loop, even if the touch is asked for more than
                    // once.
                    if (step == CredentialStep.AwaitingTouch && touch)
                        touching ??= KeyPort.Touching();
                },
                warn: warning => said?.Add("warning " + warning));
        }
        finally
        {
            // The loop is stopped whether the run returns or throws, so no touch file is left for
            // the next test.
            touching?.Dispose();
        }
    }

    [Fact]
    public void FreshKeyGetsATemporaryPinAVerifiedCredentialAndAForcedPinChange()
    {
        // A minimum PIN length of six gives a six-digit temporary PIN.
        var path = KeyPort.Insert("a", "min_pin_length=6");
        var said = new List<string>();

        var result = Enrol(path, said: said);

        Assert.Matches("^[0-9]{6}$", result.TemporaryPin);
        Assert.Contains("pin " + result.TemporaryPin, said);
        Assert.Equal(result.TemporaryPin, KeyPort.Read(path)["pin"]);
        Assert.True(result.Credential.UserVerified);
        Assert.True(result.Credential.AttestationVerified);
        // The COSE key map has five entries. The attestation object map has three: fmt, attStmt
        // and authData.
        Assert.Equal(5, new CborReader(result.Credential.CosePublicKey).ReadStartMap());
        Assert.Equal(3, new CborReader(result.Credential.AttestationObjectBytes).ReadStartMap());
        Assert.True(result.PinChangeForced);
        Assert.Null(result.Warning);
        Assert.DoesNotContain(said, s => s.StartsWith("warning"));
        using var device = Authenticator.Open(path);
        // Reopening the key shows that the forced PIN change was stored on it.
        Assert.True(device.GetInfo().NewPinRequired);
    }

    [Fact]
    public void KeyWithoutAuthenticatorConfigGetsAWarningInsteadOfAForcedChange()
    {
        // Without authnrCfg among the options, the PIN change is not forced, and a warning naming
        // authenticatorConfig is reported.
        var path = KeyPort.Insert("a", "options=rk up");
        var said = new List<string>();

        var result = Enrol(path, said: said);

        Assert.False(result.PinChangeForced);
        Assert.Contains("authenticatorConfig", result.Warning);
        Assert.Contains("warning " + result.Warning, said);
        // A missing new_pin_required line counts as 0.
        Assert.Equal("0", KeyPort.Read(path).GetValueOrDefault("new_pin_required", "0"));
    }

    [Fact]
    public void SelfAttestedCredentialIsVerifiedWithItsOwnKey()
    {
        // With self attestation there is no certificate, and the test still expects the
        // attestation to be verified.
        var path = KeyPort.Insert("a", "attestation=self");

        var result = Enrol(path);

        Assert.True(result.Credential.AttestationVerified);
        Assert.Empty(result.Credential.AttestationCertificate);
        Assert.True(result.PinChangeForced);
    }

    [Fact]
    public void PinChangeTheKeyAcceptsButDoesNotReportIsNotTakenAsForced()
    {
        // The key accepts the PIN-change request but does not report it, so the result is a
        // warning, not a forced change.
        var path = KeyPort.Insert("a", "force_pin_change=ignored");

        var result = Enrol(path);

        Assert.False(result.PinChangeForced);
        Assert.Contains("does not report it", result.Warning);
    }

    [Theory]
    [InlineData("versions=U2F_V2")]
    [InlineData("options=up authnrCfg")]
    [InlineData("pin=9999")]
    public void UnusableKeysAreRefusedBeforeAnythingIsWritten(string fields)
    {
        // The refused keys are one that offers only U2F, one whose options leave out rk, and one
        // that already has a PIN the call is not given.
        var path = KeyPort.Insert("a", fields);
        var before = File.ReadAllText(path);

        // The file's text before and after must match, so a refusal must come before anything is
        // written to the key.
        Assert.Throws<InvalidOperationException>(() => Enrol(path));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void RetryCarriesOnWithThePinThePreviousAttemptSet()
    {
        var path = KeyPort.Insert("a", "pin=4821");
        var said = new List<string>();

        // Given the key's current PIN, the run sets no new PIN and says it is continuing with the
        // known one.
        var result = Enrol(path, knownPin: "4821", said: said);

        Assert.Equal("4821", result.TemporaryPin);
        Assert.DoesNotContain(said, s => s.StartsWith("pin "));
        Assert.Contains(said, s => s.StartsWith("Continuing with the temporary PIN"));
        Assert.True(result.Credential.UserVerified);
    }

    [Fact]
    public void TouchThatNeverComesIsAskedForAgainThenTimesOut()
    {
        // The key waits one unit for a touch, and touch is false, so no touch ever comes.
        var path = KeyPort.Insert("a", "touch_timeout=1");
        var said = new List<string>();

        Assert.Throws<TouchTimeoutException>(() => Enrol(path, said: said, touch: false));
        // Exactly one "not touched in time" message is expected before TouchTimeoutException ends
        // the run.
        Assert.Single(said, s => s.Contains("not touched in time"));
    }
}
