using System.Diagnostics;
using System.Formats.Cbor;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using EvvoTra.Authenticators.Encoding;
using Xunit;

namespace EvvoTra.Tests;

/// <summary>
/// The built tool as a process, joined to the Orca stand-in over https, with a stand-in key in its
/// own port folder.
/// </summary>
public sealed class EndToEndTests : IDisposable
{
    /// <summary>
    /// Disposing the test deletes this folder with every key file in it.
    /// </summary>
    readonly string _port = Directory.CreateTempSubdirectory("fido-port-").FullName;
    readonly Running _orca;
    readonly string _pairingCode;

    public EndToEndTests()
    {
        // Binding to port 0 makes the system pick a free port. The listener is stopped so that the
        // Orca process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A fixed code makes the printed pairing code predictable.
        _orca = new Running("Orca.dll", $"--urls https://localhost:{port} --code E2ECODE1");
        // The printed text after the prefix, localhost:PORT/E2ECODE1, is typed into the tool
        // exactly as an operator would type it.
        _pairingCode = _orca.WaitFor("Pairing code: ")["Pairing code: ".Length..];
    }

    public void Dispose()
    {
        _orca.Dispose();
        Directory.Delete(_port, recursive: true);
    }

    Running StartTool(string pairingCode)
    {
        var tool = new Running("Security.dll", "", _port);
        tool.Send(pairingCode);
        return tool;
    }

    /// <summary>
    /// Printed results look like name: {json}, so parsing starts at the first brace.
    /// </summary>
    static JsonElement Json(string line) => JsonDocument.Parse(line[(line.IndexOf('{'))..]).RootElement;

    [Fact]
    public void ToolReportsWipesEnrolsAndEndsWithASummary()
    {
        // With no extra fields, the key has the fresh lines only, so it has no PIN, as the first
        // report shows.
        var key = KeyPort.Insert("a", "", _port);
        using var tool = StartTool(_pairingCode);

        Assert.False(Json(_orca.WaitFor("ReportKeyAttached ")).GetProperty("hasPin").GetBoolean());

        // The wipe asks for the key to be removed, reinserted and touched. The test acts out each
        // step only after the matching ReportWipeStep line appears.
        _orca.Send("wipe");
        _orca.WaitFor("ReportWipeStep RemoveKey");
        KeyPort.Pull(key);
        _orca.WaitFor("ReportWipeStep ReinsertKey");
        KeyPort.Reinsert(key);
        _orca.WaitFor("ReportWipeStep TouchKey");
        // Touching continues until the wipe result is printed and stops when the block ends.
        using (KeyPort.Touching(_port))
        {
            var wiped = Json(_orca.WaitFor("wipe: "));
            Assert.True(wiped.GetProperty("succeeded").GetBoolean());
            Assert.Equal("Valvavan Key 4 FIDO2", wiped.GetProperty("data").GetProperty("name").GetString());
        }

        _orca.Send("enrol alice");
        // Orca's printed request serializes the challenge as Base64, which is read back here to
        // compare with the tool's client data.
        var challenge = Json(_orca.WaitFor("enrol request: ")).GetProperty("challenge").GetBytesFromBase64();
        _orca.WaitFor("ReportProvisioningStep AwaitingTouch");
        JsonElement enrolled;
        using (KeyPort.Touching(_port))
            enrolled = Json(_orca.WaitFor("enrol: "));
        Assert.True(enrolled.GetProperty("succeeded").GetBoolean());
        var credential = enrolled.GetProperty("data");
        var clientData = credential.GetProperty("clientDataJson").GetBytesFromBase64();
        Assert.Equal(Base64Url.Encode(challenge),
            JsonDocument.Parse(clientData).RootElement.GetProperty("challenge").GetString());
        AssertPackedAttestationVerifies(credential.GetProperty("attestationObject").GetBytesFromBase64(), clientData);
        var pin = credential.GetProperty("temporaryPin").GetString()!;
        Assert.Equal(pin, KeyPort.Read(key)["pin"]);

        _orca.Send("reset");
        // After reset, the test expects a key report with a PIN present but no longer known to the
        // tool. The fragment matches only if those two properties are printed next to each other,
        // in this order.
        _orca.WaitFor("\"hasPin\":true,\"pinKnown\":false");

        _orca.Send("log info Hello from Orca");
        // Orca's log line reaches the tool, which prints it.
        tool.WaitFor("Hello from Orca");

        _orca.Send("cancel Done for today");
        // Cancelling ends the session, and the summary must show one prepared credential. Because
        // no stored confirmation was sent, it must also show the unconfirmed key together with its
        // PIN.
        Assert.True(tool.WaitForExit());
        Assert.Contains(tool.Lines, l => l.Contains("Done for today"));
        Assert.Contains(tool.Lines, l => l.Contains("Credentials prepared: 1"));
        Assert.Contains(tool.Lines, l => l.Contains("never confirmed") && l.Contains(pin));
    }

    [Fact]
    public void OrcasConfirmationClearsTheUnconfirmedCredential()
    {
        KeyPort.Insert("a", "", _port);
        using var tool = StartTool(_pairingCode);
        _orca.WaitFor("ReportKeyAttached ");

        _orca.Send("enrol alice");
        _orca.WaitFor("ReportProvisioningStep AwaitingTouch");
        using (KeyPort.Touching(_port))
            Assert.True(Json(_orca.WaitFor("enrol: ")).GetProperty("succeeded").GetBoolean());
        // Sending stored before cancel is the only difference from the test above, and it removes
        // the never-confirmed line.
        _orca.Send("stored");
        _orca.WaitFor("stored: sent");

        _orca.Send("cancel Done");
        Assert.True(tool.WaitForExit());
        Assert.Contains(tool.Lines, l => l.Contains("Credentials prepared: 1"));
        Assert.DoesNotContain(tool.Lines, l => l.Contains("never confirmed"));
    }

    [Fact]
    public void WrongPairingCodeEndsTheTool()
    {
        // Everything after the last slash is replaced, so the server is right and the code is
        // wrong. The hub then refuses and aborts the connection.
        using var tool = StartTool(_pairingCode[.._pairingCode.LastIndexOf('/')] + "/WRONG");

        Assert.True(tool.WaitForExit());
        Assert.Contains(tool.Lines, l => l.Contains("provisioning_code_invalid"));
    }

    /// <summary>The packed signature verifies with its x5c certificate over authData | SHA-256(client data).</summary>
    static void AssertPackedAttestationVerifies(byte[] attestationObject, byte[] clientData)
    {
        // This reader uses the default conformance mode and reads the keys in their canonical
        // order: fmt, attStmt (alg, sig, x5c) and authData.
        var reader = new CborReader(attestationObject);
        reader.ReadStartMap();
        reader.ReadTextString();
        Assert.Equal("packed", reader.ReadTextString());
        reader.ReadTextString();
        reader.ReadStartMap();
        Assert.Equal("alg", reader.ReadTextString());
        Assert.Equal(-7, reader.ReadInt32());
        Assert.Equal("sig", reader.ReadTextString());
        var signature = reader.ReadByteString();
        Assert.Equal("x5c", reader.ReadTextString());
        // Ending the array right after one entry requires x5c to hold exactly one certificate.
        reader.ReadStartArray();
        using var certificate = X509CertificateLoader.LoadCertificate(reader.ReadByteString());
        reader.ReadEndArray();
        reader.ReadEndMap();
        Assert.Equal("authData", reader.ReadTextString());
        var authData = reader.ReadByteString();

        using var key = certificate.GetECDsaPublicKey()!;
        // The signed data is authData followed by the SHA-256 hash of the client data. The
        // signature is DER-encoded, as the packed format uses.
        Assert.True(key.VerifyData((byte[])[.. authData, .. SHA256.HashData(clientData)], signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>A program built beside the tests, its output lines collected as they come.</summary>
    sealed class Running : IDisposable
    {
        public Process Process { get; }

        /// <summary>
        /// Output events arrive on another thread, so every read and write of the list takes its
        /// lock, and Lines returns a copy.
        /// </summary>
        readonly List<string> _lines = [];

        public Running(string program, string arguments, string? port = null)
        {
            // The program is run through dotnet from the test's own output folder, with stdin and
            // stdout redirected so the test can type and read.
            var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, program)} {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            if (port is not null)
                start.Environment["FIDO_STUB_PORT"] = port;
            Process = Process.Start(start)!;
            Process.OutputDataReceived += (_, e) =>
            {
                lock (_lines)
                    if (e.Data is not null) _lines.Add(e.Data);
            };
            Process.BeginOutputReadLine();
        }

        public string[] Lines
        {
            get { lock (_lines) return [.. _lines]; }
        }

        public void Send(string line) => Process.StandardInput.WriteLine(line);

        /// <summary>Whether it ended within 15 seconds; its last lines are read before this returns.</summary>
        public bool WaitForExit()
        {
            if (!Process.WaitForExit(15_000))
                return false;
            // Only the wait without a timeout waits for the redirected output to be read to its end.
            Process.WaitForExit();
            return true;
        }

        /// <summary>The first line holding text, waited for up to a minute.</summary>
        public string WaitFor(string text)
        {
            var deadline = DateTime.UtcNow.AddMinutes(1);
            while (DateTime.UtcNow < deadline)
            {
                // The search covers every line since the process started, so the text must be one
                // not printed earlier in the run. Otherwise an old line would be returned.
                if (Lines.FirstOrDefault(l => l.Contains(text)) is { } line)
                    return line;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No line with '{text}' came. It printed:\n{string.Join('\n', Lines)}");
        }

        public void Dispose()
        {
            // A process still running at the end of a test is killed with its children.
            if (!Process.HasExited)
                Process.Kill(entireProcessTree: true);
            Process.Dispose();
        }
    }
}
