using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrilevioAppBroker;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Security.Tests;

/// <summary>Tests that swap static hooks or environment variables; run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StaticHooksCollection { public const string Name = "static-hooks"; }

/// <summary>Sets environment variables and puts the old values back on Dispose.</summary>
internal sealed class EnvScope : IDisposable
{
    private readonly List<(string Name, string? Old)> old = [];

    public EnvScope(params (string Name, string? Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            old.Add((name, Environment.GetEnvironmentVariable(name)));
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose() { foreach (var (name, value) in old) Environment.SetEnvironmentVariable(name, value); }
}

/// <summary>
/// A loopback HTTP server for product code that builds its own HttpClient from BRILEVIO_SERVER_URL
/// (so a ReplyHandler cannot be handed in). Answers each request from its method, path and body.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Func<string, string, (int Status, string Body)> reply;

    public List<(string Call, string? Authorization, string Body)> Seen { get; } = [];
    public Uri Address { get; }

    public LoopbackServer(Func<string, string, (int Status, string Body)> reply)
    {
        this.reply = reply;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var call = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
            lock (Seen) Seen.Add((call, context.Request.Headers["Authorization"], body));
            var (status, text) = reply(call, body);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>Points BRILEVIO_SERVER_URL at this server, as a local pilot.</summary>
    public EnvScope AsCentralServer() => new(("BRILEVIO_SERVER_URL", Address.ToString()), ("BRILEVIO_SERVER_PROFILE", "local-pilot"));

    public void Dispose() => listener.Close();
}

/// <summary>The broker program (004): start-up (B1), the staff menu (B3), the own AI usage line (B4) and installing project management (B6).</summary>
public sealed class BrokerTests : IDisposable
{
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "broker-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(temp, true);

    private static CentralSessionContext Central(DateTimeOffset expires, params string[] codes) =>
        new("h", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, expires, DeviceProof: "p", AuthorizedAppCodes: codes);

    [Fact]
    public void B1_TheFixtureAuthRootIsUsedOnlyUnderTempAndAClosedLoginEndsTheStart()
    {
        var root = Path.Combine(temp, "auth");
        Assert.Equal(root, Program.FixtureAuthRoot(["--fixture-auth-root", root]));
        // Without the flag, or with the flag and no value, the normal auth folder is used.
        Assert.Null(Program.FixtureAuthRoot([]));
        Assert.Null(Program.FixtureAuthRoot(["--fixture-auth-root"]));
        // A folder outside temp, or a sibling whose name only starts like temp, is refused outright.
        var sibling = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) + "2" + Path.DirectorySeparatorChar + "auth";
        foreach (var outside in new[] { sibling, Path.Combine(temp, "..", "..", "elsewhere") })
            Assert.Equal("fixture-auth-root-must-be-temp",
                Assert.Throws<InvalidOperationException>(() => Program.FixtureAuthRoot(["--fixture-auth-root", outside])).Message);

        // The login window gives null when closed: the start shuts down; a user goes on to the ledger there.
        Assert.True(Program.MustShutdownAfterLogin(null));
        var db = new AuthDatabase(root);
        db.Initialize();
        var user = new UserRepository(db).FindById(new UserRepository(db).Add("taro@example.com", "太郎", UserRole.User, "Passw0rdXyz").Id);
        Assert.False(Program.MustShutdownAfterLogin(user));
    }

    [Fact]
    public void B1_B5_TheBuiltManifestValidatesEveryMenuAppAgainstTheFilesPlacedBesideTheBroker()
    {
        // The broker's build places apps/, brilevio-app-manifest.json and バージョン.txt beside it; they reach this output as well.
        var root = AppContext.BaseDirectory;
        var manifest = AppLaunchManifest.Load(root);
        Assert.Equal(Program.MenuAppIds.Order(), manifest.Apps.Select(a => a.AppId).Order());
        // The marker, the hash and the executable of each, where the program looks first; every app takes the handoff.
        foreach (var id in Program.MenuAppIds)
        {
            manifest.ValidateTarget(root, id);
            Assert.True(manifest.UsesHandoff(id));
        }
        // The program's version is the placed file, in the server's shape.
        Assert.Equal(DesktopStatus.CommonLoginVersion(), AltaRo.BrilevioVersion.Current);
        Assert.Matches(@"^A\d{2}\.\d{4}\.A\d{4}$", AltaRo.BrilevioVersion.Current);
    }

    [Fact]
    public void B3_TheMenuListsAllowedAppsInMenuOrderAndALiveCentralListDecidesOverTheLocalOne()
    {
        var now = DateTimeOffset.UtcNow;
        bool Local(string id) => id is "brilevio.pc-diagnostic" or "brilevio.progressboard";

        Assert.Equal(["brilevio.progressboard", "brilevio.pc-diagnostic"], Program.VisibleAppIds(Local));
        Assert.Equal(["brilevio.customer-mail-ai"], Program.VisibleAppIds(Local, Central(now.AddHours(1), "customer-mail-ai"), now));
        // An expired central session shows nothing rather than falling back to the local rights.
        Assert.Empty(Program.VisibleAppIds(Local, Central(now.AddHours(1), "customer-mail-ai"), now.AddHours(2)));
        // A session without an app list leaves the decision to this PC.
        Assert.Equal(["brilevio.progressboard", "brilevio.pc-diagnostic"], Program.VisibleAppIds(Local, Central(now.AddHours(1)), now));
    }

    [Fact]
    public void B3_TheOnlyFreeAppsNoteNeedsAtLeastOneAppAndNoWorkApp()
    {
        Assert.False(Program.OnlyFreeApps([]));
        Assert.True(Program.OnlyFreeApps(["brilevio.pc-diagnostic"]));
        Assert.False(Program.OnlyFreeApps(["brilevio.pc-diagnostic", "brilevio.progressboard"]));
    }

    private static string Usage(string apps) =>
        $$"""{"today":1234,"thisMonth":56789,"total":1234567,"apps":[{{apps}}]}""";

    private static string App(string code, string daily, string monthly) =>
        $$"""{"appCode":"{{code}}","today":1,"thisMonth":2,"total":3,"dailyLimit":{{daily}},"monthlyLimit":{{monthly}}}""";

    [Fact]
    public async Task B4_TheOwnUsageLineAsksTheMeRouteAndShowsTheLimitOfTheOneLimitedApp()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var paths = new List<string>();
            var client = new TokenUsageClient(ReplyHandler.Client(new ReplyHandler((request, _) =>
            {
                paths.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
                return ReplyHandler.Json(HttpStatusCode.OK, Usage(App("customer-mail-ai", "5000", "null") + "," + App("project-management", "null", "null")));
            })));

            var usage = await client.OwnAsync();

            Assert.Equal(["GET /api/v3/me/token-usage"], paths);
            Assert.Equal("自分の AI 使用量：今日 1,234　今月 56,789　これまで 1,234,567（1 日の上限 5,000）", TokenUsageClient.OwnText(usage));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task OwnUsageIsHiddenOnAnyFailureAndALimitIsShownOnlyWhenOneAppHasOne()
    {
        var replies = new Queue<Func<HttpResponseMessage>>(
        [
            () => ReplyHandler.Json(HttpStatusCode.InternalServerError, "{}"),
            () => ReplyHandler.Json(HttpStatusCode.OK, "<html>"),
            () => throw new HttpRequestException("offline"),
            () => ReplyHandler.Json(HttpStatusCode.OK, Usage(App("a", "null", "900000"))),
            () => ReplyHandler.Json(HttpStatusCode.OK, Usage(App("a", "10", "null") + "," + App("b", "null", "20"))),
        ]);
        var client = new TokenUsageClient(ReplyHandler.Client(new ReplyHandler((_, _) => replies.Dequeue()())));

        Assert.Null(await client.OwnAsync());
        Assert.Null(await client.OwnAsync());
        Assert.Null(await client.OwnAsync());
        Assert.Equal("", TokenUsageClient.OwnText(null));
        // Only a monthly limit: that one is named.
        Assert.EndsWith("1 か月の上限 " + 900000.ToString("N0") + "）", TokenUsageClient.OwnText(await client.OwnAsync()));
        // Two limited apps: no limit is named, since it would be unclear which applies.
        Assert.DoesNotContain("上限", TokenUsageClient.OwnText(await client.OwnAsync()));
    }

    [Fact]
    public void B6_TheShareOffersANewerVersionThanTheInstalledOne()
    {
        var share = Path.Combine(temp, "share");
        var exe = Path.Combine(temp, "pm", "pm.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        Assert.Null(SharedUpdate.UpdateFolder(null!));
        Assert.Null(SharedUpdate.UpdateFolder(" "));
        Assert.Equal(Path.Combine(share, "更新"), SharedUpdate.UpdateFolder(share));
        // Nothing imported yet: nothing newer.
        Assert.Null(SharedUpdate.ShareVersion(share));
        Assert.False(SharedUpdate.HasNewerOnShare(share, exe));

        Directory.CreateDirectory(Path.Combine(share, "更新"));
        File.WriteAllText(Path.Combine(share, "更新", "ixvofen-project-management-setup.exe.version.txt"), "\uFEFFA03.0930.A0040 \r\nold line");
        Assert.Equal("A03.0930.A0040", SharedUpdate.ShareVersion(share));
        // An install without its version file counts as older.
        Assert.True(SharedUpdate.HasNewerOnShare(share, exe));
        File.WriteAllText(Path.Combine(temp, "pm", "バージョン.txt"), "A03.0930.A0035");
        Assert.True(SharedUpdate.HasNewerOnShare(share, exe));
        File.WriteAllText(Path.Combine(temp, "pm", "バージョン.txt"), "A03.0930.A0040");
        Assert.False(SharedUpdate.HasNewerOnShare(share, exe));
    }
}

/// <summary>Broker parts that read BRILEVIO_SERVER_URL or swap static hooks.</summary>
[Collection(StaticHooksCollection.Name)]
public sealed class BrokerServerTests
{
    [Fact]
    public async Task B6_TheServerVersionAndHashAreReadBesideTheProjectManagementSetup()
    {
        var hash = new string('a', 64);
        using var server = new LoopbackServer((call, _) => call switch
        {
            "GET /download/ixvofen-project-management-setup.exe.version.txt" => (200, "\uFEFFA03.0930.A0040\nrest"),
            "GET /download/ixvofen-project-management-setup.exe.sha256" => (200, hash + "  ixvofen-project-management-setup.exe\n"),
            _ => (404, ""),
        });
        using (server.AsCentralServer())
        {
            Assert.Equal(new Uri(server.Address, "download/ixvofen-project-management-setup.exe"), AppInstallPlaces.SetupUrl("brilevio.progressboard"));
            Assert.Null(AppInstallPlaces.SetupUrl("brilevio.partnerboard"));
            Assert.Equal("A03.0930.A0040", await SharedUpdate.ServerVersionAsync(CancellationToken.None));
            Assert.Equal(hash.ToUpperInvariant(), SharedUpdate.ServerSha256());
        }
        // Without a server address nothing is asked.
        using (new EnvScope(("BRILEVIO_SERVER_URL", null)))
        {
            Assert.Null(await SharedUpdate.ServerVersionAsync(CancellationToken.None));
            Assert.Null(SharedUpdate.ServerSha256());
        }
        Assert.Equal(2, server.Seen.Count);
    }

    [Fact]
    public async Task B8_TheOwnAiPromptLoadsWithTheAdminNoteAndSavesUnderTheSessionHandle()
    {
        var replies = new Queue<(int, string)>(
        [
            (200, """{"prompt":"丁寧な言葉で","adminEdited":"管理者が 3 月 1 日に直しました"}"""),
            (200, """{"message":"保存しました。次から効きます。"}"""),
            (400, """{"message":"1000 文字までです。"}"""),
            (500, "<html>"),
            (500, "{}"),
        ]);
        using var server = new LoopbackServer((_, _) => replies.Dequeue());
        var handle = ServerHttp.CurrentHandle;
        ServerHttp.CurrentHandle = () => "h-1";
        try
        {
            using (server.AsCentralServer())
            {
                Assert.Equal(("丁寧な言葉で", "管理者が 3 月 1 日に直しました"), await MyAiPrompt.LoadWithNoticeAsync(CancellationToken.None));
                Assert.Equal((true, "保存しました。次から効きます。"), await MyAiPrompt.SaveAsync("短く", CancellationToken.None));
                Assert.Equal((false, "1000 文字までです。"), await MyAiPrompt.SaveAsync("長い", CancellationToken.None));
                Assert.Equal((false, "保存できませんでした。もう一度お試しください。"), await MyAiPrompt.SaveAsync("x", CancellationToken.None));
                // A failed read gives no text, so the window keeps the box locked.
                Assert.Equal((null, null), await MyAiPrompt.LoadWithNoticeAsync(CancellationToken.None));
            }
            Assert.Equal(["GET /api/v3/me/ai-prompt", "POST /api/v3/me/ai-prompt"], server.Seen.Take(2).Select(s => s.Call));
            Assert.All(server.Seen, s => Assert.Equal("Bearer h-1", s.Authorization));
            Assert.Equal("短く", JsonDocument.Parse(server.Seen[1].Body).RootElement.GetProperty("prompt").GetString());

            using (new EnvScope(("BRILEVIO_SERVER_URL", null)))
            {
                Assert.Equal((null, null), await MyAiPrompt.LoadWithNoticeAsync(CancellationToken.None));
                Assert.False((await MyAiPrompt.SaveAsync("x", CancellationToken.None)).Ok);
            }
        }
        finally { ServerHttp.CurrentHandle = handle; }
    }
}
