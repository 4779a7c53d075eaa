/*
 * Drives the PC diagnostic's WPF-free pieces end to end: leftover recovery and the safe sample in
 * SafeSample, the readings and grade in PcReadout and PerformanceGrade, and the next-step text in
 * TrialGuidance. It also covers building, serializing, posting and describing a question in
 * BrilevioQuestionClient, accepting the broker's handoff envelope, and writing the done mark that
 * the broker's PcDiagnosticDone reads. Each test works inside its own temporary folder, which
 * Dispose deletes. Several cases compare against the LandeRia.Wpf types directly, so both sides of
 * the handoff and done-mark formats must keep agreeing.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ZALRATEC.PcDiagnostic;
using Wpf = LandeRia.Wpf;

namespace Security.Tests;

/// <summary>The PC diagnostic (001, net48) through its WPF-free classes.</summary>
public sealed class PcDiagnosticTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder. The
    /// recursive delete in Dispose also removes anything a failing test leaves behind.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("pcdiag-").FullName;
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// With these defaults nothing is unconfirmed (UnconfirmedCount is 0), and with a 250 ms sample
    /// the grade is A. Each parameter can be overridden so that a case changes one limit or flag at
    /// a time.
    /// </summary>
    private static PcReadout Pc(int cores = 8, long total = 16384, long available = 4096, long? free = 20480, string os = "Windows 11 (build 22631)", bool diag = true, bool apps = true)
        => new() { Os = os, Architecture = "64 bit OS", Cpu = "cpu", Memory = "mem", Disk = "disk", SampleStorage = "C:\\", DiagnosticSupported = diag, AppOsSupported = apps, LogicalCores = cores, TotalMemoryMiB = total, AvailableMemoryMiB = available, SampleDiskFreeMiB = free };

    /// <summary>
    /// Builds a completed sample ("完了") with only its elapsed time set, which is all the grade and
    /// guidance read in these cases.
    /// </summary>
    private static SampleResult Done(double ms = 100) => new() { Code = "完了", ElapsedMs = ms };

    /// <summary>
    /// Builds a folder shaped like a run the sample leaves behind: a GUID name in "N" form, an
    /// ASCII owner.txt holding the marker prefix plus that same GUID, and one extra file. Recovery
    /// deletes such a folder. Passing another marker makes the folder one that recovery must keep
    /// and count as unconfirmed.
    /// </summary>
    private string OwnedRun(string root, string? marker = null)
    {
        var id = Guid.NewGuid().ToString("N");
        var dir = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        File.WriteAllText(Path.Combine(dir, "owner.txt"), marker ?? "IXVOFEN-ZALRATEC-v1:" + id, Encoding.ASCII);
        File.WriteAllText(Path.Combine(dir, "sample.txt"), "x");
        return dir;
    }

    // ---- P1 start: recover leftovers, show readings, run the sample, show grade, guidance and the sample's lines
    [Fact]
    public void P1_StartRecoversLeftoversThenSampleGivesGradeGuidanceAndOwnLines()
    {
        var root = Path.Combine(temp, "root");
        var leftover = OwnedRun(root);
        // The message counts one recovered run and zero areas it could not confirm.
        Assert.StartsWith("前回のサンプル回収 1 件。確認できない領域 0 件", SafeSample.RecoverResidualRunsCore(root));
        Assert.False(Directory.Exists(leftover));
        var pc = Pc();
        Assert.Contains("サンプル判定: 未実施", pc.ToDisplay());
        // 1L << 30 bytes (1 GiB) of free space clears the 32 MiB preflight. With both flags false
        // the run completes and cleans up after itself.
        var sample = SafeSample.RunCore(CancellationToken.None, 1L << 30, false, false, root);
        // The readings are rendered with the sample result, so the pending "未実施" line must be
        // replaced by the grade and the guidance.
        var shown = pc.ToDisplay(false, sample) + "\n" + sample.ToDisplay();
        Assert.Equal("完了", sample.Code);
        Assert.Null(sample.ResidualPath);
        Assert.Empty(Directory.GetFileSystemEntries(root));
        Assert.Contains("PC性能の暫定判定: ", shown);
        Assert.Contains("次にすること: NWSAIの提供アプリをお試しください。", shown);
        Assert.Contains("サンプル判定 完了：", shown);
        Assert.Contains("一覧生成: ", shown);
        Assert.DoesNotContain("サンプル判定: 未実施", shown);
    }

    // ---- P2 readings
    [Fact]
    public void P2_UnconfirmedCountsSixItemsAndTextWithoutNumber()
    {
        // A fresh readout counts all six items as unconfirmed.
        Assert.Equal(6, new PcReadout().UnconfirmedCount);
        Assert.Equal(0, Pc().UnconfirmedCount);
        // Two items go unconfirmed in two different ways: a null number (free disk) and a text
        // that starts with "未確認". Both are counted, giving 2.
        var half = Pc(free: null);
        half.Memory = "未確認（情報を取得できませんでした）";
        Assert.Equal(2, half.UnconfirmedCount);
        Assert.Contains("未確認: 2 件", half.ToDisplay());
    }

    [Fact]
    public void ReadingsOsLineAndWindowsNames()
    {
        // An unknown OS is not shown as E although both support flags are false.
        var unknown = new PcReadout().ToDisplay();
        // Both support flags are false on a fresh readout, but the OS text is unknown, so the line
        // stays "未確認".
        Assert.Contains("A12のOS条件: 未確認", unknown);
        Assert.DoesNotContain("A12対応範囲外", unknown);
        Assert.Contains("利用不可（E）：このWindowsはA12対応範囲外", Pc(os: "Windows 7（対応範囲外） (build 7601)", diag: false, apps: false).ToDisplay());
        Assert.Contains("Windows 10未満", Pc(os: "Windows 8.1 (build 9600)", apps: false).ToDisplay());
        // Major version 10 is split by build number: 22000 is the first build named Windows 11,
        // and 21999 is still Windows 10.
        Assert.Equal("Windows 11 (build 22000)", PcProbe.DescribeWindows(10, 0, 22000));
        Assert.Equal("Windows 10 (build 21999)", PcProbe.DescribeWindows(10, 0, 21999));
        // Major version 11 is not a known Windows version, so the raw numbers are shown after
        // "未確認".
        Assert.StartsWith("未確認（Windows Version 11.0.1）", PcProbe.DescribeWindows(11, 0, 1));
        // 6.3 is the lowest version the diagnostic supports, but major 6 is below the app
        // requirement; 6.2 is refused outright.
        Assert.True(PcProbe.SupportsDiagnostic(6, 3) && !PcProbe.SupportsApps(6));
        Assert.False(PcProbe.SupportsDiagnostic(6, 2));
    }

    // ---- P3 safe sample (its completed run is in P1)
    [Fact]
    public void SampleFailuresBeforeAndAfterStart()
    {
        var root = Path.Combine(temp, "root");
        // With the first flag set the run fails, and the root is still left empty.
        var failed = SafeSample.RunCore(CancellationToken.None, 1L << 30, true, false, root);
        Assert.Equal("失敗", failed.Code);
        Assert.Empty(Directory.GetFileSystemEntries(root));

        // Too little space stops before anything is created; exactly 32 MiB passes.
        var small = SafeSample.RunCore(CancellationToken.None, 32L * 1024 * 1024 - 1, false, false, Path.Combine(temp, "none"));
        Assert.Equal("X", small.Code);
        Assert.Contains("32 MiB未満", small.Reason);
        Assert.False(Directory.Exists(Path.Combine(temp, "none")));
        // Exactly 33,554,432 bytes gives no preflight message, so the limit is inclusive.
        Assert.Null(SafeSample.CheckPreflight(32L * 1024 * 1024));

        // A file where the root should be is reported, not overwritten.
        var blocker = Path.Combine(temp, "blocker");
        File.WriteAllText(blocker, "keep");
        // The root path names an existing file. The run reports it and leaves the file's content
        // as it was.
        var blocked = SafeSample.RunCore(CancellationToken.None, 1L << 30, false, false, blocker);
        Assert.Equal("X", blocked.Code);
        Assert.Contains("既存ファイル", blocked.Reason);
        Assert.Equal("keep", File.ReadAllText(blocker));
    }

    [Fact]
    public void SampleCancelBeforeAndAfterStart()
    {
        var root = Path.Combine(temp, "root");
        using var before = new CancellationTokenSource();
        // Cancelled before the call: the run reports "X", as it does for the other refusals before
        // start.
        before.Cancel();
        Assert.Equal("X", SafeSample.RunCore(before.Token, 1L << 30, false, false, root).Code);

        using var after = new CancellationTokenSource();
        // The callback cancels once the run has started, so the result is "中止" and the root is
        // still emptied.
        var cancelled = SafeSample.RunCore(after.Token, 1L << 30, false, false, root, _ => after.Cancel());
        Assert.Equal("中止", cancelled.Code);
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void SampleWithUnknownFileIsLeftAndReported()
    {
        var root = Path.Combine(temp, "root");
        // With the second flag set, an unknown file stays in the run folder. The result is "要対応",
        // and ResidualPath points at what is left.
        var r = SafeSample.RunCore(CancellationToken.None, 1L << 30, false, true, root);
        Assert.Equal("要対応", r.Code);
        Assert.True(File.Exists(Path.Combine(r.ResidualPath!, "unknown.txt")));
        Assert.Contains("片付け未完了。生成物の場所: " + r.ResidualPath, r.ToDisplay());
        Assert.Contains("片付けを確認できません", TrialGuidance.For(Pc(), r));
    }

    [Fact]
    public void CleanupRemovesOwnedRunsOnly()
    {
        var root = Path.Combine(temp, "root");
        var owned = OwnedRun(root);
        var wrongMarker = OwnedRun(root, "IXVOFEN-ZALRATEC-v1:other");
        var extra = OwnedRun(root);
        File.WriteAllText(Path.Combine(extra, "mine.txt"), "user data");
        var notGuid = Directory.CreateDirectory(Path.Combine(root, "photos")).FullName;
        File.WriteAllText(Path.Combine(root, "loose.txt"), "loose");

        // Only the folder with a GUID name and the marker for that GUID is deleted. The other
        // entries are kept, three are reported as unconfirmed, and the message ends with the
        // root's location.
        Assert.Equal("前回のサンプル回収 1 件。確認できない領域 3 件は削除していません。 場所: " + root, SafeSample.RecoverResidualRunsCore(root));
        Assert.False(Directory.Exists(owned));
        Assert.True(Directory.Exists(wrongMarker) && Directory.Exists(extra) && Directory.Exists(notGuid));
        Assert.True(File.Exists(Path.Combine(root, "loose.txt")));
        // A root that does not exist gives the "nothing left" message, not an error.
        Assert.Equal("前回のサンプル残存なし。", SafeSample.RecoverResidualRunsCore(Path.Combine(temp, "absent")));
    }

    // ---- P4 grade and guidance
    [Theory]
    [InlineData(8, 16384, 4096, 20480, 250, "A")]
    [InlineData(8, 16384, 4096, 10240, 250, "B")]
    [InlineData(2, 4096, 1024, 5120, 3000, "C")]
    [InlineData(1, 65536, 32768, 99999, 10, "D")]
    public void P4_GradeTakesTheTierWhoseEveryLimitHolds(int cores, long total, long available, long free, double ms, string grade)
        => Assert.StartsWith("PC性能の暫定判定: " + grade + "（", PerformanceGrade.Evaluate(Pc(cores, total, available, free), Done(ms)));

    [Fact]
    public void GradeNeverGivesDOrEForMissingData()
    {
        // Each missing input gives a neutral word instead of D or E: unsupported diagnostic, no
        // sample, a failed sample, and a null free-space reading.
        Assert.Contains("対象外", PerformanceGrade.Evaluate(Pc(diag: false), Done()));
        Assert.Contains("サンプル未実施", PerformanceGrade.Evaluate(Pc(), null!));
        Assert.Contains("保留（サンプル失敗）", PerformanceGrade.Evaluate(Pc(), new SampleResult { Code = "失敗" }));
        Assert.Contains("暫定判定: 未確認", PerformanceGrade.Evaluate(Pc(free: null), Done()));
    }

    [Theory]
    [InlineData("unknown-os", "OSを確認できません")]
    [InlineData("unsupported", "OS条件はE（利用不可）")]
    [InlineData("no-sample", "希望する場合はサンプルを試し")]
    [InlineData("residue", "片付けを確認できません")]
    [InlineData("grade-d", "暫定Dの注意点")]
    [InlineData("missing", "必要なPC情報が不足")]
    [InlineData("cancelled", "診断は中止のため未完了ですが、Eとは判定していません")]
    public void GuidanceTakesTheFirstRuleThatApplies(string state, string expected)
    {
        // Each case also carries the conditions of the later rules, so a wrong order shows.
        var residue = new SampleResult { Code = "要対応" };
        // Each state sets the trigger of its own rule and keeps the triggers of later rules. For
        // example, "unsupported" still carries a "要対応" sample, so a guidance that checked residue
        // first would fail this case.
        var (pc, sample) = state switch
        {
            "unknown-os" => (Pc(os: "未確認（情報を取得できませんでした）", diag: false, apps: false), residue),
            "unsupported" => (Pc(apps: false), residue),
            "no-sample" => (Pc(), (SampleResult)null!),
            "residue" => (Pc(), residue),
            "grade-d" => (Pc(cores: 1), Done()),
            "missing" => (Pc(free: null), Done()),
            _ => (Pc(), new SampleResult { Code = "中止" }),
        };
        Assert.Contains(expected, TrialGuidance.For(pc, sample));
    }

    // ---- P5 question to the vendor
    private static BrilevioSession Session() => new()
    {
        SessionHandle = "h-1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), DeviceId = Guid.NewGuid(), ServerUrl = "http://127.0.0.1:1/",
    };

    [Fact]
    public void P5_QuestionRequestIsBuiltFromTheSession()
    {
        var s = Session();
        // The kind is Unspecified, yet the result below carries a "Z" suffix with the same clock
        // time. Build writes the given time as UTC without converting it.
        var now = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Unspecified);
        var op = Guid.NewGuid();
        // 4001 characters go in. The body is cut to 4000, and "要望" is sent as the category "質問".
        var r = BrilevioQuestionClient.Build(s, "PcDiagnosticWindow", "ZALRATEC PC診断", "要望", new string('あ', 4001), now, op, "1.2.3.4");
        // Tenant, user and device go out in "D" form (hyphenated), the operation id in "N" form
        // (32 digits).
        Assert.Equal((s.TenantId.ToString("D"), s.UserId.ToString("D"), s.DeviceId.ToString("D"), op.ToString("N")), (r.TenantId, r.UserId, r.DeviceId, r.OperationId));
        Assert.Equal(("質問", 4000, "2025-03-04T05:06:07.0000000Z", "pc-diagnostic"), (r.Category, r.Body.Length, r.OccurredAtUtc, r.ProductId));
        // "不具合" is kept as its own category, and a null body becomes an empty string instead of
        // throwing.
        Assert.Equal("不具合", BrilevioQuestionClient.Build(s, "x", "x", "不具合", null!, now, op, "1").Category);
        Assert.Equal("", BrilevioQuestionClient.Build(s, "x", "x", "不具合", null!, now, op, "1").Body);
    }

    [Fact]
    public void QuestionGoesOutUnderTheNamesTheCommonLoginSendsToTheSameRoute()
    {
        var r = BrilevioQuestionClient.Build(Session(), "PcDiagnosticWindow", "ZALRATEC PC診断", "質問", "本文", new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc), Guid.NewGuid(), "1");
        // Flattens the serialized JSON into a name-to-string map. Every value must be a JSON
        // string, or GetString throws.
        var sent = JsonDocument.Parse(BrilevioQuestionClient.ToJson(r)).RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
        // LandeRia.Wpf.QuestionClient.SendAsync: brilevioStatus = screen id, userOccurredAt, bodyText, titleName = app name, windowCaption = window title.
        Assert.Equal(["appVersion", "bodyText", "brilevioStatus", "category", "deviceId", "operationId", "productId", "sessionHandle", "tenantId", "titleName", "userId", "userOccurredAt", "windowCaption"], sent.Keys.Order());
        // The screen id travels as brilevioStatus and the window text as windowCaption. titleName
        // comes out as "PC診断" even though the caption passed in is longer.
        Assert.Equal(("PcDiagnosticWindow", "2025-03-04T05:06:07.0000000Z", "本文", "PC診断", "ZALRATEC PC診断"),
            (sent["brilevioStatus"], sent["userOccurredAt"], sent["bodyText"], sent["titleName"], sent["windowCaption"]));
    }

    [Theory]
    [InlineData("{\"allowed\":true,\"code\":\"OK\",\"message\":\"受け付けました\"}", true, "受け付けました")]
    [InlineData("{\"allowed\":true,\"code\":\"SESSION_DENIED\"}", true, "")]
    [InlineData("{\"allowed\":false,\"code\":\"SESSION_DENIED\",\"message\":\"x\"}", false, BrilevioQuestionClient.SessionDenied)]
    [InlineData("{\"allowed\":false,\"code\":\"INVALID_REQUEST\"}", false, BrilevioQuestionClient.InvalidRequest)]
    [InlineData("{\"allowed\":false,\"code\":\"RATE\",\"message\":\"混んでいます\"}", false, "送れませんでした：混んでいます")]
    [InlineData("{\"allowed\":false,\"code\":\"RATE\"}", false, "送れませんでした（RATE）。")]
    [InlineData("<html>", false, BrilevioQuestionClient.NetworkError)]
    public void ReplyIsDescribed(string body, bool ok, string expected)
    {
        // allowed decides whether the question counts as sent, even when code says SESSION_DENIED.
        // Known refusal codes map to fixed texts. Other codes show the server's message, or the
        // code in brackets when there is none. A body that is not JSON reads as a network error.
        Assert.Equal(expected, BrilevioQuestionClient.Describe(BrilevioQuestionClient.ParseResponse(body), out var sent));
        Assert.Equal(ok, sent);
    }

    [Fact]
    public async Task PostReadsTheJsonOfAnErrorStatusAndGivesNullWithoutServer()
    {
        // Port 0 lets the OS choose a free loopback port, so parallel runs do not collide.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string? got = null;
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var buffer = new byte[65536]; var text = "";
            while (!(text.Contains("\r\n\r\n") && text.EndsWith("}"))) text += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer));
            got = text;
            var body = Encoding.UTF8.GetBytes("{\"allowed\":false,\"code\":\"SESSION_DENIED\"}");
            // A 403 with a JSON body: Post must still parse the body, not treat the status alone
            // as a failure.
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n"));
            stream.Write(body);
        });
        var reply = BrilevioQuestionClient.Post("http://127.0.0.1:" + port + "/", BrilevioQuestionClient.Build(Session(), "s", "s", "質問", "本文", DateTime.UtcNow, Guid.NewGuid(), "1"));
        // Waits at most 20 seconds for the fake server, so a hung read cannot block the test run.
        await server.WaitAsync(TimeSpan.FromSeconds(20));
        listener.Stop();
        // The request line shows the method and the route the question is posted to.
        Assert.StartsWith("POST /api/v3/improvements ", got);
        Assert.Equal(BrilevioQuestionClient.SessionDenied, BrilevioQuestionClient.Describe(reply, out _));
        // The listener is stopped, so the connection fails and Post returns null instead of
        // throwing.
        Assert.Null(BrilevioQuestionClient.Post("http://127.0.0.1:" + port + "/", new BrilevioImprovementRequest()));
    }

    // ---- P6 handoff receiver
    private const string OwnHash = "00AB";

    /// <summary>
    /// A fixed UTC instant that serves as "now" for both the envelope's timestamps and Accept.
    /// </summary>
    private static readonly DateTime Now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>The broker's envelope (LandeRia.Wpf.HandoffEnvelope) as AuthenticatedAppLauncher writes it.</summary>
    private static string Envelope(Guid user, int pid = 4242, string app = "brilevio.pc-diagnostic", int age = 5, string hash = "00ab", int version = 2, bool central = true, bool revoked = false, int hoursLeft = 12)
        => JsonSerializer.Serialize(new Wpf.HandoffEnvelope("local-h", 7, "g1", pid, app, Now.AddSeconds(-age), hash, version,
            central ? new Wpf.CentralSessionContext("central-h", Guid.Parse("11111111-1111-1111-1111-111111111111"), user, Guid.Parse("33333333-3333-3333-3333-333333333333"),
                1, 1, new DateTimeOffset(Now).AddHours(hoursLeft), "pc-diagnostic", "p", revoked, ["pc-diagnostic"]) : null, ["run"]));

    [Fact]
    public void P6_EnvelopeFromTheBrokerGivesTheCentralSession()
    {
        var user = Guid.NewGuid();
        // The own hash "00AB" matches the envelope's "00ab", so the hash comparison ignores case.
        // The parent pid 4242 matches the envelope's pid.
        var s = BrilevioHandoffReceiver.Accept(Envelope(user), 4242, Now, OwnHash)!;
        Assert.Equal(("central-h", user), (s.SessionHandle, s.UserId));
        Assert.Equal(Guid.Parse("11111111-1111-1111-1111-111111111111"), s.TenantId);
        Assert.Equal(Guid.Parse("33333333-3333-3333-3333-333333333333"), s.DeviceId);
        // The age limit is 60 seconds: a 60-second-old envelope is still taken.
        Assert.NotNull(BrilevioHandoffReceiver.Accept(Envelope(user, age: 60), 4242, Now, OwnHash));
        // Started on its own (from the ZIP) or with an unknown parent: no session.
        Assert.Null(BrilevioHandoffReceiver.Receive(Array.Empty<string>()));
        // A parent pid that is not a number yields no session.
        Assert.Null(BrilevioHandoffReceiver.Receive(new[] { "--landeria-parent-pid", "x", "--landeria-request", "r" }));
        // A request flag with no value after it yields no session.
        Assert.Null(BrilevioHandoffReceiver.Receive(new[] { "--landeria-parent-pid", "4242", "--landeria-request" }));
        // The broker reads this marker from the exe.
        Assert.Contains(typeof(BrilevioHandoffReceiver).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>(),
            a => a.Key == "LandeRiaHandoffReceiverV2" && a.Value == "brilevio.pc-diagnostic:2");
    }

    [Theory]
    [InlineData("issuer")]
    [InlineData("app")]
    [InlineData("old")]
    [InlineData("hash")]
    [InlineData("version")]
    [InlineData("no-central")]
    [InlineData("revoked")]
    [InlineData("expired")]
    [InlineData("not-json")]
    public void EnvelopeIsRefused(string fault)
    {
        // Each fault changes one field of an otherwise valid envelope: another pid, another app,
        // 61 seconds old, another hash, version 1, no central session, revoked, or hoursLeft 0.
        // With hoursLeft 0 the session expires exactly at Now, and that too is refused.
        var u = Guid.NewGuid();
        var json = fault switch
        {
            "issuer" => Envelope(u, pid: 4243),
            "app" => Envelope(u, app: "brilevio.partnerboard"),
            "old" => Envelope(u, age: 61),
            "hash" => Envelope(u, hash: "00AC"),
            "version" => Envelope(u, version: 1),
            "no-central" => Envelope(u, central: false),
            "revoked" => Envelope(u, revoked: true),
            "expired" => Envelope(u, hoursLeft: 0),
            _ => "not json",
        };
        // Every faulty envelope gives null. None of them throws.
        Assert.Null(BrilevioHandoffReceiver.Accept(json, 4242, Now, OwnHash));
    }

    [Fact]
    public void OwnHashUsesTheSiblingDllLikeTheBroker()
    {
        var exe = Path.Combine(temp, "BrilevioPcDiagnostic.exe");
        // First only the exe exists, then a sibling .dll is added. In both states the receiver's
        // hash must equal the broker's.
        File.WriteAllBytes(exe, new byte[] { 1, 2, 3 });
        Assert.Equal(Wpf.AuthenticatedAppLauncher.BinaryHash(exe), BrilevioHandoffReceiver.BinaryHash(exe));
        File.WriteAllBytes(Path.ChangeExtension(exe, ".dll"), new byte[] { 4 });
        Assert.Equal(Wpf.AuthenticatedAppLauncher.BinaryHash(exe), BrilevioHandoffReceiver.BinaryHash(exe));
    }

    // ---- P7 done mark
    [Fact]
    public void P7_DoneMarkIsWrittenAsPcDiagnosticDoneReadsIt()
    {
        // A non-UTC offset (+9 h) checks that the mark and FinishedAfter compare the same UTC
        // instant.
        var (user, now) = (Guid.NewGuid(), new DateTimeOffset(2025, 6, 1, 9, 30, 15, TimeSpan.FromHours(9)));
        var person = user.ToString("D");
        // The broker notes the mark at launch (none yet) and counts the run once the mark has moved on.
        var launch = new Wpf.PcDiagnosticDone.Launch(person, Wpf.PcDiagnosticDone.ReadMark(temp, person), person);
        Assert.True(DiagnosisDoneMark.WriteTo(temp, new BrilevioSession { UserId = user }, now));
        Assert.True(Wpf.PcDiagnosticDone.FinishedAfter(temp, launch, now.UtcDateTime));
        // The next launch notes this mark: only a second run's mark counts.
        var next = new Wpf.PcDiagnosticDone.Launch(person, Wpf.PcDiagnosticDone.ReadMark(temp, person), person);
        // The baseline now equals the latest mark, so no new run is counted.
        Assert.False(Wpf.PcDiagnosticDone.FinishedAfter(temp, next, now.UtcDateTime));
        // A mark written a minute later moves past the baseline and counts as a second run.
        Assert.True(DiagnosisDoneMark.WriteTo(temp, new BrilevioSession { UserId = user }, now.AddMinutes(1)));
        Assert.True(Wpf.PcDiagnosticDone.FinishedAfter(temp, next, now.UtcDateTime.AddMinutes(1)));
    }

    [Fact]
    public void DoneMarkNeedsAHandoffUserAndAWritableFolder()
    {
        // A null session or an empty UserId writes nothing and returns false. The assertion below
        // checks the folder stayed empty.
        Assert.False(DiagnosisDoneMark.WriteTo(temp, null!, DateTimeOffset.UtcNow));
        Assert.False(DiagnosisDoneMark.WriteTo(temp, new BrilevioSession(), DateTimeOffset.UtcNow));
        Assert.Empty(Directory.GetFileSystemEntries(temp));
        // A file where the folder should be: nothing written, no exception.
        File.WriteAllText(Path.Combine(temp, "blocked"), "");
        // The target folder path is an existing file. WriteTo returns false instead of throwing.
        Assert.False(DiagnosisDoneMark.WriteTo(Path.Combine(temp, "blocked"), new BrilevioSession { UserId = Guid.NewGuid() }, DateTimeOffset.UtcNow));
    }
}
