// Example of the Valtalix Desktop client library: calls each public member once against whatever
// broker listens on ValtalixEndpoints.Broker (Valtalix Desktop, or the stand-in in stubs/) and
// prints the result, or the ValtalixDesktopException code when the call fails.
using Valtalix.Desktop.Client;

using var client = new ValtalixDesktopClient(new ValtalixDesktopClientOptions
{
    Product = "example",
    ProductVersion = "1.0.0",
    ExtensionId = "valtalix.desktop-client-example",
    ExtensionVersion = "1.0.0",
    // Short, so a machine without Desktop answers quickly instead of after 5 s per call.
    ConnectTimeout = TimeSpan.FromSeconds(1),
    // The stand-in is not signed, and off Windows and macOS no broker signature can be checked:
    // an example run skips the check (with a warning on stderr). A shipped extension leaves it off.
    AllowUnsignedBroker = true,
});

await Show("hello", async () =>
{
    var hello = await client.HelloAsync();
    return $"appVersion={hello.AppVersion} env={hello.Environment} signedIn={hello.SignedIn} state={hello.State}";
});
await Show("getToken", async () => Describe(await client.GetAccessTokenAsync()));
await Show("requestSignIn", async () => { await client.RequestSignInAsync(); return "acknowledged"; });
await Show("getToken", async () => Describe(await client.GetAccessTokenAsync()));
await Show("createSupportBundle", async () => { await client.RequestSupportBundleAsync(); return "acknowledged"; });
await Show("uploadSupportBundle", async () => "bundle id " + await client.UploadSupportBundleAsync("example-org"));
await Show("uploadSupportBundle(\"\")", async () => "bundle id " + await client.UploadSupportBundleAsync(""));
await Show("revisionChanged", async () => { await client.NotifyRevisionChangedAsync("project-1", "revision-2"); return "acknowledged"; });
await Show("liveAnalysisStarted", async () => { await client.NotifyLiveAnalysisStartedAsync(); return "acknowledged"; });

// Only the token's type and lifetime: the token itself is a secret and is never printed.
static string Describe(AccessToken token) =>
    $"{token.TokenType} token, expires in {token.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()} s, api {token.ApiBaseUrl}";

static async Task Show(string call, Func<Task<string>> run)
{
    try
    {
        Console.WriteLine($"{call}: {await run()}");
    }
    catch (ValtalixDesktopException exception)
    {
        Console.WriteLine($"{call}: error {exception.Code}");
    }
    catch (ArgumentException exception)
    {
        // Refused by the client itself, before anything is sent.
        Console.WriteLine($"{call}: refused ({exception.Message})");
    }
}
