/*
 * Tests the desktop app's background logic that runs without any window: chat replies, onboarding
 * steps, disk logs and reports, clean-up retention, idle logout, the mail handoff, mobile change
 * polling, share paths, the session gate, the update hold, update notices, status reports and
 * moving aside an old project-management copy. Many tests replace static hooks or environment
 * variables, so the constructor points the log folder at a fresh temporary folder and clears the
 * server address, and Dispose restores or resets every such value. HTTP calls go through a
 * ReplyHandler fed from queued replies, so each queue must list its replies in the exact order the
 * test makes its calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AltaRo.Wpf;
using AltaRo.Wpf.Controls;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using static System.IO.File;

namespace Security.Tests;

/// <summary>
/// The WPF-free background parts of the desktop app (W17–W33), in one collection because many swap static hooks, the
/// server address or process-wide state; Dispose puts all of it back.
/// </summary>
[Collection("static-hooks")]
public sealed class WpfBackgroundTests : IDisposable
{
    /// <summary>
    /// Fixed UTC instant used as "now" for every time rule, so results never depend on the clock;
    /// theory offsets are counted from it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A GUID in "N" form makes the folder unique per test instance; Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "wpf-background-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the real server
    /// variables before the constructor clears them, and Dispose puts them back.
    /// </summary>
    private readonly (string?, string?) server = (Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL"), Environment.GetEnvironmentVariable("BRILEVIO_SERVER_PROFILE"));
    /// <summary>
    /// Snapshot of the replaced static hooks; Dispose restores it by tuple assignment, so the
    /// element order here must match the order there.
    /// </summary>
    private readonly (Func<string?>, string, Func<DateTimeOffset>, Func<object, Task<bool>>, NasEscrow.Outcome, Func<string>) saved =
        (ServerHttp.CurrentHandle, AppLog.Folder, DiskReport.Now, DesktopStatus.Send, NasEscrow.LastOutcome, OldProjectManagement.LocalFolder);
    /// <summary>
    /// Receives SessionGate.Deleted messages in the W32 test; Dispose unsubscribes the same method
    /// group so the static event keeps no reference to this instance.
    /// </summary>
    private readonly List<string> told = [];

    /// <summary>
    /// Sends app logging into the throwaway folder and removes the server address, so no test
    /// reaches a server unless it sets one itself, as W25 does with a loopback server.
    /// </summary>
    public WpfBackgroundTests()
    {
        Directory.CreateDirectory(temp);
        AppLog.Folder = temp;
        Server(null, null);
    }

    /// <summary>
    /// Values that tests set without saving (rescue mode, hold state, close time, pending update
    /// result) go back to their defaults. The folder is deleted last because the restored hooks
    /// pointed into it until then.
    /// </summary>
    public void Dispose()
    {
        Server(server.Item1, server.Item2);
        (ServerHttp.CurrentHandle, AppLog.Folder, DiskReport.Now, DesktopStatus.Send, NasEscrow.LastOutcome, OldProjectManagement.LocalFolder) = saved;
        (RescueMode.IsOn, UpdateHoldGate.LastHolding, UpdateHoldGate.CloseAtUtc, DesktopStatus.PendingUpdateResult) = (false, null, null, null);
        SessionGate.Deleted -= told.Add;
        SessionGate.ResetForTest();
        EmployeeNoticeBoard.SetServer([]);
        DiskReport.ResetMemory();
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Setting an environment variable to null removes it, which is how the constructor clears the
    /// server address.
    /// </summary>
    private static void Server(string? address, string? profile)
    {
        Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", address);
        Environment.SetEnvironmentVariable("BRILEVIO_SERVER_PROFILE", profile);
    }

    /// <summary>
    /// Session with handle "h-1" that expires an hour ahead; W30 expects that handle in the status
    /// body.
    /// </summary>
    private static CentralSessionContext Session() =>
        new("h-1", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, DateTimeOffset.UtcNow.AddHours(1), DeviceProof: "p");

    [Fact]
    public async Task W17_ChatSessionShowsQuestionAndAnswerAndIgnoresBlankOrSecondQuestion()
    {
        // Leaves the first question unanswered, so the second send happens while the first is
        // still waiting.
        var answer = new TaskCompletionSource<BrilevioChatReply>();
        var asked = new List<string>();
        // The fake asker records each question that reaches it; the later assert shows only the
        // trimmed first question got through.
        var session = new BrilevioChatSession((q, _) => { asked.Add(q); return answer.Task; }, AiChat.Title);
        var first = session.SendAsync("  この画面は？ ");
        // A send made while another is pending returns null and never reaches the asker.
        Assert.Null(await session.SendAsync("もう一つ")); // while the first waits
        // Built from the 429 path, so IsTrouble is true and the reply is marked not ok.
        var text = AiChat.Decide(429, """{"reason":"今月の上限"}""");
        answer.SetResult(new BrilevioChatReply(!AiChat.IsTrouble(text), text));
        await first;
        Assert.Equal(["この画面は？"], asked);
        // Expected history: the greeting (not from the user, ok), the trimmed question, then the
        // answer flagged not ok.
        Assert.Equal([(false, BrilevioChatSession.Greeting, true), (true, "この画面は？", true), (false, text, false)],
            session.Messages.Select(m => (m.FromUser, m.Text, m.Ok)));
        // A whitespace-only question returns null and adds no message, so the count stays at 3.
        Assert.Equal((null, 3), (await session.SendAsync(" \n "), session.Messages.Count));
    }

    [Theory]
    [InlineData(200, """{"ok":true,"text":" 答えです "}""", "答えです", false)]
    [InlineData(200, """{"ok":false,"text":"答えです"}""", AiChat.Failed, true)]
    [InlineData(429, """{"reason":"今月の上限"}""", "AI の使用量の上限で止まっています。（今月の上限）上限は「AI の使用量と上限」で確かめられます。", true)]
    [InlineData(403, "not json", "ログインの確かめができませんでした。ログインし直してから、もう一度お試しください。", true)]
    [InlineData(404, "", "NWSサーバーが、まだ AI に聞く仕組みに対応していません。", true)]
    [InlineData(500, """{"ok":true,"text":"x"}""", AiChat.Failed, true)]
    public void AiChatShowsTheTextOnlyForAGoodReplyAndMarksEveryOtherReplyAsTrouble(int status, string body, string shown, bool trouble)
    {
        // Only a 200 whose JSON says ok true shows its trimmed text; ok false, or any 500 even
        // with ok true, shows the generic failure text. A 429 puts its reason in parentheses, and
        // 403 or 404 get fixed texts whatever the body holds.
        var text = AiChat.Decide(status, body);
        Assert.Equal((shown, trouble), (text, AiChat.IsTrouble(text)));
    }

    [Fact]
    public void AiChatBodySendsOnlyTheLastSixTurnsThenTheQuestion()
    {
        // Fifteen entries alternate speakers: odd numbers are the admin, even numbers the AI.
        var turns = Enumerable.Range(1, 15).Select(i => (i % 2 == 1 ? "管理者" : "AI", "t" + i)).ToList();
        // Removing carriage returns makes the split independent of the platform's line ending.
        var lines = AiChat.Body(turns, "今の質問").Replace("\r", "").Split('\n');
        Assert.Equal(["（これまでのやり取り）", "AI：t4"], lines[..2]);
        Assert.Equal(["管理者：t15", "", "（今の質問）", "今の質問"], lines[12..]);
        // With no earlier turns there is neither a history header nor a blank line, just the
        // question header and the question.
        Assert.Equal("（今の質問）" + Environment.NewLine + "q", AiChat.Body([], "q"));
    }

    [Fact]
    public void W19_ScreenGuideIsReadFromTheBundledDocsAndSplitIntoStepSections()
    {
        // If the docs folder did not exist, the test creates it and afterwards removes all of it;
        // otherwise it deletes only its own file. The random key keeps it clear of bundled guide
        // files.
        var docs = Path.Combine(AppContext.BaseDirectory, "docs");
        var (created, key) = (!Directory.Exists(docs), "test-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(docs, "画面", key + ".md");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // CRLF endings and an opening line before the first heading; the expected sections drop
        // that opening line, use LF only and lose trailing blank lines.
        WriteAllText(file, "前書き\r\n## 1. 会社のデータを置く場所を決めます\r\n本文\r\n\r\n## 2. 社員を登録します\r\n- 追加\r\n");
        try
        {
            // LoadMarkdown finds the file by key under the screen folder and reports its path
            // through the out value.
            var sections = QuickHelpExternal.SplitStepSections(QuickHelpExternal.LoadMarkdown(key, out var source)!);
            Assert.Equal(file, source);
            Assert.Equal(["## 1. 会社のデータを置く場所を決めます\n本文", "## 2. 社員を登録します\n- 追加"], sections);
            // The onboarding panel finds step 1 under its old heading and step 2 under its title; step 3 has no section.
            Assert.Equal([0, 1, null], new[] { 0, 1, 2 }.Select(i => OnboardingFlow.MarkdownSectionOf(i, sections)));
            // A missing key yields null for both the text and the source path.
            Assert.Equal((null, null), (QuickHelpExternal.LoadMarkdown(key + "-missing", out var none), none));
        }
        finally { if (created) Directory.Delete(docs, true); else Delete(file); }
    }

    [Fact]
    public void W20_StepsCombineDetectionWithManualMarksAndShowOnlyTheUnbrokenRun()
    {
        // AutoDone gives ten zero-based entries: true detected done, false detected not done, null
        // unknown.
        var auto = OnboardingFlow.AutoDone(folderChosen: true, snap: null, installed: false, employeesExist: true);
        Assert.Equal(new bool?[] { true, true, null, true, null, null, false, null, null, null }, auto);
        // Manual marks are one-based: 3 settles index 2 and 6 settles index 5, so indices 0 to 3
        // are done and index 4 is still unknown.
        var done = OnboardingFlow.Resolve(auto, new HashSet<int> { 3, 6 });
        // The guide points at the first step not done, one-based 5, even though the dismissed mark
        // is set.
        Assert.Equal(5, OnboardingFlow.GuideStep(done, dismissedMark: true, forceShow: false));
        // Index 5 is done by the manual mark but is not shown, because index 4 breaks the run from
        // the start.
        Assert.Equal([true, true, true, true, false, false, false, false, false, false], OnboardingFlow.ShownDone(done));
        // The project-management screen walks its own steps under its own headings.
        var pm = OnboardingFlow.StepsOf("BrilevioAppSettingsWindow");
        Assert.Equal(5, OnboardingFlow.GuideStepIn(done, pm, forceShow: false));
        // Step numbers are one-based while StepTitles is zero-based, so step 5 of the general
        // screen is StepTitles[4]; the settings screen uses its own heading for the same step.
        Assert.Equal(("このアプリを使う社員を選ぶ", OnboardingFlow.StepTitles[4]),
            (OnboardingFlow.TitleOf("BrilevioAppSettingsWindow", 5), OnboardingFlow.TitleOf("BrilevioAdminTopWindow", 5)));
        // An online snapshot with users settles 2 and 5, opening project management settles 6 and 7.
        var item = new StatusItem("n", "v", StatusColor.Ok, "");
        // Online snapshot that reports three users; the status items only fill the required slots.
        var snap = new AppSettingsSnapshot(item, item, item, item, null, 3, Online: true);
        done = OnboardingFlow.Resolve(OnboardingFlow.AutoDone(true, snap, null, pmOpened: true), new HashSet<int> { 3 });
        // With every project-management step settled, even a forced guide has no step to show, and
        // the first open step overall is 8.
        Assert.Equal((null, 8), (OnboardingFlow.GuideStepIn(done, pm, forceShow: true), OnboardingFlow.CurrentStepNumber(done)));
        // Offline without users, 2 and 5 stay unknown instead of becoming "not done".
        var offline = OnboardingFlow.AutoDone(true, snap with { UserCount = 0, Online = false }, null);
        Assert.Equal([null, null], new[] { offline[1], offline[4] });
        // Step 2 counts anyone but me; when I am unknown, only a non-admin counts.
        (string, bool)[] people = [("Boss@Example.com", true), ("hana@example.com", false)];
        // Each entry is an address and an admin flag, and "me" is matched ignoring case and
        // spaces. Case by case: me excluded, the non-admin counts, true; only me, false; me
        // unknown, the non-admin counts, true; me unknown and only an admin, false.
        Assert.Equal([true, false, true, false], new[] { (people, " boss@example.com "), (people[..1], "boss@example.com"), (people, ""), (people[..1], "") }
            .Select(x => OnboardingFlow.OthersExist(x.Item1, x.Item2)));
    }

    [Fact]
    public void ManualStepMarksFromOlderFormatsAreRenumberedAndRewrittenInTheCurrentFile()
    {
        // File prefix is the first 12 hex digits of the SHA-256 of the lower-case name; the later
        // calls with " Taro " and "TARO" reach the same files, so the name is trimmed and
        // case-folded before hashing.
        var who = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("taro")))[..12];
        // The old order differed (old 2 is now 1, old 4 is now 2); the per-screen file was zero-based.
        WriteAllText(Path.Combine(temp, who + "_手動済_全画面.txt"), "2, 4, x, 99");
        WriteAllText(Path.Combine(temp, who + "_BrilevioAdminTopWindow_手動済.txt"), "0");
        // The result combines both older files after renumbering.
        Assert.Equal([1, 2, 3], OnboardingFlow.ReadManualDone(temp, " Taro ", "BrilevioAdminTopWindow").Order());
        OnboardingFlow.MarkManualDone(temp, "TARO", "BrilevioAdminTopWindow", 7);
        // Marking step 7 writes every current mark plus 7, comma-separated and in order, into the
        // current-format file.
        Assert.Equal("1,2,3,7", ReadAllText(Path.Combine(temp, who + "_手動済_順番2.txt")));
        // A different person hashes to a different prefix and so sees none of these marks.
        Assert.Empty(OnboardingFlow.ReadManualDone(temp, "hana", "BrilevioAdminTopWindow"));
    }

    [Fact]
    public void W22_DiskRecordSurvivesTheLogFileAndDamagedLinesAreSkipped()
    {
        // The PC name holds a tab and the buttons text a newline, both characters that would break
        // a tab-separated log line.
        var record = new DiskRecord(new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.FromHours(9)), "PC\t1", DiskTarget.Share, 120, "片付け\n報告", "");
        // Four lines: a good one, one with too few fields, one whose free-space field is "many",
        // and a good C-drive line with no buttons.
        foreach (var line in new[] { DiskLog.Line(record), "broken", "2026-12-14T09:30:00+09:00\tpc\tC\tmany\t\t", DiskLog.Line(record with { Target = DiskTarget.C, Buttons = "" }) })
            Assert.True(DiskLog.Append(temp, line));
        var read = DiskLog.Read(temp);
        // Only the two good lines come back, with the tab and newline replaced by spaces.
        Assert.Equal([record with { Pc = "PC 1", Buttons = "片付け 報告" }, record with { Pc = "PC 1", Target = DiskTarget.C, Buttons = "" }], read);
        // No folder means no records rather than an error.
        Assert.Empty(DiskLog.Read(null));
        var notices = DiskLog.Notices(read);
        Assert.Contains("PC（PC 1）の C ドライブ", notices[1].Title);
        // Empty buttons text is shown as the word for none.
        Assert.Contains("押したボタン：なし", notices[1].Why);
    }

    [Fact]
    public async Task DiskReportSendsWithATokenOnlyWhenThereIsASessionAndNamesTheOutcome()
    {
        // Records each request's path and its token header, or null when the header is absent.
        var seen = new List<(string, string?)>();
        // Reply factories are taken in request order; the last one throws to act as an offline
        // network.
        var replies = new Queue<Func<HttpResponseMessage>>([
            () => ReplyHandler.Json(HttpStatusCode.OK, """{"token":"tk-1"}"""),
            () => ReplyHandler.Json(HttpStatusCode.OK, "{}"),
            () => ReplyHandler.Json(HttpStatusCode.NotFound, "{}"),
            () => ReplyHandler.Json(HttpStatusCode.InternalServerError, "{}"),
            () => throw new HttpRequestException("offline")]);
        var handler = new ReplyHandler((request, _) =>
        {
            seen.Add((request.RequestUri!.AbsolutePath, request.Headers.TryGetValues("X-BRILEVIO-Token", out var t) ? t.Single() : null));
            return replies.Dequeue()();
        });
        var client = ReplyHandler.Client(handler);
        // 2,500,000,000 bytes become 2500 MB, the level is written in lower case and the +09:00
        // time becomes the same instant in UTC with a Z suffix.
        var body = DiskReport.Body("low", new DiskReading(DiskTarget.Share, @"\\nas\data", 2_500_000_000, DiskLevel.Red), "片付け", "",
            new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(9)));
        // An unknown free size (null bytes) is sent as -1.
        Assert.Equal(("share", 2500L, "red", "2026-12-14T00:00:00Z", -1L), (body.Target, body.FreeMb, body.Level, body.AtUtc,
            DiskReport.Body("low", new DiskReading(DiskTarget.C, "C:", null, DiskLevel.Orange), "", "", default).FreeMb));
        // With a session handle the first request fetches a token, then the report carries it in
        // the X-BRILEVIO-Token header.
        Assert.Equal(DiskReportResult.Sent, await DiskReport.SendAsync(client, "h-1", body, default));
        Assert.Equal([("/api/v1/auth/token", null), ("/api/v1/disk/report", "tk-1")], seen);
        // Bodies[1] is the report request, whose JSON carries freeMb.
        Assert.Equal(2500, JsonDocument.Parse(handler.Bodies[1]).RootElement.GetProperty("freeMb").GetInt64());
        // Without a session no token is asked for; 404 means no server, other failures are Failed.
        Assert.Equal([DiskReportResult.NoServer, DiskReportResult.Failed, DiskReportResult.Failed],
            [await DiskReport.SendAsync(client, "", body, default), await DiskReport.SendAsync(client, "", body, default), await DiskReport.SendAsync(client, "", body, default)]);
        // A client without a base address ends as NoServer; seen stays at 5 (two plus three), so
        // this request never reached the handler.
        Assert.Equal(DiskReportResult.NoServer, await DiskReport.SendAsync(new HttpClient(handler), "h-1", body, default));
        Assert.Equal(5, seen.Count);
    }

    /// <summary>
    /// Sets the file's length without writing content, then its last-write time, which the
    /// retention rules read.
    /// </summary>
    private static void Put(string path, long size, DateTime written)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var stream = Create(path)) stream.SetLength(size);
        SetLastWriteTime(path, written);
    }

    [Fact]
    public void W22_RetentionPlanKeepsTheNewestOldVersionRecentUpdateFilesAndLogsWithinBudget()
    {
        // Local time, matching SetLastWriteTime, which takes local time.
        var now = DateTime.Now;
        // Places: install, local and temp folders, plus protected paths that hold the oldest
        // version folder.
        var p = new CleanupPlaces(Path.Combine(temp, "install"), Path.Combine(temp, "local"), Path.Combine(temp, "tmp"),
            [Path.Combine(temp, "install", "apps", "一時保存", "ProgressBoard_20260101_000000")]);
        var old = IxvofenCleanup.OldVersionsRoot(p);
        // Three dated version folders and one placed by hand, whose name does not follow the dated
        // pattern.
        foreach (var name in new[] { "ProgressBoard_20260101_000000", "ProgressBoard_20260201_000000", "ProgressBoard_20260301_000000", "手で置いた" })
            Put(Path.Combine(old, name, "pb.exe"), 10, now);
        // Update temp files: one 20 minutes old, one new.
        Put(Path.Combine(IxvofenCleanup.UpdateTempRoot(p), "old.bin"), 10, now.AddMinutes(-20));
        Put(Path.Combine(IxvofenCleanup.UpdateTempRoot(p), "new.bin"), 10, now);
        var (errors, logs) = (IxvofenCleanup.LogRoots(p)[0], IxvofenCleanup.LogRoots(p)[1]);
        Put(Path.Combine(errors, "old.log"), 10, now.AddDays(-31));
        // Three logs of 150, 60 and 30 MB, newest first.
        Put(Path.Combine(logs, "b150.log"), 150_000_000, now.AddHours(-1));
        Put(Path.Combine(logs, "b60.log"), 60_000_000, now.AddHours(-2));
        Put(Path.Combine(logs, "b30.log"), 30_000_000, now.AddHours(-3));
        // A rotated setup log 40 days old in the temp folder.
        Put(Path.Combine(p.Temp, IxvofenCleanup.SetupLogName + ".前_1"), 10, now.AddDays(-40));
        // The protected oldest version stays; b60 is over the 200 MB budget, b30 still fits after it.
        Assert.Equal(
            ["IXVOFEN-project-management-setup.log.前_1:古い記録", "ProgressBoard_20260201_000000:古い版", "b60.log:古い記録", "old.bin:更新の一時ファイル", "old.log:古い記録"],
            IxvofenCleanup.RetentionPlan(p, now, setupRunning: false).Select(i => Path.GetFileName(i.Path) + ":" + i.Kind).Order(StringComparer.Ordinal));
        // While setup is running, no update temp file is planned for removal.
        Assert.DoesNotContain(IxvofenCleanup.RetentionPlan(p, now, setupRunning: true), i => i.Kind == IxvofenCleanup.KindUpdateTemp);
        // Only what lies below a clean-up root may be touched; never a root, a protected folder or anything holding one.
        Assert.Equal([true, false, false, false, false],
            new[] { Path.Combine(old, "ProgressBoard_20260201_000000"), old, Path.Combine(temp, "install"), old + "2" + Path.DirectorySeparatorChar + "x", Path.Combine(temp, "x.log") }
                .Select(x => IxvofenCleanup.IsAllowed(x, p)));
    }

    /// <summary>
    /// Cases: PM closed and a schedule on the server revokes; nothing scheduled cancels and
    /// restarts; unknown asks again later. PM open with a saved mark matching the schedule waits
    /// for PM to exit and then revokes, while a mark 120 seconds off cancels and restarts.
    /// </summary>
    [Theory]
    [InlineData(false, null, 0, IdleReloginRules.ServerState.Scheduled, IdleReloginRules.Decision.Revoke)]
    [InlineData(false, "saved", 0, IdleReloginRules.ServerState.NotScheduled, IdleReloginRules.Decision.CancelAndRestart)]
    [InlineData(false, null, 0, IdleReloginRules.ServerState.Unknown, IdleReloginRules.Decision.AskAgainLater)]
    [InlineData(true, "saved", 0.5, IdleReloginRules.ServerState.Scheduled, IdleReloginRules.Decision.WaitPmExitThenRevoke)]
    [InlineData(true, "saved", 0, IdleReloginRules.ServerState.Unknown, IdleReloginRules.Decision.AskAgainLater)]
    [InlineData(true, "saved", 120, IdleReloginRules.ServerState.Scheduled, IdleReloginRules.Decision.CancelAndRestart)]
    public void W26_IdleLogoutWaitsForASavedProjectOnlyForThisScheduleAndAsksAgainWhenUnsure(
        bool pmOpen, string? state, double markOffsetSeconds, IdleReloginRules.ServerState server, IdleReloginRules.Decision expected)
    {
        // A mark exists only when a state is given; its relogin time is Now plus the offset and it
        // is written at Now.
        var mark = state is null ? null : new IdleReloginRules.ReadyMark(Now.AddSeconds(markOffsetSeconds), state, Now);
        Assert.Equal(expected, IdleReloginRules.Decide(pmOpen, mark, Now, server));
    }

    [Fact]
    public void ReadyMarkIsReadOnlyWhenCompleteAndTheTestIdleLimitNeedsTheTestSwitch()
    {
        // With no mark file there is no mark.
        Assert.Null(IdleReloginRules.ReadMark(temp));
        var path = Path.Combine(temp, IdleReloginRules.ReadyFile);
        // A leading BOM, keys in mixed case and a +09:00 relogin time equal to Now in UTC are all
        // read.
        WriteAllText(path, "\uFEFF{\"ReloginAtUtc\":\"2026-12-14T19:00:00+09:00\",\"state\":\"saved\",\"atUtc\":\"2026-12-14T09:59:00Z\"}");
        Assert.Equal(new IdleReloginRules.ReadyMark(Now, "saved", Now.AddMinutes(-1)), IdleReloginRules.ReadMark(temp));
        // A mark without its state is incomplete and reads as null.
        WriteAllText(path, """{"reloginAtUtc":"2026-12-14T10:00:00Z","atUtc":"2026-12-14T09:59:00Z"}""");
        Assert.Null(IdleReloginRules.ReadMark(temp));
        // Truncated JSON also reads as null instead of throwing.
        WriteAllText(path, "{");
        Assert.Null(IdleReloginRules.ReadMark(temp));
        // Runs IdleLimit with a fake variable lookup that answers only the test switch and the
        // test-minutes variable.
        int Limit(string? test, string? minutes) => (int)IdleReloginRules.IdleLimit(name =>
            name == "IXVOFEN_TEST_LOCAL" ? test : name == IdleReloginRules.TestIdleMinutesVariable ? minutes : null).TotalMinutes;
        // Without the test switch the minutes value is ignored and the limit is 90. With the
        // switch " 5 " is trimmed and used, while "+5", "241" or no value fall back to 2.
        Assert.Equal([90, 5, 2, 2, 2], [Limit(null, "5"), Limit(temp, " 5 "), Limit(temp, "+5"), Limit(temp, "241"), Limit(temp, null)]);
    }

    [Theory]
    [InlineData("busy", "", true, true, "pid", MailKeep.Outcome.Busy, "")]
    [InlineData("denied", "NO_TICKET", true, true, "pid", MailKeep.Outcome.NoTicket, "status,revokeCentral,revokeLocal,exit")]
    [InlineData("denied", "STOPPED", true, true, "pid", MailKeep.Outcome.Denied, "status,revokeCentral,revokeLocal,exit")]
    [InlineData("later", "", true, true, "pid", MailKeep.Outcome.Unknown, "status,exit")]
    [InlineData("allowed", "OK", false, true, "pid", MailKeep.Outcome.OldStillRunning, "status,revokeCentral,revokeLocal,waitOld,exit")]
    [InlineData("allowed", "OK", true, false, "pid", MailKeep.Outcome.StartFailed, "status,revokeCentral,revokeLocal,waitOld,openCentral,issueLocal,revokeCentral,exit")]
    [InlineData("allowed", "OK", true, true, "throw", MailKeep.Outcome.StartFailed, "status,revokeCentral,revokeLocal,waitOld,openCentral,issueLocal,launch,revokeCentral,revokeNewLocal,exit")]
    [InlineData("allowed", "OK", true, true, "pid", MailKeep.Outcome.Started, "status,revokeCentral,revokeLocal,waitOld,openCentral,issueLocal,launch,healthy,exit")]
    public async Task W27_MailHandoffRevokesTheOldSessionsBeforeStartingAndUndoesAHalfStart(
        string state, string code, bool oldGone, bool localIssued, string launch, MailKeep.Outcome expected, string calls)
    {
        var log = new List<string>();
        var central = new CentralSessionContext("m", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, DateTimeOffset.UtcNow.AddHours(1), DeviceProof: "p");
        // Each fake step logs its name when called. By position: status read, central revoke,
        // local revoke, wait for the old process, open central, issue local, launch, health check,
        // revoke new local, write status; the last is not used here.
        var ops = new MailKeep.Ops(
            () => Task.FromResult((state, code)),
            () => { log.Add("revokeCentral"); return Task.FromResult(true); },
            () => log.Add("revokeLocal"),
            _ => { log.Add("waitOld"); return oldGone; },
            () => { log.Add("openCentral"); return Task.FromResult<CentralSessionContext?>(central); },
            () => { log.Add("issueLocal"); return localIssued ? new IssuedAuthSession("l", 1, "g", Now) : null; },
            (_, _) => { log.Add("launch"); return launch == "throw" ? throw new InvalidOperationException("no exe") : 4242; },
            _ => { log.Add("healthy"); return true; },
            _ => log.Add("revokeNewLocal"),
            (_, _) => log.Add("status"),
            _ => { });
        // The start check is false only in the busy case, which ends with no call at all. Denied
        // revokes both sessions before exit; "later" only writes status and exits; an old process
        // still running stops after the wait.
        Assert.Equal(expected, await MailKeep.HandoffAsync(ops, () => state != "busy", () => log.Add("exit")));
        // A failed local issue revokes the central session it just opened; a failed launch revokes
        // both new sessions before exit.
        Assert.Equal(calls, string.Join(",", log));
    }

    [Fact]
    public async Task W27_KeepAliveAsksWithTheTicketAndARoundWithoutOneIsDeniedAndEndsTheWatch()
    {
        // One reply per check, used in order.
        var replies = new Queue<HttpResponseMessage>([
            ReplyHandler.Json(HttpStatusCode.OK, """{"state":"allowed"}"""),
            ReplyHandler.Json(HttpStatusCode.Forbidden, """{"code":"STOPPED"}"""),
            ReplyHandler.Json(HttpStatusCode.BadGateway, "{}")]);
        var paths = new List<string>();
        var handler = new ReplyHandler((request, _) => { paths.Add(request.RequestUri!.AbsolutePath); return replies.Dequeue(); });
        var client = ReplyHandler.Client(handler);
        var ticket = new MailKeep.Ticket(new string('t', 64), "p", 1, DateTime.UtcNow.AddHours(1));
        // Allowed keeps the running AI mail, a refusal denies it, a server fault leaves it as it is.
        Assert.Equal([("allowed", "OK"), ("denied", "STOPPED"), ("unknown", "DENIED")],
            [await MailKeep.CheckAsync(client, ticket, default), await MailKeep.CheckAsync(client, ticket, default), await MailKeep.CheckAsync(client, ticket, default)]);
        // The first request body carries the ticket value and the device proof.
        var sent = JsonDocument.Parse(handler.Bodies[0]).RootElement;
        Assert.Equal(("/" + MailKeep.CheckPath, ticket.Value, "p"), (paths[0], sent.GetProperty("ticket").GetString(), sent.GetProperty("deviceProof").GetString()));
        // An expired ticket is denied as NO_TICKET without any request, as the final count of
        // three bodies shows.
        Assert.Equal(("denied", "NO_TICKET"), await MailKeep.CheckAsync(client, ticket with { ExpiresAtUtc = DateTime.UtcNow }, default));
        // The resident watch's round with no ticket kept on this PC hands off, is denied without asking, and says so.
        var local = Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL");
        // Points the local data folder at the temp folder, so the round reads a fresh, empty auth
        // database and writes its status file there.
        Environment.SetEnvironmentVariable("IXVOFEN_TEST_LOCAL", temp);
        try
        {
            var db = new AuthDatabase(temp);
            db.Initialize();
            Assert.Equal(MailKeep.Outcome.NoTicket, await MailKeep.RoundAsync(client, new SqliteAuthSessionAuthority(db), default));
            var status = JsonDocument.Parse(ReadAllText(Path.Combine(MailKeep.Folder(), MailKeep.StatusFile))).RootElement;
            Assert.Equal(("denied", "NO_TICKET"), (status.GetProperty("state").GetString(), status.GetProperty("code").GetString()));
        }
        finally { Environment.SetEnvironmentVariable("IXVOFEN_TEST_LOCAL", local); }
        // Three bodies: neither the expired-ticket check nor the round sent a request.
        Assert.Equal(3, handler.Bodies.Count);
    }

    [Fact]
    public void UpdateWaitMarkerCountsOnlyForTheLiveUpdaterWithinTenMinutes()
    {
        var exe = Path.Combine(temp, "updater.exe");
        // Fake process lookup: only pid 4242 is running, and it runs the updater exe.
        string? Live(int pid) => pid == 4242 ? exe : null;
        // A marker is the pid, an ISO time and the exe path on separate CRLF lines.
        string Marker(int pid, DateTime at, string path) => $"{pid}\r\n{at:O}\r\n{path}";
        // Valid; too old (a crashed updater); from the future; process gone; pid reused by another program; too short.
        Assert.Equal([true, false, false, false, false, false],
            new[] { Marker(4242, Now.AddMinutes(-9), exe), Marker(4242, Now.AddMinutes(-11), exe), Marker(4242, Now.AddMinutes(2), exe),
                    Marker(4243, Now, exe), Marker(4242, Now, Path.Combine(temp, "other.exe")), $"4242\r\n{Now:O}" }
                .Select(m => MailKeep.ValidWaitMarker(m, Now, Live)));
        var (empty, marked) = (Directory.CreateDirectory(Path.Combine(temp, "a")).FullName, Directory.CreateDirectory(Path.Combine(temp, "b")).FullName);
        WriteAllText(Path.Combine(marked, MailKeep.UpdatePendingFile), Marker(4242, Now, exe));
        // Each folder is checked in turn: an empty string and a folder with no marker are skipped,
        // and the marked folder with a valid marker makes it true.
        Assert.Equal((true, false), (MailKeep.UpdatePendingWith(Live, Now, "", empty, marked), MailKeep.UpdatePendingWith(Live, Now, empty)));
    }

    [Fact]
    public async Task W28_PollWritesPendingInOrderAcksBeforeTheStateAndResendsAFailedAck()
    {
        var folder = Path.Combine(temp, "auth");
        Directory.CreateDirectory(MobileSync.FolderOf(folder));
        // A state file from before per-PC states already received seq 1.
        WriteAllText(Path.Combine(MobileSync.FolderOf(folder), MobileSync.StateFile), """{"lastSeq":1}""");
        var picture = "図"u8.ToArray();
        // Upper-case hex SHA-256 of the picture, sent with seq 2's attachment so the download can
        // be checked.
        var sha = Convert.ToHexString(SHA256.HashData(picture));
        const string third = """{"seq":3,"operationId":"op-3","payload":{"attachments":[{"attachmentId":"a3","fileName":"x.png","url":"/files/a3"}]}}""";
        // The first reply wraps out-of-order changes (3, 1, 2) in an object; later replies are
        // bare arrays, so both shapes must be accepted.
        var changes = new Queue<string>([
            $$$"""{"changes":[{{{third}}},{"seq":1,"operationId":"op-1"},{"seq":2,"operationId":"op/2","payload":{"attachments":[{"attachmentId":"a2","fileName":"../図.png","url":"/files/a2","sha256":"{{{sha}}}"}]}}]}""",
            $"[{third}]", "[]"]);
        // Ack statuses in order 200, 503, 200; seq 3's file download answers 500, then 410.
        var (acks, thirdFile, sent) = (new Queue<int>([200, 503, 200]), new Queue<int>([500, 410]), new List<string>());
        Task<(int, string)> Post(string path, object body, CancellationToken _)
        {
            // Records the last path segment and the JSON body of each post.
            sent.Add(path.Split('/')[^1] + " " + JsonSerializer.Serialize(body));
            // Posts to an ack path take the next ack status; every other post takes the next list
            // of changes.
            return Task.FromResult(path.EndsWith("/ack", StringComparison.Ordinal) ? (acks.Dequeue(), "") : (200, changes.Dequeue()));
        }
        // Only a2 downloads; any other path takes the next status with no bytes.
        Task<(int, byte[])> Get(string path, CancellationToken _) => Task.FromResult(path == "files/a2" ? (200, picture) : (thirdFile.Dequeue(), Array.Empty<byte>()));
        // Each poll runs at Now plus the given minutes.
        Task<MobileSync.PollResult> Poll(int minutes) => MobileSync.PollOnceAsync(folder, "h-1", "pc-1", Post, Now.AddMinutes(minutes), default, Get);

        // seq 1 is skipped, seq 2 lands with its picture, seq 3's attachment fails: it stops there and acks 2.
        Assert.Equal(new MobileSync.PollResult(false, 1, 2, "添付を取れませんでした（500）"), await Poll(0));
        // After a failed poll the status line says the changes are not yet confirmed.
        Assert.Equal("スマホの変更：まだ確認できていません", MobileSync.StatusText(MobileSync.ReadState(folder, "pc-1"), Now));
        // seq 3's attachment has expired: the change lands, but the ack fails, so it is sent again next time.
        Assert.Equal(new MobileSync.PollResult(false, 1, 3, "受け取った印を返せませんでした（503）"), await Poll(5));
        // The third poll receives no changes, sends the failed ack for 3 again, gets 200 and
        // succeeds.
        Assert.Equal(new MobileSync.PollResult(true, 0, 3, null), await Poll(10));
        // The requested lastSeq moves to 3 although the ack for 3 failed, so what has landed and
        // what has been acked are tracked apart.
        Assert.Equal([
            """mobile-changes {"sessionHandle":"h-1","pcId":"pc-1","lastSeq":1}""", """ack {"sessionHandle":"h-1","pcId":"pc-1","seq":2}""",
            """mobile-changes {"sessionHandle":"h-1","pcId":"pc-1","lastSeq":2}""", """ack {"sessionHandle":"h-1","pcId":"pc-1","seq":3}""",
            """mobile-changes {"sessionHandle":"h-1","pcId":"pc-1","lastSeq":3}""", """ack {"sessionHandle":"h-1","pcId":"pc-1","seq":3}"""], sent);
        var pending = Path.Combine(MobileSync.FolderOf(folder), MobileSync.PendingFolder);
        // File names are the ten-digit zero-padded seq and the operation id with "/" turned into
        // "_".
        Assert.Equal(["0000000002_op_2.json", "0000000003_op-3.json"], Directory.GetFiles(pending).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        JsonNode Attachment(string name) => JsonNode.Parse(ReadAllText(Path.Combine(pending, name)))!["payload"]!["attachments"]![0]!;
        var local = (string)Attachment("0000000002_op_2.json")["localFile"]!;
        // The attachment is saved under the attachment folder as id_name, with the "../" part of
        // the sent name dropped.
        Assert.Equal(Path.Combine("添付", "a2_図.png"), local);
        Assert.Equal(picture, ReadAllBytes(Path.Combine(pending, local)));
        // The 410 answer marks the attachment as expired, yet the change still lands.
        Assert.True((bool)Attachment("0000000003_op-3.json")["expired"]!);
        // After a good poll the status line gives the time of the last confirmation.
        Assert.Matches("^スマホの変更：.* に確認しました$", MobileSync.StatusText(MobileSync.ReadState(folder, "pc-1"), Now.AddMinutes(10)));
    }

    [Fact]
    public void W29_ShareRootAndServerComeFromTheUncPathAndFailuresAreNamed()
    {
        // The root keeps only server and share after trimming; the server is the host part of the
        // path.
        Assert.Equal((@"\\nas\data", "nas"), (ShareCredentials.RootOf(@" \\nas\data\IXVOFEN\work "), ShareCredentials.ServerOf(@"\\nas\data\IXVOFEN")));
        // A bare server path has no share and so no root.
        Assert.Equal((null, "nas"), (ShareCredentials.RootOf(@"\\nas"), ShareCredentials.ServerOf(@"\\nas")));
        // A drive path has neither, and null has no server.
        Assert.Equal((null, null), (ShareCredentials.RootOf(@"D:\data"), ShareCredentials.ServerOf(null)));
        // A zero code gives an empty reason; the listed codes with their flag map to the named
        // texts.
        Assert.Equal(["", ShareCredentials.WrongText, ShareCredentials.NeedText, ShareCredentials.OtherUserText, ShareCredentials.NotFoundText],
            new[] { (0, true), (1326, true), (5, false), (1219, true), (67, false) }.Select(x => ShareCredentials.Reason(x.Item1, x.Item2)));
        // A code with no text of its own puts its number into the message.
        Assert.Contains("番号 1", ShareCredentials.Reason(1, true));
    }

    [Fact]
    public async Task W32_DeletedEmployeesFromTheServerAreArchivedAndRemovedButNeverTheSignedInOne()
    {
        var db = new AuthDatabase(temp);
        db.Initialize();
        var users = new UserRepository(db);
        foreach (var name in new[] { "taro@example.com", "hana@example.com", "jiro@example.com" })
            Assert.True(users.Add(name, name, UserRole.User, "Passw0rdXyz").Success);
        // Hashes of two users, one written with spaces and capitals, plus a null entry.
        var replies = new Queue<HttpResponseMessage>([
            ReplyHandler.Json(HttpStatusCode.OK, $$"""{"emailHashes":["{{LocalUserArchive.EmailHash(" Hana@Example.com ")}}","{{LocalUserArchive.EmailHash("taro@example.com")}}",null]}"""),
            ReplyHandler.Json(HttpStatusCode.OK, "{}"),
            ReplyHandler.Json(HttpStatusCode.InternalServerError, "{}")]);
        var client = ReplyHandler.Client(new ReplyHandler((_, _) => replies.Dequeue()));
        var hashes = await SessionGate.DeletedEmailHashesAsync(client, "h-1", default);
        // The signed-in user is matched ignoring case and spaces and kept, so only one user is
        // removed.
        Assert.Equal(1, LocalUserArchive.CleanUp(db, [.. hashes!], " TARO@example.com", Now));
        Assert.Equal(["jiro@example.com", "taro@example.com"], users.GetAll().Select(u => u.UserName).Order());
        // The removed user is archived before removal.
        Assert.NotNull(LocalUserArchive.LatestFor(db, "hana@example.com"));
        // A reply without the list is an empty list; a failed reply or no handle is "could not ask".
        Assert.Empty((await SessionGate.DeletedEmailHashesAsync(client, "h-1", default))!);
        // A 500 reply gives null, and so does a blank handle.
        Assert.Equal([null, null], [await SessionGate.DeletedEmailHashesAsync(client, "h-1", default), await SessionGate.DeletedEmailHashesAsync(client, " ", default)]);
    }

    [Theory]
    [InlineData(@"C:\Users\a\AppData\Local\Temp\Temp1_ixvofen.zip\ixvofen", true)]
    [InlineData(@"C:\Users\a\AppData\Local\Temp\ixvofen", false)]
    [InlineData(@"C:\Users\a\AppData\Local\Temp2\Temp1_ixvofen.zip", false)]
    [InlineData(" ", false)]
    public void W33_ZipRunIsFoundOnlyInAnExplorerZipFolderUnderTemp(string baseDirectory, bool inside) =>
        Assert.Equal(inside, ZipRunCheck.IsInsideZipTemp(baseDirectory, @"C:\Users\a\AppData\Local\Temp\"));

    [Fact]
    public void OpenMarkIsWrittenOnlyInAVersionFolder()
    {
        // Only the first has the full name pattern with a four-digit middle part under the version
        // parent; the others break the name or the parent.
        var (good, badName, badParent) = (Path.Combine(temp, "版", "A01.0123.A0456"), Path.Combine(temp, "版", "A01.123.A0456"), Path.Combine(temp, "古い", "A01.0123.A0456"));
        foreach (var d in new[] { good, badName, badParent }) Directory.CreateDirectory(d);
        // A trailing separator on the good path is accepted.
        Assert.Equal([true, false, false], new[] { good + Path.DirectorySeparatorChar, badName, badParent }.Select(VersionedOpenMark.Write));
        // The mark's content is a readable date and time.
        Assert.True(DateTime.TryParse(ReadAllText(Path.Combine(good, VersionedOpenMark.FileName)), out _));
        Assert.False(Exists(Path.Combine(badName, VersionedOpenMark.FileName)));
    }

    [Fact]
    public void W19_ReadMarkIsPerPersonAndScreenAndRescueModeWritesNoMarks()
    {
        // The name is trimmed and case-folded, and the mark is kept per person and per screen.
        FirstHelpGate.MarkRead(temp, " Taro@Example.com ", "BrilevioAdminTopWindow");
        Assert.Equal([true, false, false], new[] { ("taro@example.com", "BrilevioAdminTopWindow"), ("taro@example.com", "BrilevioUsersWindow"), ("hana@example.com", "BrilevioAdminTopWindow") }
            .Select(x => FirstHelpGate.HasRead(temp, x.Item1, x.Item2)));
        // The settings screen's first-open message begins with the guide heading.
        Assert.StartsWith(FirstHelpGate.M05GuideHeading, FirstHelpGate.FirstOpenMessage("BrilevioAppSettingsWindow"));
        // While rescue mode is on, neither read marks nor manual step marks are written; it is
        // switched off before the checks, and Dispose resets it too.
        RescueMode.IsOn = true;
        FirstHelpGate.MarkRead(temp, "hana@example.com", "BrilevioAdminTopWindow");
        OnboardingFlow.MarkManualDone(temp, "hana@example.com", "BrilevioAdminTopWindow", 2);
        RescueMode.IsOn = false;
        Assert.False(FirstHelpGate.HasRead(temp, "hana@example.com", "BrilevioAdminTopWindow"));
        Assert.Empty(OnboardingFlow.ReadManualDone(temp, "hana@example.com", "BrilevioAdminTopWindow"));
    }

    [Fact]
    public async Task W22_RedReadingIsReportedOncePerDayAndTarget()
    {
        // Clears what earlier tests reported, so the once-per-day memory starts empty.
        DiskReport.ResetMemory();
        var day = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(9));
        DiskReport.Now = () => day;
        var red = new DiskReading(DiskTarget.C, "C:", 400_000_000, DiskLevel.Red);
        // With no server address the send is tried and ends as NoServer; a second one the same day is not tried.
        Assert.Equal(DiskReportResult.NoServer, await DiskReport.AutoReportAsync(red));
        Assert.Null(await DiskReport.AutoReportAsync(red));
        // A share reading with unknown free space is not reported and does not use up the share's
        // daily slot, as the later share report shows.
        Assert.Null(await DiskReport.AutoReportAsync(red with { Target = DiskTarget.Share, FreeBytes = null }));
        // Orange readings are not reported automatically.
        Assert.Null(await DiskReport.AutoReportAsync(red with { Target = DiskTarget.Share, Level = DiskLevel.Orange }));
        Assert.Equal(DiskReportResult.NoServer, await DiskReport.AutoReportAsync(red with { Target = DiskTarget.Share }));
        DiskReport.Now = () => day.AddDays(1);
        // A new day opens the C drive's slot again.
        Assert.Equal(DiskReportResult.NoServer, await DiskReport.AutoReportAsync(red));
    }

    [Fact]
    public async Task W23_SessionCheckCarriesTheHoldToTheGateWhichStopsOnlyStaffProjectManagement()
    {
        // First reply: hold on, closing 20 seconds after Now, with one notice; second: the hold is
        // a string; third: a server error.
        var replies = new Queue<HttpResponseMessage>([
            ReplyHandler.Json(HttpStatusCode.OK, """{"state":"ok","updateHold":true,"updateHoldCloseAtUtc":"2026-12-14T10:00:20Z","notices":[{"kind":"info","text":"明日は点検"}]}"""),
            ReplyHandler.Json(HttpStatusCode.OK, """{"state":"ok","updateHold":"yes"}"""),
            ReplyHandler.Json(HttpStatusCode.InternalServerError, "{}")]);
        var client = ReplyHandler.Client(new ReplyHandler((_, _) => replies.Dequeue()));
        Assert.Equal("ok", await SessionGate.CheckAsync(client, "h-1"));
        // The notices in the reply go to the notice board.
        Assert.Equal([("info", "明日は点検")], EmployeeNoticeBoard.Server);
        var holding = UpdateHoldGate.LastHolding;
        // The hold blocks only the progress board, and only while the second flag is false.
        Assert.Equal([true, false, false], new[] { ("brilevio.progressboard", false), ("brilevio.progressboard", true), ("brilevio.partnerboard", false) }
            .Select(x => UpdateHoldGate.BlocksOpen(x.Item1, x.Item2, holding)));
        // Warn-and-close applies unless the last flag is true; cutting the share applies only when
        // its flag is false.
        Assert.Equal((true, false), (UpdateHoldGate.ShouldWarnAndClose(holding, true, false, false), UpdateHoldGate.ShouldWarnAndClose(holding, true, false, true)));
        Assert.Equal((true, false), (UpdateHoldGate.ShouldCutNas(holding, false), UpdateHoldGate.ShouldCutNas(holding, true)));
        // The close time from the server is kept between 5 seconds and the 60-second delay.
        Assert.Equal([20, 5, 60, 60], new[] { Now, Now.AddMinutes(1), Now.AddMinutes(-10) }
            .Select(at => UpdateHoldGate.RemainingFor(UpdateHoldGate.CloseAtUtc, at)).Append(UpdateHoldGate.RemainingFor(null, Now)).Select(r => (int)r.TotalSeconds));
        Assert.Equal("ok", await SessionGate.CheckAsync(client, "h-1"));
        Assert.Null(UpdateHoldGate.LastHolding); // not a real boolean: not checked, so nothing is blocked
        UpdateHoldGate.LastHolding = true;
        // A failed check returns null and clears a hold kept from before.
        Assert.Null(await SessionGate.CheckAsync(client, "h-1"));
        Assert.Null(UpdateHoldGate.LastHolding);
    }

    [Fact]
    public async Task W25_DesktopUpdateReadsTheServerVersionWithTheSessionAndNamesTheNextStep()
    {
        // Answers only the GET for the setup path with the version suffix; the version text ends
        // in a newline.
        using var loopback = new LoopbackServer((call, _) => call == "GET /" + DesktopUpdate.SetupPath + SharedUpdate.VersionSuffix ? (200, "A01.0001.A0001\n") : (404, ""));
        Server(loopback.Address.ToString(), "local-pilot");
        ServerHttp.CurrentHandle = () => "h-1";
        // The trailing newline is trimmed from the server version, and the check carries no change
        // lines.
        var check = await DesktopUpdate.CheckAsync("A01.0002.A0001", default);
        Assert.Equal(("A01.0002.A0001", "A01.0001.A0001", 0), (check!.CurrentVersion, check.ServerVersion, check.Changes.Count));
        // The handle from the hook is sent as a Bearer token.
        Assert.Equal("Bearer h-1", loopback.Seen.Single().Authorization);
        Assert.Null(DesktopUpdate.NoticeFor(check)); // the server is not newer
        // A newer server version gives the update action, and each change line is listed with a
        // leading "・".
        var notice = DesktopUpdate.NoticeFor(new DesktopUpdateCheck("A01.0001.A0001", "A01.0002.A0001", ["速くなりました"]));
        Assert.Equal((NoticeAction.UpdateSelf, "今すぐ新しくする"), (notice!.Action, notice.ActionLabel));
        Assert.Contains("・速くなりました", notice.Why);
        var failed = new DesktopUpdateResult(DesktopUpdateOutcome.Failed, "A01.0002.A0001", "回線。");
        Assert.EndsWith("［もう一度試す］を押してください。", DesktopUpdate.BannerFor(failed, DesktopUpdate.NextStep.Retry));
        Assert.EndsWith("［当社へ知らせる］を押すと、入れられなかったことを当社へ知らせます。", DesktopUpdate.BannerFor(failed, DesktopUpdate.NextStep.Report));
        // After a report, the banner points to the update-now button; when reporting fails, it
        // gives the support mail address.
        Assert.Contains("［今すぐ新しくする］", DesktopUpdate.BannerFor(new(DesktopUpdateOutcome.Reported, null), DesktopUpdate.NextStep.Install));
        Assert.Contains(DiskReport.SupportMail, DesktopUpdate.BannerFor(new(DesktopUpdateOutcome.NotReported, null), DesktopUpdate.NextStep.Install));
    }

    [Fact]
    public async Task W30_BackgroundReportCarriesThePendingUpdateResultOnceAndTheHandEnteredShareNote()
    {
        // Continuations run asynchronously, so completing this from the background send does not
        // run the test's code on that thread.
        var sent = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Captures the body that would be sent, serialized as JSON.
        DesktopStatus.Send = body => { sent.TrySetResult(JsonSerializer.Serialize(body)); return Task.FromResult(true); };
        // With this outcome the test expects the hand-entered note as storage_note.
        NasEscrow.LastOutcome = NasEscrow.Outcome.SkippedForeign;
        DesktopStatus.PendingUpdateResult = "更新できなかった：回線";
        DesktopStatus.ReportInBackground(null); // no session: nothing sent, the result is kept
        Assert.Equal("更新できなかった：回線", DesktopStatus.PendingUpdateResult);
        // The pending result is cleared at once, before the background send finishes.
        DesktopStatus.ReportInBackground(Session());
        Assert.Null(DesktopStatus.PendingUpdateResult);
        // The report runs in the background, so the test waits up to 30 seconds for it.
        var body = JsonDocument.Parse(await sent.Task.WaitAsync(TimeSpan.FromSeconds(30))).RootElement;
        Assert.Equal(("h-1", Environment.MachineName, "更新できなかった：回線", DesktopStatus.HandEnteredNote),
            (body.GetProperty("session_handle").GetString(), body.GetProperty("pc_name").GetString(), body.GetProperty("update_result").GetString(), body.GetProperty("storage_note").GetString()));
        Assert.Equal(JsonValueKind.Null, body.GetProperty("signed_out").ValueKind); // presence is left as the server has it
    }

    [Fact]
    public async Task W32_DeletedEmployeeIsToldOnceAndTheCheckSkipsTheSessionGate()
    {
        // The handler writes these so the test can see the options and headers of the last
        // request.
        var (message, skipped, authorization) = ("", false, "unset");
        var handler = new ReplyHandler((request, _) =>
        {
            // The check marks its request with the SkipGate option.
            skipped = request.Options.TryGetValue(SessionGate.SkipGate, out var skip) && skip;
            // No Authorization header is sent; the handle goes in the body instead.
            authorization = request.Headers.Authorization?.ToString();
            return ReplyHandler.Json(HttpStatusCode.OK, $$"""{"state":"deleted","message":"{{message}}"}""");
        });
        var client = ReplyHandler.Client(handler);
        SessionGate.ResetForTest();
        SessionGate.Deleted += told.Add;
        // Two "deleted" replies raise the event only once, with the default text when the message
        // is empty.
        Assert.Equal(["deleted", "deleted"], [await SessionGate.CheckAsync(client, "h-1"), await SessionGate.CheckAsync(client, "h-1")]);
        Assert.Equal([SessionGate.DeletedText], told);
        Assert.Equal((true, null), (skipped, authorization));
        Assert.Equal("h-1", JsonDocument.Parse(handler.Bodies[0]).RootElement.GetProperty("handle").GetString());
        // After a reset the event is raised again, now carrying the server's message.
        SessionGate.ResetForTest();
        message = "会社の管理者が消しました";
        await SessionGate.CheckAsync(client, "h-1");
        Assert.Equal([SessionGate.DeletedText, "会社の管理者が消しました"], told);
        // An empty handle returns null without a request, which the count of three bodies
        // confirms.
        Assert.Null(await SessionGate.CheckAsync(client, ""));
        Assert.Equal(3, handler.Bodies.Count);
    }

    [Fact]
    public void W33_OldProjectManagementIsMovedAsideOnlyForAFreshMarkAndOnlyOnce()
    {
        var (baseDir, installed) = (Path.Combine(temp, "base"), Path.Combine(temp, "installed"));
        // The old copy lies under the base folder, the new one under the installed folder.
        var (oldExe, newExe) = (Path.Combine(baseDir, "apps", "ProgressBoard", "pb.exe"), Path.Combine(installed, "apps", "ProgressBoard", "pb.exe"));
        Put(oldExe, 2, DateTime.Now);
        Put(newExe, 2, DateTime.Now);
        // The mark file is read from the temp folder.
        OldProjectManagement.LocalFolder = () => temp;
        // The new exe reports the marked version; any other exe reports an older one.
        OldProjectManagement.Result Run() => OldProjectManagement.Run(baseDir, installed, "apps/ProgressBoard/pb.exe",
            exe => Path.GetFullPath(exe) == newExe ? "A03.1001.A0001" : "A03.0930.A0035", DateTime.UtcNow);
        // A mark is three lines: the version, the current UTC time and the new exe's path.
        void Mark(string version) => WriteAllLines(Path.Combine(temp, OldProjectManagement.MarkFile), [version, DateTime.UtcNow.ToString("O"), newExe]);
        // No mark, nothing moved.
        Assert.Equal(OldProjectManagement.State.Nothing, Run().State);
        Mark("A03.1002.A0001"); // the running copy does not report the marked version: a stale mark
        Assert.Equal(OldProjectManagement.State.Nothing, Run().State);
        // The mark now matches what the running copy reports, so the old folder is moved.
        Mark("A03.1001.A0001");
        var moved = Run();
        Assert.Equal((OldProjectManagement.State.Moved, OldProjectManagement.DoneText, Path.GetDirectoryName(oldExe)), (moved.State, moved.Report, moved.MovedFrom));
        // The moved folder goes into the keep folder under the installed apps, named with the old
        // prefix.
        Assert.StartsWith(Path.Combine(installed, "apps", OldProjectManagement.KeepFolder, OldProjectManagement.OldPrefix), moved.MovedTo);
        // The old exe travels with its folder, and the new exe is left in place.
        Assert.Equal((true, true), (Exists(Path.Combine(moved.MovedTo!, "pb.exe")), Exists(newExe)));
        // A second run finds the move done and reports AlreadyDone both times it is called.
        Assert.Equal((OldProjectManagement.State.AlreadyDone, OldProjectManagement.DoneText), (Run().State, Run().Report));
    }
}
