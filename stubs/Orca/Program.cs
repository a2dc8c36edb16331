// Stand-in for Orca, the provisioning server that commands the tool. It is not Orca: it hosts the
// provisioning hub on https://localhost, prints the pairing code to type into the tool, prints
// every report the tool sends, and sends the tool the commands typed here, one line each:
//   wipe | enrol USER [DISPLAY NAME] | log LEVEL TEXT | reset | stored | cancel TEXT
// Each command runs without blocking the next, and its result is printed as JSON.
using System.Security.Cryptography;
using System.Text.Json;
using EvvoTra.Communication;
using EvvoTra.Communication.Contracts;
using EvvoTra.Orca;
using EvvoTra.Provisioning;
using Microsoft.AspNetCore.SignalR;
using LogLevel = EvvoTra.Communication.Contracts.LogLevel;

var codeAt = Array.IndexOf(args, "--code");
var code = codeAt >= 0 && codeAt + 1 < args.Length
    ? args[codeAt + 1]
    : RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
builder.Services.AddSignalR();
var pairing = new Pairing(code);
builder.Services.AddSingleton(pairing);
var app = builder.Build();
app.MapHub<ProvisioningHub>(ProvisioningHubClient.HubPath);
await app.StartAsync();

var origin = new Uri(app.Urls.First());
Console.WriteLine($"Pairing code: localhost:{origin.Port}/{code}");

var hub = app.Services.GetRequiredService<IHubContext<ProvisioningHub>>();

async Task Command(string line)
{
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var rest = words.Length > 1 ? words[1] : "";
    if (words.Length == 0)
    {
        return;
    }

    if (pairing.ToolId is not { } tool)
    {
        Console.WriteLine("No tool has joined yet.");
        return;
    }

    var client = hub.Clients.Client(tool);
    switch (words[0])
    {
        case "wipe":
            Print("wipe", await client.InvokeAsync<ValvavanResponse<KeyInfo>>("WipeKey", CancellationToken.None));
            break;
        case "enrol":
            var names = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
            var request = new CreateCredentialRequest
            {
                Origin = $"https://localhost:{origin.Port}",
                RelyingPartyId = "localhost",
                UserName = names[0],
                UserDisplayName = names.Length > 1 ? names[1] : null,
                UserHandle = RandomNumberGenerator.GetBytes(16),
                Challenge = RandomNumberGenerator.GetBytes(32),
                ResidentKey = true,
                UserVerification = true,
                ForceChangePin = true,
            };
            Print("enrol request", request);
            Print("enrol", await client.InvokeAsync<ValvavanResponse<CreateCredentialResponse>>(
                "CreateCredential", request, CancellationToken.None));
            break;
        case "log":
            var level = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
            await client.SendAsync("ReceiveLog", new LogEntry
            {
                Level = Enum.Parse<LogLevel>(level[0], ignoreCase: true),
                Message = level.Length > 1 ? level[1] : "",
            });
            break;
        case "reset":
            await client.SendAsync("ReceiveReset");
            break;
        case "stored":
            // Orca's confirmation carries the stored result; the stand-in keeps none, so it is null.
            await client.SendAsync("ReceiveCredentialStored", (object?)null);
            Console.WriteLine("stored: sent");
            break;
        case "cancel":
            await client.SendAsync("ReceiveCancellation", new ValvavanErrorResponse
            {
                ErrorCode = ValvavanErrorCode.Unknown,
                ErrorMessage = rest,
            });
            break;
        default:
            Console.WriteLine("Commands: wipe | enrol USER [DISPLAY NAME] | log LEVEL TEXT | reset | stored | cancel TEXT");
            break;
    }
}

while (Console.ReadLine() is { } line)
{
    _ = Task.Run(async () =>
    {
        try
        {
            await Command(line);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{line}: {ex.Message}");
        }
    });
}

await app.StopAsync();

static void Print<T>(string command, T result) =>
    Console.WriteLine($"{command}: {JsonSerializer.Serialize(result, JsonSerializerOptions.Web)}");

namespace EvvoTra.Orca
{
    /// <summary>The session's pairing code, and the connection of the tool that gave it.</summary>
    sealed class Pairing(string code)
    {
        public string Code { get; } = code;

        public string? ToolId { get; set; }
    }

    /// <summary>The provisioning hub: checks the pairing code and prints the tool's reports.</summary>
    sealed class ProvisioningHub(Pairing pairing) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var given = Context.GetHttpContext()?.Request.Headers[ProvisioningHubClient.CodeHeaderName].ToString();
            if (given != pairing.Code)
            {
                Console.WriteLine($"Refused a tool with the pairing code '{given}'.");
                await Clients.Caller.SendAsync("ReceiveCancellation", new ValvavanErrorResponse
                {
                    ErrorCode = ValvavanErrorCode.ProvisioningCodeInvalid,
                    ErrorMessage = "The pairing code is not valid.",
                });
                Context.Abort();
                return;
            }

            pairing.ToolId = Context.ConnectionId;
            Console.WriteLine("The tool joined.");
        }

        public override Task OnDisconnectedAsync(Exception? exception)
        {
            if (Context.ConnectionId == pairing.ToolId)
            {
                pairing.ToolId = null;
                Console.WriteLine("The tool left.");
            }

            return Task.CompletedTask;
        }

        public void ReportKeyAttached(KeyInfo key) =>
            Console.WriteLine($"ReportKeyAttached {JsonSerializer.Serialize(key, JsonSerializerOptions.Web)}");

        public void ReportKeyDetached() => Console.WriteLine("ReportKeyDetached");

        public void ReportWipeStep(WipeStep step) => Console.WriteLine($"ReportWipeStep {step}");

        public void ReportProvisioningStep(CredentialStep step, string? message) =>
            Console.WriteLine($"ReportProvisioningStep {step} {message}");
    }
}
