/*
 * Tests for the desktop login pieces: the central login client, the device wait, the first-admin
 * password change, the question client, launch-manifest checks, the server address policy, and the
 * pipe handoff to a work app. ReplyHandler replaces the network: it records each request body and
 * builds each reply from the request, so a test can both script answers and inspect what was sent.
 * Each test instance gets its own temp folder, created in the constructor and deleted in Dispose,
 * for databases, caches and manifests. The second class swaps the static ServerHttp.CurrentHandle
 * hook and restores it in a finally block.
 */
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Security.Tests;

/// <summary>Answers each request from the request itself, so a test sees what was sent.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, string, HttpResponseMessage> reply) : HttpMessageHandler
{
    /// <summary>
    /// Request bodies in the order they were sent, so a test reads the first call as Bodies[0].
    /// </summary>
    public List<string> Bodies { get; } = [];

    /// <summary>
    /// The body is read before reply runs, so a reply can choose its answer from the content, as
    /// the login test does by refusing bodies that contain one identifier.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request with no content is recorded as an empty string, which keeps Bodies one entry
        // per request.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Bodies.Add(body);
        return reply(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Every send goes to the handler, so the reserved .invalid host is never resolved; it only
    /// gives relative request paths a base to resolve against.
    /// </summary>
    public static HttpClient Client(ReplyHandler handler) => new(handler) { BaseAddress = new Uri("https://central.invalid/") };
}

/// <summary>The common login (B2) and what it rests on: the central login client, the first admin and the temporary password, the question client (B11), the launch rules (B5), the server address, and a work app's side of the handoff (W34).</summary>
public sealed class WpfLoginTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps each test's files apart, because xUnit builds a new instance
    /// for every test.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "wpf-login-" + Guid.NewGuid().ToString("N"));

    public WpfLoginTests() => Directory.CreateDirectory(temp);

    /// <summary>
    /// Recursive delete also removes the databases, caches and manifests the tests leave behind.
    /// </summary>
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// A successful central login reply with new random ids on each call; appCode and expires can
    /// be varied to get replies the client must refuse, such as an unknown app or a session already
    /// expired.
    /// </summary>
    private static string SessionJson(string appCode = "project-management", string expires = "2099-01-01T00:00:00Z") =>
        $$"""
        {"sessionHandle":"h-1","tenantId":"{{Guid.NewGuid()}}","userId":"{{Guid.NewGuid()}}","deviceId":"{{Guid.NewGuid()}}",
         "sessionGeneration":1,"deviceGeneration":1,"expiresAtUtc":"{{expires}}","authorizedAppCode":"{{appCode}}","deviceProof":"p",
         "organizationCode":"NW-1","dataFolder":"\\\\nas\\ixvofen","isUserAdmin":true,
         "nasCredential":{"server":"\\\\nas","user":"ixv","password":"secret","updatedAt":"2026-12-01"} }
        """;

    [Fact]
    public async Task B2_CentralLoginSendsTheDeviceAndGivesTheSessionAndNasCredential()
    {
        // Any body containing the second identifier gets 401, and every other body gets a valid
        // session, so one client can be driven through success and refusal in turn.
        var handler = new ReplyHandler((_, body) => body.Contains("hana@") ? ReplyHandler.Json(HttpStatusCode.Unauthorized, "{}") : ReplyHandler.Json(HttpStatusCode.OK, SessionJson()));
        var client = new CentralDesktopLoginClient(ReplyHandler.Client(handler));

        var session = await client.LoginAsync(null, "taro@example.com", "Passw0rdXyz", "", CancellationToken.None);

        Assert.NotNull(session);
        Assert.Equal("NW-1", session.OrganizationCode);
        // The first request body must carry the identifier, this machine's name as pcName, and a
        // device object.
        using var sent = JsonDocument.Parse(handler.Bodies[0]);
        Assert.Equal("taro@example.com", sent.RootElement.GetProperty("identifier").GetString());
        Assert.Equal(Environment.MachineName, sent.RootElement.GetProperty("pcName").GetString());
        Assert.True(sent.RootElement.TryGetProperty("device", out _));
        // The credential can be taken once only: the second take returns null, and the escrow then
        // knows the updatedAt value from the reply.
        using var nas = client.TakeNasCredential();
        Assert.Equal("ixv", nas!.User);
        Assert.Null(client.TakeNasCredential());
        Assert.Equal("2026-12-01", NasEscrow.KnownUpdatedAt());
        // A refused login leaves no earlier, untaken credential to take.
        await client.LoginAsync(null, "taro@example.com", "Passw0rdXyz", "", CancellationToken.None);
        Assert.Null(await client.LoginAsync(null, "hana@example.com", "Passw0rdXyz", "", CancellationToken.None));
        Assert.Null(client.TakeNasCredential());
    }

    [Fact]
    public async Task CentralLoginRefusalsWaitTokenCompanyChoiceAndNoAnswer()
    {
        var wait = new string('a', 64);
        // One reply is dequeued per Login call, so the order of the asserts below must match the
        // order of this queue.
        var replies = new Queue<HttpResponseMessage>(
        [
            ReplyHandler.Json(HttpStatusCode.Unauthorized, $$"""{"code":"DEVICE_NOT_APPROVED","waitToken":"{{wait}}"}"""),
            ReplyHandler.Json(HttpStatusCode.Unauthorized, """{"code":"SOMETHING_ELSE"}"""),
            ReplyHandler.Json(HttpStatusCode.Conflict, """{"code":"COMPANY_CHOICE_REQUIRED","companies":[{"organizationCode":"A1","name":""},{"organizationCode":"B2","name":"B社"},{"organizationCode":"","name":"x"}]}"""),
            ReplyHandler.Json(HttpStatusCode.OK, SessionJson(appCode: "unknown-app")),
            ReplyHandler.Json(HttpStatusCode.OK, SessionJson(expires: "2000-01-01T00:00:00Z")),
            ReplyHandler.Json(HttpStatusCode.ServiceUnavailable, "{}"),
        ]);
        var client = new CentralDesktopLoginClient(ReplyHandler.Client(new ReplyHandler((_, _) => replies.Dequeue())));
        Task<CentralSessionContext?> Login() => client.LoginAsync("NW-1", "taro@example.com", "Passw0rdXyz", "", CancellationToken.None);

        // A device-not-approved refusal keeps both the refusal code and the 64-character wait
        // token for the later device wait.
        Assert.Null(await Login());
        Assert.Equal(("DEVICE_NOT_APPROVED", wait), (client.LastRefusal, client.LastWaitToken));
        // An unlisted refusal code leaves both LastRefusal and LastWaitToken null, which clears
        // the values from the previous call.
        Assert.Null(await Login());
        Assert.Equal((null, null), (client.LastRefusal, client.LastWaitToken));
        Assert.Null(await Login());
        // Worked case: of three companies, the one with an empty organizationCode is dropped, and
        // the one with an empty name shows its code, giving A1 and the second company's name.
        Assert.Equal(["A1", "B社"], client.LastCompanyChoices!.Select(c => c.Name));
        // A session for an app the entrance does not know, or an expired one, is not taken.
        Assert.Null(await Login());
        Assert.Null(await Login());
        // LastCompanyChoices is cleared again by a later login that is not a company choice.
        Assert.Null(client.LastCompanyChoices);
        // A 5xx is no answer: it throws like a lost connection, and only then does the login window check on this PC;
        // every answer above (an unlisted code too) is a refusal that it shows.
        await Assert.ThrowsAsync<HttpRequestException>(Login);
        // Invalid input is not sent at all.
        Assert.Null(await client.LoginAsync(null, " ", "x", "", CancellationToken.None));
    }

    [Fact]
    public async Task DeviceWaitReadsTheStatusAndTurnsFailuresIntoUnknownOrNull()
    {
        // The queue holds functions, so the last entry throws inside SendAsync, where the client
        // sees it as a failed request.
        var replies = new Queue<Func<HttpResponseMessage>>(
        [
            () => ReplyHandler.Json(HttpStatusCode.OK, """{"status":"approved"}"""),
            () => ReplyHandler.Json(HttpStatusCode.OK, """{"status":"later"}"""),
            () => ReplyHandler.Json(HttpStatusCode.Gone, """{"code":"EXPIRED"}"""),
            () => throw new HttpRequestException("offline"),
        ]);
        var client = new CentralDesktopLoginClient(ReplyHandler.Client(new ReplyHandler((_, _) => replies.Dequeue()())));

        // A known status is returned as is, an unrecognized one ("later") becomes "unknown", a 410
        // becomes null, and a thrown HttpRequestException becomes "unknown".
        Assert.Equal("approved", await client.DeviceWaitAsync("t", CancellationToken.None));
        Assert.Equal("unknown", await client.DeviceWaitAsync("t", CancellationToken.None));
        Assert.Null(await client.DeviceWaitAsync("t", CancellationToken.None));
        Assert.Equal("unknown", await client.DeviceWaitAsync("t", CancellationToken.None));
    }

    [Fact]
    public async Task B2_TheFirstAdminIsProvisionedAndItsTemporaryPasswordMustBeChangedInTheLedger()
    {
        var db = new AuthDatabase(temp);
        // The tables must exist before the provisioner and repositories use the database.
        db.Initialize();
        Assert.True(new InitialAdminProvisioner(db).Provision("boss@example.com", "社長", "Temporary123").Success);
        // The offline cache gets the real UTC clock and identity byte transforms, so the test
        // needs nothing platform-specific to run it.
        var login = new StoredLoginService(db, null, new OfflineLoginCache(Path.Combine(temp, "cache.dat"), () => DateTime.UtcNow, b => b, b => b));
        // The temporary password logs in, but the user is still marked as having to change it.
        Assert.Equal(LoginResult.Success, login.LoginOfflineAware("boss@example.com", "Temporary123").PublicResult);
        var users = new UserRepository(db);
        Assert.True(users.Find("boss@example.com")!.MustChangePassword);

        // Without a central session the change is checked and made in the ledger, which clears the flag.
        Task<string?> Change(string current, string fresh, string again) => ChangeOwnPassword.ChangeAsync(db, "boss@example.com", current, fresh, again, null);
        // A wrong current password returns this exact message instead of throwing.
        Assert.Equal("今のパスワードが違います。", await Change("Wrong0000XY", "NewSecret123", "NewSecret123"));
        // A confirmation that does not match and a new password that is too short each return an
        // error text, and neither attempt clears the flag.
        Assert.NotNull(await Change("Temporary123", "NewSecret123", "NewSecret124"));
        Assert.NotNull(await Change("Temporary123", "short", "short"));
        Assert.True(users.Find("boss@example.com")!.MustChangePassword);
        // Null means success; the flag is cleared, and a plain Login then accepts the new
        // password.
        Assert.Null(await Change("Temporary123", "NewSecret123", "NewSecret123"));
        Assert.False(users.Find("boss@example.com")!.MustChangePassword);
        Assert.Equal(LoginResult.Success, login.Login("boss@example.com", "NewSecret123").PublicResult);
    }

    /// <summary>
    /// A central session that expires one hour from now and is authorized only for the given app
    /// codes; the gate test checks it two hours ahead to get an expired session.
    /// </summary>
    private static CentralSessionContext Central(params string[] codes) =>
        new("h", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, DateTimeOffset.UtcNow.AddHours(1),
            DeviceProof: "p", AuthorizedAppCodes: codes);

    [Fact]
    public async Task B11_QuestionClientSendsWithTheSessionAndDescribesTheReply()
    {
        // Five scripted replies, consumed one per Send: success, 403, 429 with a body that is not
        // JSON, 400 with a message, and a lost connection.
        var replies = new Queue<Func<HttpResponseMessage>>(
        [
            () => ReplyHandler.Json(HttpStatusCode.OK, """{"message":"受け付けました"}"""),
            () => ReplyHandler.Json(HttpStatusCode.Forbidden, "{}"),
            () => ReplyHandler.Json(HttpStatusCode.TooManyRequests, "not json"),
            () => ReplyHandler.Json(HttpStatusCode.BadRequest, """{"message":"本文が長すぎます"}"""),
            () => throw new HttpRequestException("offline"),
        ]);
        var handler = new ReplyHandler((_, _) => replies.Dequeue()());
        var session = Central("project-management");
        var client = new QuestionClient(ReplyHandler.Client(handler), session);
        // Every Send reuses operation id op-1, the same id the OccurredFor check below relies on.
        Task<(bool ok, string message)> Send() => client.SendAsync("op-1", "BrilevioLoginWindow", "ログイン", "質問", "入れません", null, [], CancellationToken.None);

        Assert.Equal((true, "受け付けました"), await Send());
        // The first body carries the session handle from Central and the question text.
        using (var sent = JsonDocument.Parse(handler.Bodies[0]))
        {
            Assert.Equal("h", sent.RootElement.GetProperty("sessionHandle").GetString());
            Assert.Equal("入れません", sent.RootElement.GetProperty("bodyText").GetString());
        }
        // A 403 is answered with a text telling the user to log in again.
        Assert.Contains("ログインし直して", (await Send()).message);
        // A 429 gives the fixed TooManyText even though its body cannot be parsed.
        Assert.Equal((false, QuestionClient.TooManyText), await Send());
        // The server's message is passed through on a 400, and a thrown connection error is turned
        // into a fixed retry text, not an exception.
        Assert.Equal((false, "本文が長すぎます"), await Send());
        Assert.Equal((false, "送れませんでした。もう一度［送る］を押してください。"), await Send());
        // A retry of the same operation keeps its first time.
        Assert.Equal(QuestionClient.OccurredFor("op-1"), QuestionClient.OccurredFor("op-1"));
    }

    /// <summary>
    /// Writes a manifest under temp/apps with one entry per app; the parameters let each case break
    /// one thing, such as the diagnostic hash or path, the release profile, or the presence of the
    /// partner entry.
    /// </summary>
    private string WriteManifest(string diagnosticHash, string diagnosticPath = "diag/BrilevioPcDiagnostic.exe", string profile = "default", bool withPartner = true)
    {
        var root = Path.Combine(temp, "apps");
        Directory.CreateDirectory(root);
        var h = new string('0', 64);
        var apps = new List<AppManifestEntry>
        {
            new("brilevio.progressboard", "pm/pm.exe", h, 3, "LandeRiaHandoffReceiverV3"),
            new("brilevio.customer-mail-ai", "mail/mail.exe", h, 2, "LandeRiaHandoffReceiverV2"),
            new("brilevio.pc-diagnostic", diagnosticPath, diagnosticHash, 2, "LandeRiaHandoffReceiverV2"),
        };
        // Without the partner entry the manifest has three apps, which Load rejects as
        // manifest-apps-invalid.
        if (withPartner) apps.Add(new("brilevio.partnerboard", "pb/pb.exe", h, 2, "LandeRiaHandoffReceiverV2"));
        File.WriteAllText(Path.Combine(root, "brilevio-app-manifest.json"),
            JsonSerializer.Serialize(new { contractVersion = 3, releaseProfile = profile, apps }));
        return root;
    }

    [Fact]
    public void B5_ManifestTargetIsTheMarkedExeWithItsHashAndTheGateAsksBothSides()
    {
        // The diagnostic entry points at a copy of this assembly and stores its real hash, so
        // ValidateTarget finds a matching file at the expected path.
        var exe = typeof(ZALRATEC.PcDiagnostic.BrilevioHandoffMarker).Assembly.Location;
        var root = WriteManifest(AuthenticatedAppLauncher.BinaryHash(exe));
        Directory.CreateDirectory(Path.Combine(root, "diag"));
        File.Copy(exe, Path.Combine(root, "diag", "BrilevioPcDiagnostic.exe"));

        var manifest = AppLaunchManifest.Load(root);
        var target = manifest.ValidateTarget(root, "brilevio.pc-diagnostic");

        Assert.Equal(Path.Combine(root, "diag", "BrilevioPcDiagnostic.exe"), target.ExecutablePath);
        Assert.True(manifest.UsesHandoff("brilevio.pc-diagnostic"));
        // The gate needs the first flag set; with a session it also needs the app's code listed
        // (pc-diagnostic matches brilevio.pc-diagnostic) and a check time before the one-hour
        // expiry.
        Assert.True(AppLaunchGate.CanAttempt(true, null, "brilevio.pc-diagnostic", DateTimeOffset.UtcNow));
        Assert.False(AppLaunchGate.CanAttempt(false, null, "brilevio.pc-diagnostic", DateTimeOffset.UtcNow));
        Assert.True(AppLaunchGate.CanAttempt(true, Central("pc-diagnostic"), "brilevio.pc-diagnostic", DateTimeOffset.UtcNow));
        Assert.False(AppLaunchGate.CanAttempt(true, Central("project-management"), "brilevio.pc-diagnostic", DateTimeOffset.UtcNow));
        Assert.False(AppLaunchGate.CanAttempt(true, Central("pc-diagnostic"), "brilevio.pc-diagnostic", DateTimeOffset.UtcNow.AddHours(2)));
    }

    [Theory]
    [InlineData("hash", "consumer-binary-hash-mismatch")]
    [InlineData("missing", "consumer-assembly-missing")]
    [InlineData("escape", "path-escape")]
    [InlineData("profile", "manifest-profile-invalid")]
    [InlineData("apps", "manifest-apps-invalid")]
    public void ManifestRefusesWhatItCannotVouchFor(string fault, string reason)
    {
        var exe = typeof(ZALRATEC.PcDiagnostic.BrilevioHandoffMarker).Assembly.Location;
        // Each case changes one input: a hash of all ones, a path that leaves the root, another
        // profile, or the partner entry left out, while "missing" skips copying the executable.
        var root = WriteManifest(fault == "hash" ? new string('1', 64) : AuthenticatedAppLauncher.BinaryHash(exe),
            diagnosticPath: fault == "escape" ? "../diag.exe" : "diag/BrilevioPcDiagnostic.exe",
            profile: fault == "profile" ? "other" : "default", withPartner: fault != "apps");
        Directory.CreateDirectory(Path.Combine(root, "diag"));
        if (fault != "missing") File.Copy(exe, Path.Combine(root, "diag", "BrilevioPcDiagnostic.exe"));

        // The refusal comes as an InvalidDataException whose message is the reason code the case
        // expects.
        var error = Assert.Throws<InvalidDataException>(() => AppLaunchManifest.Load(root).ValidateTarget(root, "brilevio.pc-diagnostic"));
        Assert.Equal(reason, error.Message);
    }

    [Theory]
    [InlineData("https://central.example.com", null, "https://central.example.com/")]
    [InlineData("http://127.0.0.1:5080", "local-pilot", "http://127.0.0.1:5080/")]
    [InlineData("http://central.example.com", null, "BRILEVIO_SERVER_RELEASE_HTTPS_REQUIRED")]
    [InlineData("http://central.example.com", "local-pilot", "BRILEVIO_SERVER_LOCAL_PILOT_DENIED")]
    [InlineData("https://central.example.com/api?x=1", null, "BRILEVIO_SERVER_ENDPOINT_INVALID")]
    public void ServerAddressIsHttpsOrALocalPilotOnLoopback(string? value, string? profile, string expected)
    {
        // Accepted addresses come back as a Uri with a trailing slash; http is allowed only on
        // loopback under local-pilot, and an address with a path and query is refused.
        string Resolve() => ServerEndpointPolicy.Resolve(value, profile).ToString();
        if (expected.StartsWith("BRILEVIO_", StringComparison.Ordinal))
            Assert.Equal(expected, Assert.Throws<InvalidOperationException>(Resolve).Message);
        else
            Assert.Equal(expected, Resolve());
    }

    /// <summary>Serves one envelope on the pipe the broker would use for this process, as AuthenticatedAppLauncher does.</summary>
    private static async Task<ResolvedLogin?> ResolveWithEnvelope(string folder, Func<IssuedAuthSession, HandoffEnvelope> envelope, IssuedAuthSession session, string appId = "brilevio.pc-diagnostic")
    {
        // A new request id per call gives each handoff its own pipe name, so calls in one process
        // cannot collide.
        var request = Guid.NewGuid().ToString("N");
        // The pipe name comes from this process id and the request id, the same pair passed to the
        // resolver in its arguments, and the server accepts a single connection.
        using var server = new NamedPipeServerStream(AuthenticatedAppLauncher.PipeName(Environment.ProcessId, request), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The server writes one serialized envelope and disconnects, so the resolver reads a
        // complete message and then the end of the stream.
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            await JsonSerializer.SerializeAsync(server, envelope(session));
            server.Disconnect();
        });
        // The arguments imitate the launcher's command line: the parent marker, the parent pid,
        // the request marker and the request id, with a ten-second limit.
        var resolved = await Task.Run(() => HandoffLoginResolver.Resolve(
            [AuthenticatedAppLauncher.ParentArg, Environment.ProcessId.ToString(), AuthenticatedAppLauncher.RequestArg, request],
            appId, folder, TimeSpan.FromSeconds(10)));
        // Awaiting the server task surfaces its errors and ends its work before the pipe is
        // disposed.
        await serve;
        return resolved;
    }

    [Fact]
    public async Task W34_WorkAppTakesTheHandoffOnlyForItselfItsBinaryAndALiveSession()
    {
        var db = new AuthDatabase(temp);
        db.Initialize();
        var id = new UserRepository(db).Add("taro@example.com", "太郎", UserRole.User, "Passw0rdXyz").Id;
        var authority = new SqliteAuthSessionAuthority(db);
        // The hash of the running test host, which the resolver must find in the envelope to
        // accept it.
        var ownHash = AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath!);
        // A valid envelope names this process, the diagnostic app, the current time, this binary's
        // hash and version 2; each refused case below changes one field.
        HandoffEnvelope Envelope(IssuedAuthSession s, string app = "brilevio.pc-diagnostic", string? hash = null) =>
            new(s.Handle, s.UserId, s.Generation, Environment.ProcessId, app, DateTime.UtcNow, hash ?? ownHash, 2);

        var session = authority.Issue(id, "brilevio.pc-diagnostic", TimeSpan.FromHours(1));
        var login = await ResolveWithEnvelope(temp, s => Envelope(s), session);
        Assert.Equal("taro@example.com", login!.User.UserName);
        Assert.True(login.IsStillAuthorized("brilevio.pc-diagnostic"));

        // The wrong app, a wrong binary hash and an issue time five minutes old are each refused
        // with null.
        Assert.Null(await ResolveWithEnvelope(temp, s => Envelope(s, app: "brilevio.progressboard"), session));
        Assert.Null(await ResolveWithEnvelope(temp, s => Envelope(s, hash: new string('0', 64)), session));
        Assert.Null(await ResolveWithEnvelope(temp, s => Envelope(s) with { IssuedAtUtc = DateTime.UtcNow.AddMinutes(-5) }, session));
        // Revoking the session makes the login already resolved report that it is no longer
        // authorized, and a new handoff for it returns null.
        authority.Revoke(session.Handle);
        Assert.False(login.IsStillAuthorized("brilevio.pc-diagnostic"));
        Assert.Null(await ResolveWithEnvelope(temp, s => Envelope(s), session));
    }
}

/// <summary>The own password change (B7) with a central session: it reads BRILEVIO_SERVER_URL and the session handle.</summary>
[Collection(StaticHooksCollection.Name)]
public sealed class WpfLoginServerTests : IDisposable
{
    /// <summary>
    /// The folder is created in the field initializer because the class has no constructor; the
    /// collection keeps these tests from running in parallel with others that change the same
    /// static hooks.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpf-login-server-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(temp, true);

    [Fact]
    public async Task B7_WithACentralSessionThePasswordChangesOnTheServerFirstThenInTheLedger()
    {
        var db = new AuthDatabase(temp);
        db.Initialize();
        var users = new UserRepository(db);
        var id = users.Add("taro@example.com", "太郎", UserRole.User, "Passw0rdXyz").Id;
        // The server first refuses with a message and then accepts; the third change must never
        // reach it.
        var replies = new Queue<(int, string)>([(400, """{"message":"今のパスワードが違います。"}"""), (200, "{}")]);
        using var server = new LoopbackServer((_, _) => replies.Dequeue());
        // The static handle hook is saved so the finally block can restore it for other tests.
        var handle = ServerHttp.CurrentHandle;
        ServerHttp.CurrentHandle = () => "h-1";
        try
        {
            using (server.AsCentralServer())
            {
                // The client factory makes the change go to the server first, using the handle
                // from the hook.
                Task<string?> Change(string current, string fresh) => ChangeOwnPassword.ChangeAsync(db, "taro@example.com", current, fresh, fresh, () => ServerHttp.Create());
                // The server's refusal text is returned, and the stored hash still matches the old
                // password, so nothing was written locally.
                Assert.Equal("今のパスワードが違います。", await Change("Wrong0000XY", "NewSecret123"));
                Assert.True(PasswordHasher.Verify("Passw0rdXyz", users.FindById(id)!.PasswordHash, users.FindById(id)!.PasswordSalt));
                Assert.Null(await Change("Passw0rdXyz", "NewSecret123"));
                // A password that breaks the rule is not sent.
                Assert.NotNull(await Change("NewSecret123", "short"));
            }
            // After a success accepted by the server, the ledger holds the new password.
            var stored = users.FindById(id)!;
            Assert.True(PasswordHasher.Verify("NewSecret123", stored.PasswordHash, stored.PasswordSalt));
            // Only two requests arrived, which shows the too-short password was refused before
            // sending.
            Assert.Equal(2, server.Seen.Count);
            // Both calls are POSTs to the password endpoint with the handle as a bearer token.
            Assert.All(server.Seen, s => Assert.Equal(("POST /api/v3/me/password", "Bearer h-1"), (s.Call, s.Authorization)));
            using var sent = JsonDocument.Parse(server.Seen[1].Body);
            // The accepted request carried the current password and the new one.
            Assert.Equal(("Passw0rdXyz", "NewSecret123"), (sent.RootElement.GetProperty("currentPassword").GetString(), sent.RootElement.GetProperty("newPassword").GetString()));
        }
        finally { ServerHttp.CurrentHandle = handle; }
    }
}
