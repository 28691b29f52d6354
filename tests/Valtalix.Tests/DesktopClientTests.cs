/*
 * Exercises the Desktop client against TestBroker, an in-process broker on a socket in a temporary
 * folder that records each request line and answers with JSON computed by the test. Client builds
 * the client with PipeNameOverride pointing at that socket and short timeouts. It also lets a test
 * supply a server identity and a signature verdict, which turns trust checking on. Beyond one test
 * per public call, the theories pin the rules underneath: token caching, error-code mapping,
 * malformed replies, resends, launching Desktop, the trust cache and process pinning, and option
 * checks.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Valtalix.Desktop.Client;

namespace Valtalix.Tests;

/// <summary>
/// The Desktop client against a small broker on a temporary socket (PipeNameOverride): one test per
/// public call, then the rules those calls rest on.
/// </summary>
public sealed class DesktopClientTests
{
    /// <summary>
    /// A complete, valid hello result: protocol list [1], signed in, with state "signed_in".
    /// </summary>
    private const string Hello =
        """{"protocols":[1],"appVersion":"2.0","env":"test","apiBaseUrl":"https://api.test.invalid","signedIn":true,"state":"signed_in"}""";

    /// <summary>
    /// Wraps a result in the broker's success envelope. For example, Ok("{}") is
    /// {"ok":true,"result":{}}.
    /// </summary>
    private static string Ok(string result) => $$"""{"ok":true,"result":{{result}}}""";

    /// <summary>
    /// Each call embeds a new Guid in the access token, so no two replies are equal and any reuse
    /// has to come from the client's cache.
    /// </summary>
    private static string Token(long expiresAt) =>
        Ok($$"""{"accessToken":"t-{{Guid.NewGuid():N}}","tokenType":"Bearer","expiresAt":{{expiresAt}},"apiBaseUrl":"https://api.test.invalid"}""");

    /// <summary>
    /// Unix seconds, the unit of expiresAt.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Defaults are launching on, a 300 s minimum token lifetime, a 30 s request timeout and a 500
    /// ms connect timeout. Passing identity turns the trust check on: the callback replaces the
    /// server-identity lookup and every signature check answers verdict. unsigned, when given,
    /// overrides the AllowUnsignedBroker choice.
    /// </summary>
    private static ValtalixDesktopClient Client(string pipe, int minTtl = 300, bool launch = true,
        Func<NamedPipeClientStream, BrokerServerIdentity?>? identity = null,
        SignatureVerificationResult verdict = SignatureVerificationResult.Trusted, bool? unsigned = null, int requestMs = 30_000) =>
        new(new ValtalixDesktopClientOptions
        {
            // The test broker is not signed: only a client that checks an identity of its own checks it.
            AllowUnsignedBroker = unsigned ?? identity is null,
            RequestTimeout = TimeSpan.FromMilliseconds(requestMs),
            Product = "kicad-test",
            ProductVersion = "9.0",
            ExtensionId = "ext.test",
            ExtensionVersion = "1.2",
            PipeNameOverride = pipe,
            ConnectTimeout = TimeSpan.FromMilliseconds(500),
            MinimumTokenTtlSeconds = minTtl,
            LaunchDesktopIfNotRunning = launch,
            ServerIdentityOverride = identity,
            SignatureVerifierOverride = identity is null ? null : (_, _, _) => verdict,
        });

    [Fact]
    public async Task HelloSendsClientIdentityAndReadsTheHello()
    {
        await using var broker = new TestBroker(_ => Ok(Hello));
        using var client = Client(broker.Pipe);

        var hello = await client.HelloAsync();

        Assert.Equal(new[] { 1 }, hello.Protocols);
        Assert.Equal(("2.0", "test", true, "signed_in"), (hello.AppVersion, hello.Environment, hello.SignedIn, hello.State));
        // Exactly one request line reached the broker. It carries v=1, the op, and a client object
        // built from the options.
        var request = Assert.Single(broker.Requests);
        Assert.Equal(1, request.GetProperty("v").GetInt32());
        Assert.Equal("hello", request.GetProperty("op").GetString());
        Assert.Equal("kicad-test", request.GetProperty("client").GetProperty("product").GetString());
        Assert.Equal("1.2", request.GetProperty("client").GetProperty("extensionVersion").GetString());
    }

    [Fact]
    public async Task GetAccessTokenAsksForTheMinimumLifetimeAndReadsTheToken()
    {
        // One hour ahead, well above the 600 s asked for, so the token is accepted as it is.
        var expiresAt = Now + 3600;
        await using var broker = new TestBroker(_ =>
            Ok($$"""{"accessToken":"secret","tokenType":"Bearer","expiresAt":{{expiresAt}},"apiBaseUrl":"https://a.invalid"}"""));
        using var client = Client(broker.Pipe, minTtl: 600);

        var token = await client.GetAccessTokenAsync();

        // Record equality compares all four fields of the reply.
        Assert.Equal(new AccessToken("secret", "Bearer", expiresAt, "https://a.invalid"), token);
        var request = Assert.Single(broker.Requests);
        Assert.Equal("getToken", request.GetProperty("op").GetString());
        // The option's minimum lifetime travels in the request as minTtlSeconds.
        Assert.Equal(600, request.GetProperty("minTtlSeconds").GetInt32());
    }

    [Fact]
    public async Task UploadSupportBundleNamesTheOrganizationAndReturnsTheBundleId()
    {
        await using var broker = new TestBroker(_ => Ok("""{"bundleId":"sb_42"}"""));
        using var client = Client(broker.Pipe);

        // The bundleId from the result is what the call returns.
        Assert.Equal("sb_42", await client.UploadSupportBundleAsync("org-7"));

        var request = Assert.Single(broker.Requests);
        Assert.Equal("uploadSupportBundle", request.GetProperty("op").GetString());
        Assert.Equal("org-7", request.GetProperty("organizationId").GetString());
    }

    // The acknowledged calls: each sends its op and its fields, and returns once the broker acks.
    [Theory]
    [InlineData("requestSignIn", null, null)]
    [InlineData("createSupportBundle", null, null)]
    [InlineData("revisionChanged", "projectId", "p-1")]
    [InlineData("liveAnalysisStarted", "product", "kicad-test")]
    public async Task AcknowledgedCallsSendTheirOp(string op, string? field, string? value)
    {
        await using var broker = new TestBroker(_ => Ok("{}"));
        using var client = Client(broker.Pipe);

        // Each call awaits only the broker's ack, and "{}" is an empty ack result.
        await (op switch
        {
            "requestSignIn" => client.RequestSignInAsync(),
            "createSupportBundle" => client.RequestSupportBundleAsync(),
            "revisionChanged" => client.NotifyRevisionChangedAsync("p-1", "r-2"),
            _ => client.NotifyLiveAnalysisStartedAsync(),
        });

        var request = Assert.Single(broker.Requests);
        Assert.Equal(op, request.GetProperty("op").GetString());
        // Only rows that name a field check it. revisionChanged sends projectId "p-1", and
        // liveAnalysisStarted sends the product from the options.
        if (field is not null) Assert.Equal(value, request.GetProperty(field).GetString());
    }

    // Reused only while the remaining life is strictly greater than the minimum.
    [Theory]
    [InlineData(400, 300, 1)]
    [InlineData(300, 300, 2)]
    [InlineData(200, 300, 2)]
    [InlineData(30, 0, 1)]
    public async Task CachedTokenIsReusedOnlyAboveTheMinimumLifetime(int lifetime, int minTtl, int expectedRequests)
    {
        // Every reply is a new token that expires lifetime seconds after the time read when the
        // broker answers.
        await using var broker = new TestBroker(_ => Token(Now + lifetime));
        using var client = Client(broker.Pipe, minTtl);

        // Rows: 400 s left against 300 is reused with one request. 300 against 300 is not strictly
        // greater, so the token is fetched again, and so is 200. 30 against 0 is reused.
        var first = await client.GetAccessTokenAsync();
        var second = await client.GetAccessTokenAsync();

        Assert.Equal(expectedRequests, broker.Requests.Count);
        // A reused token is the same instance, which ReferenceEquals shows.
        Assert.Equal(expectedRequests == 1, ReferenceEquals(first, second));
    }

    [Theory]
    [InlineData("not_signed_in", typeof(NotSignedInException), "not_signed_in", true)]
    [InlineData("interaction_required", typeof(NotSignedInException), "interaction_required", true)]
    [InlineData("refresh_failed", typeof(NotSignedInException), "refresh_failed", true)]
    [InlineData("offline", typeof(NotSignedInException), "offline", true)]
    [InlineData("unsupported_version", typeof(BrokerProtocolException), "unsupported_version", true)]
    [InlineData("bad_request", typeof(BrokerProtocolException), "bad_request", true)]
    [InlineData("internal", typeof(BrokerProtocolException), "internal", true)]
    [InlineData("quota_exceeded", typeof(BrokerProtocolException), "quota_exceeded", false)]
    [InlineData(" ", typeof(BrokerProtocolException), "malformed_reply", false)]
    public async Task BrokerErrorCodesMapToExceptions(string code, Type type, string expectedCode, bool keepsMessage)
    {
        // The triple-dollar raw string keeps the JSON braces literal, while {{{code}}} inserts the
        // row's code.
        await using var broker = new TestBroker(_ => $$$"""{"ok":false,"error":{"code":"{{{code}}}","message":"broker says"}}""");
        using var client = Client(broker.Pipe);

        // ThrowsAnyAsync accepts any subclass, and IsType then checks the exact one.
        var error = await Assert.ThrowsAnyAsync<ValtalixDesktopException>(() => client.GetAccessTokenAsync());

        Assert.IsType(type, error);
        Assert.Equal(expectedCode, error.Code);
        // Known codes keep the broker's message. The unknown quota_exceeded gives a
        // BrokerProtocolException whose own message still names the code, and a blank code counts
        // as a malformed reply.
        Assert.Equal(keepsMessage, error.Message == "broker says");
        if (code == "quota_exceeded") Assert.Contains("quota_exceeded", error.Message);
    }

    [Theory]
    [InlineData("hello", "this is not json")]
    [InlineData("hello", "null")]
    [InlineData("hello", """{"ok":true}""")]
    [InlineData("hello", """{"ok":false}""")]
    [InlineData("hello", """{"ok":true,"result":[1]}""")]
    [InlineData("hello", """{"ok":true,"result":{"appVersion":"2","env":"e","apiBaseUrl":"u","signedIn":true,"state":"s"}}""")]
    [InlineData("hello", """{"ok":true,"result":{"protocols":[],"appVersion":"2","env":"e","apiBaseUrl":"u","signedIn":true,"state":"s"}}""")]
    [InlineData("hello", """{"ok":true,"result":{"protocols":[1],"appVersion":"2","env":"e","apiBaseUrl":"u","signedIn":true,"state":" "}}""")]
    [InlineData("getToken", """{"ok":true,"result":{"accessToken":"t","tokenType":"Bearer","expiresAt":0,"apiBaseUrl":"u"}}""")]
    [InlineData("getToken", """{"ok":true,"result":{"tokenType":"Bearer","expiresAt":99999999999,"apiBaseUrl":"u"}}""")]
    [InlineData("upload", """{"ok":true,"result":{"bundleId":""}}""")]
    [InlineData("upload", """{"ok":true,"result":{}}""")]
    [InlineData("hello", null)]
    public async Task MalformedRepliesAreMalformedReply(string call, string? reply)
    {
        // A null reply closes the connection after reading the request, without an answer.
        await using var broker = new TestBroker(_ => reply);
        using var client = Client(broker.Pipe);

        // Each row breaks one thing: not JSON, a JSON null, ok without a result, ok false without
        // an error, a non-object result, missing or empty protocols, a blank state, expiresAt of
        // 0, a missing accessToken, an empty or missing bundleId, or no reply at all. Every one
        // ends as malformed_reply, never as a partial result.
        var error = await Assert.ThrowsAsync<BrokerProtocolException>(() => call switch
        {
            "hello" => client.HelloAsync(),
            "getToken" => client.GetAccessTokenAsync(),
            _ => client.UploadSupportBundleAsync("org"),
        });

        Assert.Equal("malformed_reply", error.Code);
    }

    // The first connection is dropped before the request is written. Only hello and getToken are
    // sent again (once), on the same verified broker; anything else fails without a resend.
    [Theory]
    [InlineData("hello", true)]
    [InlineData("getToken", true)]
    [InlineData("requestSignIn", false)]
    [InlineData("upload", false)]
    [InlineData("revisionChanged", false)]
    public async Task OnlyHelloAndGetTokenAreSentAgainAfterAFailedSend(string call, bool resent)
    {
        // Hello requests get the hello reply and all others get a token one hour out. dropFirst
        // closes the first connection unread.
        await using var broker = new TestBroker(
            request => request.GetProperty("op").GetString() == "hello" ? Ok(Hello) : Token(Now + 3600),
            dropFirst: true);
        // Counts trust checks. A resend connects again, and that connection is checked again.
        var identities = 0;
        using var client = Client(broker.Pipe, identity: _ =>
        {
            // The trust check runs after the connect and before the write: hold it until the broker
            // has closed the first connection, so the write surely fails.
            Assert.True(broker.FirstDropped.Wait(TimeSpan.FromSeconds(10)));
            // Interlocked keeps the count exact if the callback runs on another thread.
            Interlocked.Increment(ref identities);
            // The identity passes because the verdict defaults to Trusted.
            return new BrokerServerIdentity("/opt/valtalix/broker", "17@1234");
        });

        Task send = call switch
        {
            "hello" => client.HelloAsync(),
            "getToken" => client.GetAccessTokenAsync(),
            "requestSignIn" => client.RequestSignInAsync(),
            "upload" => client.UploadSupportBundleAsync("org"),
            _ => client.NotifyRevisionChangedAsync(),
        };

        if (resent)
        {
            await send;
            // A resend used a second connection. Only that one delivered a request, and both
            // connections went through the trust check.
            Assert.Equal(2, broker.Connections);
            Assert.Single(broker.Requests);
            Assert.Equal(2, identities);
        }
        else
        {
            // Without a resend the failure surfaces as broker_unavailable, after one connection
            // and no recorded request.
            var error = await Assert.ThrowsAsync<BrokerUnavailableException>(() => send);
            Assert.Equal("broker_unavailable", error.Code);
            Assert.Equal(1, broker.Connections);
            Assert.Empty(broker.Requests);
        }
    }

    // No broker: on Linux the launcher reports Desktop as not installed; with launching off the
    // broker is simply unavailable.
    [Theory]
    [InlineData(true, "app_not_installed")]
    [InlineData(false, "broker_unavailable")]
    public async Task MissingBrokerReportsTheLaunchOutcome(bool launch, string code)
    {
        var folder = Directory.CreateTempSubdirectory("vtx-none-");
        try
        {
            // The socket path names a file that never exists, in a fresh empty folder.
            using var client = Client(Path.Combine(folder.FullName, "absent.sock"), launch: launch);
            var error = await Assert.ThrowsAnyAsync<ValtalixDesktopException>(() => client.HelloAsync());
            Assert.Equal(code, error.Code);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData(null)]
    public async Task EmptyOrganizationIdIsRefusedBeforeAnyPipeTraffic(string? organization)
    {
        await using var broker = new TestBroker(_ => Ok("""{"bundleId":"sb_1"}"""));
        using var client = Client(broker.Pipe);

        // ArgumentException is thrown for both "" and null before the client opens a connection,
        // so the broker counts none.
        await Assert.ThrowsAsync<ArgumentException>(() => client.UploadSupportBundleAsync(organization!));

        Assert.Equal(0, broker.Connections);
    }

    // A grant is reused only for the same file while younger than the maximum age (5 min here).
    [Theory]
    [InlineData(299, false, 1)]
    [InlineData(300, false, 2)]
    [InlineData(10, true, 2)]
    public void TrustCacheHitsOnlyTheSameFileWithinTheMaximumAge(int ageSeconds, bool changeFile, int verifications)
    {
        using var image = new TrustImage();
        // The first Verify runs the verifier once and stores the grant.
        Assert.Equal(BrokerTrustResult.Trusted, image.Verify());
        // The test clock moves on by the row's age. At 299 s the grant is reused (1 call) and at
        // 300 s it is already too old (2 calls). A rewritten file misses even at 10 s, because the
        // file's identity is part of the key.
        image.Now += TimeSpan.FromSeconds(ageSeconds);
        if (changeFile) File.WriteAllText(image.Path, "broker v2, replaced");

        Assert.Equal(BrokerTrustResult.Trusted, image.Verify());

        Assert.Equal(verifications, image.Calls);
    }

    // A failed check evicts the grant, so no earlier admission outlives it.
    [Theory]
    [InlineData(SignatureVerificationResult.Invalid, "Untrusted")]
    [InlineData(SignatureVerificationResult.TimedOut, "VerificationTimedOut")]
    public void FailedTrustCheckEvictsTheGrant(SignatureVerificationResult failure, string expected)
    {
        using var image = new TrustImage();
        Assert.Equal(BrokerTrustResult.Trusted, image.Verify());
        // After a trusted verify, the grant sits in the cache under the image's key.
        Assert.True(BrokerTrustCache.TryGet(image.Key, out _));

        // Five minutes is the maximum age, so the next verify asks the verifier again and gets the
        // failure.
        image.Now += TimeSpan.FromMinutes(5);
        image.Answer = failure;
        Assert.Equal(expected, image.Verify().ToString());

        // The failed check removed the grant, so a later lookup cannot admit the broker on the old
        // result.
        Assert.False(BrokerTrustCache.TryGet(image.Key, out _));
    }

    // The trust decision comes before the write: a rejected, unidentified or unanswered check sends
    // nothing; AllowUnsignedBroker skips the check. With no check at all (no override, and on Linux
    // no signature to read) the broker is not trusted.
    [Theory]
    [InlineData(SignatureVerificationResult.Invalid, true, false, "untrusted_broker")]
    [InlineData(SignatureVerificationResult.Trusted, false, false, "untrusted_broker")]
    [InlineData(SignatureVerificationResult.Trusted, null, false, "untrusted_broker")]
    [InlineData(SignatureVerificationResult.TimedOut, true, false, "broker_verify_timeout")]
    [InlineData(SignatureVerificationResult.Invalid, true, true, "signed_in")]
    public async Task BrokerTrustDecidesBeforeAnythingIsSent(SignatureVerificationResult verdict, bool? identified, bool unsigned, string outcome)
    {
        await using var broker = new TestBroker(_ => Ok(Hello));
        // identified true gives an identity with a fresh path that does not exist, false gives no
        // identity, and null leaves no override at all.
        using var client = Client(broker.Pipe, verdict: verdict, unsigned: unsigned,
            identity: identified is null ? null : _ => identified.Value ? new BrokerServerIdentity("/absent/" + Guid.NewGuid(), "1@2") : null);

        Assert.Equal(outcome, await Outcome(async () => (await client.HelloAsync()).State));
        // Rows: an invalid signature, a missing identity or no check at all give untrusted_broker,
        // and a timeout gives broker_verify_timeout. Only the unsigned row reaches the broker,
        // returning the hello state "signed_in" after exactly one request.
        Assert.Equal(unsigned ? 1 : 0, broker.Requests.Count);
    }

    // The request timeout bounds the write and read; an upload gets at least five minutes. The
    // hello reply comes long after its timeout, so a late timer on a busy machine still fires first.
    [Theory]
    [InlineData("hello", "broker_unavailable")]
    [InlineData("upload", "sb_1")]
    public async Task SlowReplyTimesOutExceptForAnUpload(string call, string outcome)
    {
        // The broker's serving task sleeps inside the reply callback: 5000 ms for hello and 800 ms
        // for the upload, both above the 200 ms request timeout.
        await using var broker = new TestBroker(_ => { Thread.Sleep(call == "hello" ? 5000 : 800); return Ok(call == "hello" ? Hello : """{"bundleId":"sb_1"}"""); });
        using var client = Client(broker.Pipe, requestMs: 200);

        // Hello fails as broker_unavailable. The upload keeps waiting past 800 ms and returns
        // "sb_1".
        Assert.Equal(outcome, await Outcome(async () =>
            call == "hello" ? (await client.HelloAsync()).State : await client.UploadSupportBundleAsync("org")));
    }

    // The broker is pinned to its open image: one that has barely run, whose image changed under
    // the pin, or that exited during the check is not trusted.
    [Theory]
    [InlineData(1_000_000UL, false, false, true)]
    [InlineData(999_999UL, false, false, false)]
    [InlineData(1_000_000UL, true, false, false)]
    [InlineData(1_000_000UL, false, true, false)]
    public async Task PinnedBrokerIsTrustedOnlyAsItsRunningImage(ulong cycles, bool swapped, bool exited, bool trusted)
    {
        // GetTempFileName creates both files. The first stays empty and the second gets other
        // content, so the two images differ.
        string first = Path.GetTempFileName(), second = Path.GetTempFileName();
        File.WriteAllText(second, "another image");
        try
        {
            // Rows: 1 000 000 cycles is enough to trust and 999 999 is not. swapped makes the
            // second image-path read return the other file, and exited makes the process report
            // that it exited during the check.
            var probe = new FakeProcess(cycles, exited, first, swapped ? second : first);
            using var pipe = new NamedPipeClientStream("unused");
            // ValidateAsync gets a pipe that is never connected. The probe answers for it with
            // process 4242 and hands back itself as that process.
            var result = await BrokerTrust.ValidateAsync(pipe,
                new BrokerTrustPolicy(false, TimeSpan.FromSeconds(5), (_, _, _) => SignatureVerificationResult.Trusted) { ProcessProbe = probe },
                CancellationToken.None);
            Assert.Equal(trusted, result == BrokerTrustResult.Trusted);
        }
        finally { File.Delete(first); File.Delete(second); }
    }

    // Only a missing pipe launches Desktop, once; then connecting is retried until it answers.
    [Theory]
    [InlineData("", "true", "app_not_installed")]
    [InlineData("/opt/desktop", "false", "broker_unavailable")]
    [InlineData("/opt/desktop", "throw", "app_launch_failed")]
    [InlineData("/opt/desktop", "true", "answered")]
    public async Task LaunchRetryLaunchesOnceAfterAMissingPipe(string exe, string launch, string outcome)
    {
        int connects = 0, launches = 0;
        // Connecting fails with a missing pipe twice and answers on the third call.
        Task<string> Connect() => ++connects < 3
            ? Task.FromException<string>(new BrokerPipeNotFoundException("absent", new IOException()))
            : Task.FromResult("answered");
        // Launch counts its calls, then returns true, returns false or throws IOException,
        // depending on the row.
        bool Launch(string _) { launches++; return launch == "throw" ? throw new IOException() : launch == "true"; }

        Assert.Equal(outcome, await Outcome(() => DesktopLaunchRetry.ConnectAsync(Connect, exe, Launch, CancellationToken.None)));
        // An empty executable path means Desktop is not installed, so no launch is tried.
        // Otherwise exactly one launch happens: false gives broker_unavailable, a throw gives
        // app_launch_failed, and true lets the retries reach the third connect.
        Assert.Equal(exe == "" ? 0 : 1, launches);
    }

    /// <summary>
    /// CN must be a whole part of the subject. "CN = Signer Name " is trimmed. In "OU=CN", CN is
    /// only a value, and in "OU=XCN=…" it sits inside another part, so neither gives a name.
    /// </summary>
    [Theory]
    [InlineData("CN=Valtalix Inc, O=Valtalix Inc, C=US", "Valtalix Inc")]
    [InlineData("O=Org, CN = Signer Name , C=US", "Signer Name")]
    [InlineData("O=Valtalix Inc, OU=CN", null)]
    [InlineData("OU=XCN=Valtalix Inc", null)]
    public void CommonNameIsTheFirstWholeCnPart(string subject, string? name) =>
        Assert.Equal(name, Authenticode.ExactCommonName(subject));

    // A check that never answers is TimedOut (its worker is cancelled), apart from a rejection.
    [Theory]
    [InlineData("pass", SignatureVerificationResult.Valid)]
    [InlineData("throw", SignatureVerificationResult.Invalid)]
    [InlineData("hang", SignatureVerificationResult.TimedOut)]
    public void DeadlineKeepsTimeoutApartFromRejection(string verify, SignatureVerificationResult expected) =>
        Assert.Equal(expected, Authenticode.RunWithDeadline(token => verify switch
        {
            "pass" => true,
            "throw" => throw new InvalidOperationException(),
            _ => !token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)),
        }, TimeSpan.FromMilliseconds(200)));

    // Bad options fail at construction; the TTL bounds are 0 and 3600, a zero cache age is "off".
    [Theory]
    [InlineData(" ", 5, 0, 300, false)]
    [InlineData("p", 0, 0, 300, false)]
    [InlineData("p", 5, -1, 300, false)]
    [InlineData("p", 5, 0, 3601, false)]
    [InlineData("p", 5, 0, -1, false)]
    [InlineData("p", 5, 0, 3600, true)]
    public void OptionsAreCheckedAtConstruction(string product, int connectSeconds, int cacheSeconds, int minTtl, bool valid)
    {
        // Rejected: a blank product, a zero connect timeout, a negative cache age, and a minimum
        // TTL of 3601 or -1. Accepted: 3600 with a cache age of 0. Record.Exception returns the
        // exception, or null when construction succeeds.
        var error = Record.Exception(() => new ValtalixDesktopClient(new ValtalixDesktopClientOptions
        {
            Product = product, ProductVersion = "1", ExtensionId = "e", ExtensionVersion = "1",
            ConnectTimeout = TimeSpan.FromSeconds(connectSeconds), TrustCacheMaxAge = TimeSpan.FromSeconds(cacheSeconds),
            MinimumTokenTtlSeconds = minTtl,
        }));
        Assert.Equal(valid, error is null);
        // Any ArgumentException subclass passes, such as ArgumentOutOfRangeException.
        if (!valid) Assert.IsAssignableFrom<ArgumentException>(error);
    }

    /// <summary>The result, or the code of the ValtalixDesktopException thrown instead.</summary>
    private static async Task<string> Outcome(Func<Task<string>> call)
    {
        // Only ValtalixDesktopException is turned into its code. Any other exception fails the
        // test.
        try { return await call(); }
        catch (ValtalixDesktopException exception) { return exception.Code; }
    }

    /// <summary>A process probe that answers for one held-open process reading the given image paths in turn.</summary>
    private sealed class FakeProcess(ulong cycles, bool exited, params string[] paths) : IBrokerProcessProbe, IBrokerProcess
    {
        /// <summary>
        /// _reads advances on each ImagePath call, so the first call returns paths[0] and the
        /// second returns paths[1].
        /// </summary>
        private int _reads;
        public uint? ServerProcessId(NamedPipeClientStream pipe) => 4242;
        /// <summary>
        /// Open returns the probe itself, so one object answers both as the probe and as the opened
        /// process.
        /// </summary>
        public IBrokerProcess? Open(uint processId) => this;
        public long? StartTimeUtcTicks() => 1;
        public string? ImagePath() => paths[_reads++];
        public ulong? CycleTime() => cycles;
        /// <summary>
        /// exited decides whether the process reports an exit within the given time.
        /// </summary>
        public bool ExitsWithin(TimeSpan timeout) => exited;
        public void Dispose() { }
    }

    /// <summary>A broker image in a temp file, checked by a counting verifier on a test clock.</summary>
    private sealed class TrustImage : IDisposable
    {
        /// <summary>
        /// A Guid per instance, passed as instance, so this image's grants never share a key with
        /// another TrustImage in the static cache.
        /// </summary>
        private readonly string _instance = Guid.NewGuid().ToString();

        /// <summary>
        /// The Path initializer has already run when the constructor body writes "broker v1",
        /// because property initializers run before the body.
        /// </summary>
        public TrustImage() => File.WriteAllText(Path, "broker v1");

        public string Path { get; } = System.IO.Path.GetTempFileName();

        /// <summary>
        /// The clock the policy reads. Tests move it forward to age a grant.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public SignatureVerificationResult Answer { get; set; } = SignatureVerificationResult.Trusted;

        /// <summary>
        /// How many times the verifier actually ran, which is once per cache miss.
        /// </summary>
        public int Calls { get; private set; }

        /// <summary>
        /// Built from the path, the publisher, this instance and the file identity read now.
        /// Rewriting the file changes the last part.
        /// </summary>
        public string Key => BrokerTrustCache.Key(Path, BrokerTrust.Publisher, _instance, BrokerFileIdentity.TryRead(Path));

        /// <summary>
        /// Each call builds a policy with a 5-minute maximum cache age on the test clock. The
        /// verifier counts its calls and returns Answer.
        /// </summary>
        public BrokerTrustResult Verify() => BrokerTrust.Verify(
            Path,
            new BrokerTrustPolicy(false, TimeSpan.FromSeconds(5), (_, _, _) => { Calls++; return Answer; })
            {
                TrustCacheMaxAge = TimeSpan.FromMinutes(5),
                Clock = () => Now,
            },
            instance: _instance);

        /// <summary>
        /// Deletes the image file. Grants left in the cache stay under this instance's unique key.
        /// </summary>
        public void Dispose() => File.Delete(Path);
    }

    /// <summary>
    /// A broker on a temporary socket: per connection it reads one request line and writes the
    /// reply the test computes from it (null: close without replying). With dropFirst, the first
    /// connection is closed before anything is read.
    /// </summary>
    private sealed class TestBroker : IAsyncDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("vtx-broker-");
        private readonly CancellationTokenSource _stop = new();
        private readonly Func<JsonElement, string?> _reply;
        private readonly bool _dropFirst;
        private readonly Task _loop;
        /// <summary>
        /// The server instance waiting for the next connection. LoopAsync replaces it after each
        /// accept.
        /// </summary>
        private NamedPipeServerStream _listening;
        /// <summary>
        /// Written with Interlocked and read with Volatile because connections are accepted and
        /// served on pool threads.
        /// </summary>
        private int _connections;

        public TestBroker(Func<JsonElement, string?> reply, bool dropFirst = false)
        {
            _reply = reply;
            _dropFirst = dropFirst;
            // The first instance is created before the loop starts, so the socket exists by the
            // time the constructor returns and a client can connect at once.
            _listening = Listen();
            _loop = Task.Run(LoopAsync);
        }

        public string Pipe => Path.Combine(_folder.FullName, "broker.sock");

        public ConcurrentQueue<JsonElement> Requests { get; } = new();

        public int Connections => Volatile.Read(ref _connections);

        public ManualResetEventSlim FirstDropped { get; } = new();

        /// <summary>
        /// MaxAllowedServerInstances lets a new instance listen while earlier connections are still
        /// being served. CurrentUserOnly admits only clients of the same user.
        /// </summary>
        private NamedPipeServerStream Listen() => new(Pipe, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        private async Task LoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await _listening.WaitForConnectionAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    // DisposeAsync cancels this wait, which ends the loop.
                    return;
                }

                var connected = _listening;
                // Off Windows, closing the last instance removes the socket: open the next first.
                _listening = Listen();
                // Connections are numbered from 1 in accept order and each is served on its own
                // task, so a slow reply never holds up the next accept.
                var number = Interlocked.Increment(ref _connections);
                _ = Task.Run(() => ServeAsync(connected, number));
            }
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, int number)
        {
            // Disposes the pipe on every return, which closes the connection whether or not a
            // reply was written.
            await using var _ = pipe;
            if (_dropFirst && number == 1)
            {
                // The pipe is disposed before FirstDropped is set, so a waiter on the signal knows
                // the connection is already closed.
                pipe.Dispose();
                FirstDropped.Set();
                return;
            }

            // leaveOpen stops the reader's disposal from closing the pipe before the reply is
            // written.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            var line = await reader.ReadLineAsync();
            // End of stream with no line means the client left without a request, and nothing is
            // recorded.
            if (line is null) return;
            // Clone lets the element outlive its JsonDocument.
            var request = JsonDocument.Parse(line).RootElement.Clone();
            Requests.Enqueue(request);
            // A null reply closes the connection without answering.
            if (_reply(request) is not { } reply) return;
            // Replies end with a newline, one JSON line per reply.
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
            await pipe.FlushAsync();
        }

        public async ValueTask DisposeAsync()
        {
            // The order is: stop accepting, wait for the loop to end, dispose the last listening
            // instance, then delete the folder.
            _stop.Cancel();
            await _loop;
            await _listening.DisposeAsync();
            _folder.Delete(recursive: true);
        }
    }
}
