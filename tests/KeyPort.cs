using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoTra.Tests;

/// <summary>
/// The port of the libfido2 stand-in (the folder FIDO_STUB_PORT names, set by the test command):
/// keys are put in, taken out and touched the way an operator would.
/// </summary>
static class KeyPort
{
    /// <summary>A fresh FIDO 2.1 key; the fields given after it override its lines.</summary>
    public const string Fresh = """
        manufacturer=Valvavan
        product=Valvavan Key 4 FIDO2
        vendor=1ea8
        product_id=fc25
        aaguid=7a1c9f3e2b4d4e6f8a0b1c2d3e4f5a6b
        firmware=050402
        """;

    public static string Folder => Environment.GetEnvironmentVariable("FIDO_STUB_PORT")
        ?? throw new InvalidOperationException("Run the tests with the README's command: it sets FIDO_STUB_PORT.");

    /// <summary>Empties the port.</summary>
    public static void Clear()
    {
        foreach (var file in Directory.GetFiles(Folder))
            File.Delete(file);
    }

    /// <summary>Puts a key into the port and returns its device path.</summary>
    public static string Insert(string name, string fields = "", string? folder = null)
    {
        var path = Path.Combine(folder ?? Folder, name + ".key");
        File.WriteAllText(path, Fresh + "\n" + fields + "\n");
        return path;
    }

    /// <summary>The key file's fields, as the stand-in last wrote them.</summary>
    public static Dictionary<string, string> Read(string path) =>
        File.ReadAllLines(path).Where(l => l.Contains('='))
            .GroupBy(l => l[..l.IndexOf('=')]).ToDictionary(g => g.Key, g => g.Last()[(g.Key.Length + 1)..]);

    /// <summary>Takes the key out of the port, or puts it back.</summary>
    public static void Pull(string path) => File.Move(path, path + ".out");

    public static void Reinsert(string path) => File.Move(path + ".out", path);

    /// <summary>
    /// Touches the key in the port until disposed: the stand-in drops a touch made before it waits,
    /// so the touch is made again until the waiting call takes it.
    /// </summary>
    public static IDisposable Touching(string? folder = null)
    {
        var touch = Path.Combine(folder ?? Folder, "touch");
        var stop = new CancellationTokenSource();
        var loop = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                File.WriteAllText(touch, "");
                await Task.Delay(100);
            }
        });
        return new Touch(() =>
        {
            stop.Cancel();
            loop.Wait();
            File.Delete(touch);
        });
    }

    sealed class Touch(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
