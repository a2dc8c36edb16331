/*
 * Tests WipeProcess.Run on sessions opened over simulated keys. The step callback plays the user
 * by pulling, reinserting and touching the key. The tests check that a full run clears the pin and
 * credentials, that a different key put back is refused and left as it was, and that an empty
 * session or a key listing only U2F_V2 is refused.
 */
using EvvoTra.Authenticators;
using EvvoTra.Provisioning;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>Wiping the key a session holds: pull, reinsert, touch, reset, verify.</summary>
public class WipeProcessTests
{
    public WipeProcessTests() => KeyPort.Clear();

    /// <summary>
    /// Single throws unless exactly one listed key has this path.
    /// </summary>
    static AuthenticatorSession Holding(string path)
    {
        var session = new AuthenticatorSession();
        session.Open(Authenticator.List().Single(d => d.Path == path));
        return session;
    }

    [Fact]
    public void PulledReinsertedAndTouchedKeyIsReset()
    {
        var path = KeyPort.Insert("a", "pin=2468\ncredentials=3");
        using var session = Holding(path);
        var steps = new List<WipeStep>();
        // Touching is held until Run returns and only released afterwards, so the key counts as
        // touched for the whole reset and verify.
        IDisposable? touching = null;

        var info = WipeProcess.Run(session, step =>
        {
            steps.Add(step);
            if (step == WipeStep.RemoveKey) KeyPort.Pull(path);
            if (step == WipeStep.ReinsertKey) KeyPort.Reinsert(path);
            if (step == WipeStep.TouchKey) touching = KeyPort.Touching();
        }, CancellationToken.None);
        touching?.Dispose();

        // None comes first, and Verifying follows the touch.
        Assert.Equal([WipeStep.None, WipeStep.RemoveKey, WipeStep.ReinsertKey, WipeStep.TouchKey, WipeStep.Verifying], steps);
        Assert.False(info.HasPin);
        Assert.Equal("", KeyPort.Read(path)["pin"]);
        Assert.Equal("0", KeyPort.Read(path)["credentials"]);
    }

    [Fact]
    public void DifferentKeyPutBackIsNotReset()
    {
        var path = KeyPort.Insert("a", "pin=2468");
        using var session = Holding(path);

        Assert.Throws<KeyNotPresentException>(() => WipeProcess.Run(session, step =>
        {
            if (step == WipeStep.RemoveKey) KeyPort.Pull(path);
            // This inserts a second key with its own aaguid and the same pin, in place of the
            // pulled one.
            if (step == WipeStep.ReinsertKey) KeyPort.Insert("b", "aaguid=00000000000000000000000000000001\npin=2468");
        }, CancellationToken.None));
        // After the pull, the first key's data sits at its path plus .out, and its pin there is
        // unchanged.
        Assert.Equal("2468", KeyPort.Read(path + ".out")["pin"]);
    }

    [Fact]
    public void NoKeyAndAU2fOnlyKeyAreRefused()
    {
        // This session is never opened, so it holds no key.
        using (var empty = new AuthenticatorSession())
            Assert.Throws<KeyNotPresentException>(() => WipeProcess.Run(empty, _ => { }, CancellationToken.None));

        using var u2f = Holding(KeyPort.Insert("a", "versions=U2F_V2"));
        Assert.Throws<UnusableAuthenticatorException>(() => WipeProcess.Run(u2f, _ => { }, CancellationToken.None));
    }
}
