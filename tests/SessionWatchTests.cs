/*
 * Tests that AuthenticatorSession.Watch tracks keys simulated through KeyPort. With two keys
 * present it reports that it is waiting on two, attaches the one left once the other is pulled,
 * and reports detached when that one goes too.
 */
using EvvoTra.Provisioning;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>The watch loop that finds the one key in the port.</summary>
public class SessionWatchTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so clearing here starts every test with an empty port.
    /// </summary>
    public SessionWatchTests() => KeyPort.Clear();

    [Fact]
    public async Task WatchAsksForOneKeyThenReportsItAttachedAndDetached()
    {
        var first = KeyPort.Insert("a");
        var second = KeyPort.Insert("b");
        var events = new List<string>();
        var done = new TaskCompletionSource();
        using var session = new AuthenticatorSession();
        var watch = Task.Run(() => session.Watch(done.Task,
            (descriptor, info) => { lock (events) events.Add($"attached {Path.GetFileName(descriptor.Path)} {info.IsFido2}"); },
            () => { lock (events) events.Add("detached"); },
            count => { lock (events) events.Add($"waiting {count}"); },
            message => { lock (events) events.Add("failed " + message); }));

        // Polls until the events reach the count or ten seconds pass, and never fails itself, so a
        // shortfall shows up only in the final assertion.
        void Expect(int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && events.Count < count)
                Thread.Sleep(50);
        }

        Expect(1);
        KeyPort.Pull(second);
        Expect(2);
        KeyPort.Pull(first);
        Expect(3);
        // Completing this task ends the watch loop, which lets the await return.
        done.SetResult();
        await watch;

        Assert.Equal(["waiting 2", "attached a.key True", "detached"], events.Take(3));
    }
}
