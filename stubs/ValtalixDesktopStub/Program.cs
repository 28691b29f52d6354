// STAND-IN for Valtalix Desktop. The real Desktop (the sign-in broker) is another program and is
// not part of this repository. This stand-in only speaks its wire protocol so the Desktop client
// library and its example can be run by hand: it listens on ValtalixEndpoints.Broker, reads one
// request line per connection and writes one BrokerResponse line computed from that request.
// Sign-in state lives in memory; tokens and bundle ids are made up locally; there is no network.
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valtalix.Desktop.Client;

var endpoint = ValtalixEndpoints.Broker;
var signedIn = false;
// The last bundle createSupportBundle made; uploadSupportBundle derives its id from it.
byte[]? bundle = null;
var context = BrokerJsonContext.Default;
Console.Error.WriteLine($"Valtalix Desktop stand-in listening on {endpoint} (Ctrl+C stops it)");

var server = Listen();
while (true)
{
    await server.WaitForConnectionAsync();
    var connected = server;
    // The next instance opens before the served one closes: off Windows, closing the last
    // instance removes the socket and drops connections still waiting to be accepted.
    server = Listen();
    _ = Task.Run(() => ServeAsync(connected));
}

NamedPipeServerStream Listen() => new(
    endpoint,
    PipeDirection.InOut,
    NamedPipeServerStream.MaxAllowedServerInstances,
    PipeTransmissionMode.Byte,
    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

async Task ServeAsync(NamedPipeServerStream pipe)
{
    await using var _ = pipe;
    try
    {
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        var line = await reader.ReadLineAsync();
        if (line is null) return;
        var response = Answer(line);
        Console.Error.WriteLine($"<- {line}\n-> {(response.Ok ? "ok" : response.Error!.Code)}");
        var reply = JsonSerializer.Serialize(response, context.BrokerResponse) + "\n";
        await pipe.WriteAsync(new UTF8Encoding(false).GetBytes(reply));
        await pipe.FlushAsync();
    }
    catch (IOException exception)
    {
        Console.Error.WriteLine($"connection dropped: {exception.Message}");
    }
}

BrokerResponse Answer(string line)
{
    try
    {
        var header = JsonSerializer.Deserialize(line, context.BrokerRequest);
        if (header is null) return Fail("bad_request", "The request was empty.");
        if (header.V != 1) return Fail("unsupported_version", $"Protocol version {header.V} is not supported.");
        switch (header.Op)
        {
            case "hello":
                return Ok(new DesktopHello([1], "0.0.0-stand-in", "stand-in", "https://api.stand-in.invalid",
                    signedIn, signedIn ? "signed_in" : "signed_out"), context.DesktopHello);
            case "getToken":
                if (!signedIn) return Fail("not_signed_in", "Sign in to Valtalix Desktop first.");
                var minTtl = JsonSerializer.Deserialize(line, context.BrokerGetTokenRequest)!.MinTtlSeconds;
                // A fresh token every time, living an hour beyond the lifetime the client asked for.
                var expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Max(minTtl, 0) + 3600;
                return Ok(new AccessToken(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), "Bearer",
                    expiresAt, "https://api.stand-in.invalid"), context.AccessToken);
            case "requestSignIn":
                signedIn = true;
                return Ack();
            case "createSupportBundle":
                bundle = MakeBundle();
                Console.Error.WriteLine($"made a support bundle of {bundle.Length} bytes (kept in memory)");
                return Ack();
            case "uploadSupportBundle":
                var organization = JsonSerializer.Deserialize(line, context.BrokerUploadSupportBundleRequest)!.OrganizationId;
                if (string.IsNullOrEmpty(organization)) return Fail("bad_request", "organizationId is required.");
                // Nothing is uploaded: the id is derived from the kept bundle's bytes (one is made when none was).
                bundle ??= MakeBundle();
                var id = "sb_" + Convert.ToHexString(SHA256.HashData(bundle))[..20].ToLowerInvariant();
                return Ok(new SupportBundleUpload(id), context.SupportBundleUpload);
            case "revisionChanged":
            case "liveAnalysisStarted":
                return Ack();
            default:
                return Fail("bad_request", $"Unknown op '{header.Op}'.");
        }
    }
    catch (JsonException exception)
    {
        return Fail("bad_request", "The request was not valid JSON: " + exception.Message);
    }
}

// A small zip of what the stand-in knows, so each bundle (and its id) differs with time and state.
byte[] MakeBundle()
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        using var writer = new StreamWriter(zip.CreateEntry("diagnostics.txt").Open());
        writer.WriteLine($"createdAt={DateTimeOffset.UtcNow:O}");
        writer.WriteLine($"signedIn={signedIn}");
        writer.WriteLine($"nonce={Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}");
    }
    return buffer.ToArray();
}

static BrokerResponse Ok<T>(T result, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) =>
    new(true, JsonSerializer.SerializeToElement(result, typeInfo), null);

// Acknowledgement: a success must still carry a result, so it is an empty object.
static BrokerResponse Ack() => new(true, JsonDocument.Parse("{}").RootElement, null);

static BrokerResponse Fail(string code, string message) => new(false, null, new BrokerError(code, message));
