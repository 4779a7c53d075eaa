/*
 * Checks the admin jobs through their UI-free parts: the HTTP clients are driven by QueuedCentral,
 * which answers each request with the next queued reply and records the method, path, query and
 * body, so each test asserts both what a call returned and what went over the wire. Local pieces
 * such as AdminNotices, PendingRegistrations, UserListRow, MobileSync and the policy gateways
 * write into a per-test temporary folder. WpfAdminHookTests swaps static hooks (the onboarding
 * folder, the log folder, the Sid provider and the update-version hooks) and restores them in
 * Dispose. It sits in a shared collection so tests touching those statics don't run at the same
 * time. WindowsFactAttribute skips tests whose path loads WPF types on other systems.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AltaRo.Wpf;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Security.Tests;

/// <summary>The WPF library's admin jobs (W1–W16) through the WPF-free parts their windows call.</summary>
public sealed class WpfAdminTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test method, so each test gets its own folder; the "N"
    /// format gives 32 hex digits with no hyphens, keeping the name a single path segment.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpf-admin-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Recursive delete removes the folder together with whatever databases, marks and setting
    /// files a test left in it.
    /// </summary>
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>Answers queued replies in turn and keeps each call ("METHOD /path?query") with its body.</summary>
    private sealed class QueuedCentral
    {
        /// <summary>
        /// One reply per request, consumed in the order given; Queue.Dequeue throws
        /// InvalidOperationException on an empty queue, so a test whose client makes more calls
        /// than it queued does not pass silently.
        /// </summary>
        private readonly Queue<Func<HttpResponseMessage>> replies;

        public QueuedCentral(params Func<HttpResponseMessage>[] replies)
        {
            this.replies = new(replies);
            // The call is recorded before the reply is produced, so a reply that throws (Offline)
            // still leaves its call in Seen; tests that count Seen rely on this.
            Http = ReplyHandler.Client(new ReplyHandler((request, body) =>
            {
                // Uri.PathAndQuery keeps percent-escapes, which is why the route assertions
                // compare escaped forms such as %2B, %40, %20 and %2F.
                Seen.Add((request.Method + " " + request.RequestUri!.PathAndQuery, body));
                return this.replies.Dequeue()();
            }));
        }

        public HttpClient Http { get; }
        public List<(string Call, string Body)> Seen { get; } = [];
        public IEnumerable<string> Calls => Seen.Select(s => s.Call);
        /// <summary>
        /// Parses a recorded body as JSON; only meaningful for calls that sent a JSON body, since a
        /// GET's body would not parse.
        /// </summary>
        public JsonElement Sent(int index) => JsonDocument.Parse(Seen[index].Body).RootElement;
    }

    private static Func<HttpResponseMessage> Ok(string json = "{}") => () => ReplyHandler.Json(HttpStatusCode.OK, json);
    private static Func<HttpResponseMessage> Reply(HttpStatusCode status, string json = "{}") => () => ReplyHandler.Json(status, json);
    /// <summary>
    /// Throwing HttpRequestException is the case the clients report as AppPermissionFailure.Offline
    /// in the tests below.
    /// </summary>
    private static readonly Func<HttpResponseMessage> Offline = () => throw new HttpRequestException("offline");
    /// <summary>
    /// Folds a result into its failure kind and message so one assertion checks both.
    /// </summary>
    private static (AppPermissionFailure?, string) Pair<T>(AppPermissionResult<T> r) => (r.Failure, r.Message);
    /// <summary>
    /// A green backup lamp, so tests aimed at other lamps see no backup notice in their results.
    /// </summary>
    private static readonly StatusItem BackupOk = new("バックアップの状態", "設定あり", StatusColor.Ok, "");

    /// <summary>
    /// The snapshot holds a failing health lamp, an unset backup lamp, token use of 1200 against
    /// 1000 included, and 2 employees without any app; AdminNotices.From turns these into four
    /// notices ordered worst first, and the banner names the worst one and counts the rest.
    /// </summary>
    [Fact]
    public void W1_AdminNoticesComeFromTheLampsWorstFirstAndTheBannerNamesTheWorst()
    {
        var pm = new AppSettingsSnapshot(
            AppAdminStatus.Health(false, true, null),
            AppAdminStatus.ContractOf(true, "", ""),
            new StatusItem("バックアップの状態", "未設定", StatusColor.Bad, ""),
            AppAdminStatus.Token(new TokenCompanyUsage(1000, 1200, null, null), ""),
            AppAdminStatus.WithoutAnyApp(2), 5, true);

        // The null is the session's contract text; with none, only the lamps decide.
        var notices = AdminNotices.From(pm, null);

        Assert.Equal([NoticeAction.Company, NoticeAction.Backup, NoticeAction.TokenUsage, NoticeAction.AppUsers], notices.Select(n => n.Action));
        // Dropping the backup-missing notice leaves three, so the banner shows the Company
        // notice's short text plus "ほか 2 件" (two others): 4 notices minus 1 is 3, the worst named
        // and 2 counted.
        var shown = AdminNotices.WithoutBackupNudge(notices);
        Assert.DoesNotContain(shown, n => n.Short == AdminNotices.BackupMissingShort);
        Assert.Equal("データの保存領域が未設定か届かない（ほか 2 件）", AdminNotices.BannerText(shown));
        // Update notices go first, the IXVOFEN self-update on top, whatever their level.
        var import = new AdminNotice(NoticeLevel.Blue, "新しい版", "", "新しい版", NoticeAction.ImportUpdate);
        var self = new AdminNotice(NoticeLevel.Blue, "IXVOFEN", "", "IXVOFEN", NoticeAction.UpdateSelf);
        // The two update notices are appended last and in the reverse of the expected order, so
        // the check proves UpdatesFirst reorders them rather than keeping insertion order.
        Assert.Equal([self, import, shown[0]], AdminNotices.UpdatesFirst([.. shown, import, self]).Take(3));
        // A banner of only update notices counts them instead of naming one, and an empty list
        // reads 正常.
        Assert.Equal("お知らせ 1 件", AdminNotices.BannerText([import]));
        Assert.Equal("正常", AdminNotices.BannerText([]));
    }

    [Fact]
    public void ContractNoticesAreRedWhenExpiredOrWithinThreeDaysAndAreNotRepeatedFromTheLamp()
    {
        // Every lamp but the contract is set so it raises nothing, which lets each assertion below
        // use Single() on the contract notice alone.
        AppSettingsSnapshot With(StatusItem contract) => new(AppAdminStatus.Health(true, true, null), contract, BackupOk,
            AppAdminStatus.Token(new TokenCompanyUsage(0, 5, null, null), ""), null, 1, true);
        // A contract lamp given an expiry text reads 期限切れ with a Bad colour.
        var expired = AppAdminStatus.ContractOf(true, "契約の期限が過ぎました", "");
        Assert.Equal(("期限切れ", StatusColor.Bad), (expired.Value, expired.Color));

        // The session's contract text and the lamp of the same contract give one notice, not two.
        Assert.Equal((NoticeLevel.Red, "契約の期限"), AdminNotices.From(With(expired), "契約の期限が過ぎました").Select(n => (n.Level, n.Short)).Single());
        Assert.Equal((NoticeLevel.Red, "ご契約の期限が切れています"), AdminNotices.From(With(expired), null).Select(n => (n.Level, n.Title)).Single());
        // ContractLevel turns the remaining-day count into a level: 2 or 3 days is Red, 4 days is
        // Orange, and a contract lamp reported false without a text is Orange as well.
        Assert.Equal(NoticeLevel.Red, AdminNotices.From(With(AppAdminStatus.ContractOf(true, "残り 2 日で切れます", "")), null).Single().Level);
        Assert.Equal(NoticeLevel.Orange, AdminNotices.From(With(AppAdminStatus.ContractOf(false, "", "")), null).Single().Level);
        Assert.Equal(NoticeLevel.Red, AdminNotices.ContractLevel("あと 3 日で切れます"));
        Assert.Equal(NoticeLevel.Orange, AdminNotices.ContractLevel("残り 4 日"));
        // A lamp that is only unknown raises no notice.
        Assert.Empty(AdminNotices.From(With(AppAdminStatus.ContractOf(null, "", "")), null));
    }

    /// <summary>
    /// Health(false, …, reason) is a failure whose detail carries the reason after 理由：, and
    /// HealthBroken sees it as broken; Health(null, …) is only unknown (調査中) and not broken. For
    /// tokens, 800,000 used of 1,000,000 included gives a near-limit detail, and exactly 1,000,000
    /// of 1,000,000 stays Ok, so the lamp turns Bad only above the included amount, as with
    /// 1,200,000 in W7.
    /// </summary>
    [Fact]
    public void TheHealthLampTellsAFailureFromAnUnknownAndTheTokenLampTurnsRedOnlyOverTheIncludedAmount()
    {
        var broken = AppAdminStatus.Health(false, null, null, "回線が切れています");
        Assert.Equal(("異常", StatusColor.Bad, true), (broken.Value, broken.Color, AppAdminStatus.HealthBroken(broken.Detail)));
        Assert.Contains("理由：回線が切れています", broken.Detail);
        var unknown = AppAdminStatus.Health(null, true, null);
        Assert.Equal(("調査中", StatusColor.Unknown, false), (unknown.Value, unknown.Color, AppAdminStatus.HealthBroken(unknown.Detail)));
        Assert.Contains(AppAdminStatus.UnknownReason, unknown.Detail);
        Assert.Equal(StatusColor.Ok, AppAdminStatus.Health(true, true, null).Color);
        Assert.StartsWith("もうすぐ上限です。", AppAdminStatus.Token(new TokenCompanyUsage(1_000_000, 800_000, null, null), "").Detail);
        Assert.Equal(StatusColor.Ok, AppAdminStatus.Token(new TokenCompanyUsage(1_000_000, 1_000_000, null, null), "").Color);
    }

    [Fact]
    public void W2_TheCompanyFolderIsDescribedAsAShareOrAPlaceOnThisPc()
    {
        // A blank folder, after trimming, reads 未設定.
        Assert.Equal("未設定", CompanyFolderRules.Describe("  "));
        // Surrounding spaces are trimmed and a UNC path is named as a shared folder, while the
        // drive-letter case below is described as a place on this PC.
        Assert.Equal(@"共有フォルダー \\nas\ixvofen", CompanyFolderRules.Describe(@" \\nas\ixvofen "));
        // An unmapped drive letter (and any drive where the Windows network API is missing) is this PC's.
        Assert.Equal(@"この PC の Q:\IXVOFEN", CompanyFolderRules.Describe(@"Q:\IXVOFEN"));
        Assert.Equal(@"\\nas\ixvofen", CompanyFolderRules.ToShare(@" \\nas\ixvofen ").Folder);
        // An empty folder has no free-space figure, so FreeBytes returns null.
        Assert.Null(CompanyFolderRules.FreeBytes(""));
    }

    [Fact]
    public void W3_EmployeeRowsShowRoleStatusTitleAndLocalLoginTime()
    {
        // A fixed UTC time keeps the row's notification timestamps fixed.
        var now = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
        var db = new AuthDatabase(temp);
        db.Initialize();
        var profiles = new UserProfileRepository(db);
        // Save returns null on success; the saved title later fills the row's PositionTitle.
        Assert.Null(profiles.Save(new("boss@example.com", null, "", null, "部長")));
        var loginUtc = new DateTime(2026, 3, 1, 23, 30, 0, DateTimeKind.Utc);
        var notice = new UserRegistrationNotificationView(Guid.NewGuid(), 2, "hana@example.com", "件名", "本文", "fp",
            UserRegistrationNotificationState.Pending, 0, "", now, now);
        // The ledger hands back UTC times without a kind.
        var admin = UserListRow.From(new StoredUser { Id = 5, UserName = "boss@example.com", DisplayName = "Boss", Role = UserRole.Admin, IsEnabled = true,
            LastLoginAt = DateTime.SpecifyKind(loginUtc, DateTimeKind.Unspecified) }, now, null, profiles.Get("boss@example.com"));
        var stopped = UserListRow.From(new StoredUser { Id = 2, UserName = "hana@example.com", DisplayName = "花子", Role = UserRole.User, IsEnabled = false }, now, notice, profiles.Get("hana@example.com"));
        var serverOnly = new UserListRow(0, "new@example.com", "", "利用者", "案内を送った", null, null, "対象外");

        // The expected login text is built with ToLocalTime from the same UTC instant, so the
        // assertion holds in any time zone while proving the row treats an Unspecified time as
        // UTC.
        Assert.Equal(("管理者", StoredUser.StatusActive, loginUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), "対象外", (Guid?)null),
            (admin.RoleText, admin.StatusText, admin.LastLoginText, admin.NotificationState, admin.NotificationId));
        // A disabled user with no login shows the stopped status and "—", and the notification
        // state and id come from the pending notice passed in; the admin row got no notice and
        // shows 対象外 with no id.
        Assert.Equal(("利用者", StoredUser.StatusStopped, "—", "Pending", (Guid?)notice.NotificationId),
            (stopped.RoleText, stopped.StatusText, stopped.LastLoginText, stopped.NotificationState, stopped.NotificationId));
        // 役職 comes from the ledger's profile; an employee without one shows "—".
        Assert.Equal(("部長", "—"), (admin.PositionTitle, stopped.PositionTitle));
    }

    [Fact]
    public async Task W4_ARegistrationGoesToTheServerWithRoleAndOperationAndIsKeptAsPendingUnderTheSameOperation()
    {
        // The reply gives a first code but no hours, so the 72 checked below matches the span
        // between the start and end times passed in.
        var central = new QueuedCentral(Ok($$"""{"userId":"{{Guid.NewGuid()}}","code":"REGISTERED","status":"Invited","invitationSent":true,"firstCode":"K7Q2-9XPA"}"""));
        var start = DateTime.UtcNow;
        var sent = await new AppPermissionClient(central.Http).RegisterEmployeeAsync(
            "hana@example.com", "project-management", start, start.AddHours(72), "register-1", CancellationToken.None, "花子", admin: true);

        Assert.Equal(("K7Q2-9XPA", 72), (sent.Value!.FirstCode, sent.Value.FirstCodeHours));
        Assert.Equal("POST /api/v3/admin/employees", central.Calls.Single());
        var body = central.Sent(0);
        // admin: true is sent as role "Admin", next to the e-mail, app code, operation id and
        // display name under the server's property names.
        Assert.Equal(["hana@example.com", "project-management", "register-1", "花子", "Admin"],
            new[] { "email", "appCode", "operationId", "displayName", "role" }.Select(p => body.GetProperty(p).GetString()));

        // The local half: the registration is kept beside the ledger under the same operation until the ledger has it.
        Assert.True(PendingRegistrations.Add(temp, " Hana@Example.com", "register-1", "Admin", "花子"));
        Assert.Equal(new PendingRegistrations.Entry("register-1", "Admin", "花子"), PendingRegistrations.Get(temp, "hana@example.com"));
        PendingRegistrations.Remove(temp, "HANA@example.com");
        Assert.Null(PendingRegistrations.Find(temp, "hana@example.com"));
    }

    [Fact]
    public async Task RegistrationRefusalsShowTheServersReasonAndAnUnansweredOneIsOffline()
    {
        // Five replies for five calls, in order: a 409 operation conflict, a 400 with a server
        // message, a bare 403, a 200 whose body is JSON null, and a thrown HttpRequestException.
        var central = new QueuedCentral(
            Reply(HttpStatusCode.Conflict, """{"code":"OPERATION_CONFLICT","message":"違う依頼です"}"""),
            Reply(HttpStatusCode.BadRequest, """{"message":"社員が登録されていません。先に給与ソフトへ登録してください。"}"""),
            Reply(HttpStatusCode.Forbidden),
            Ok("null"),
            Offline);
        var client = new AppPermissionClient(central.Http);
        async Task<(AppPermissionFailure?, string)> Register() => Pair(await client.RegisterEmployeeAsync(
            "hana@example.com", "project-management", DateTime.UtcNow, DateTime.UtcNow.AddHours(72), "op", CancellationToken.None));

        // For the operation conflict the client shows its own ResendDifferentText rather than the
        // server's message.
        Assert.Equal((AppPermissionFailure.Refused, AppPermissionClient.ResendDifferentText), await Register());
        // A 400 carrying a message passes that message through unchanged.
        Assert.Equal((AppPermissionFailure.Refused, "社員が登録されていません。先に給与ソフトへ登録してください。"), await Register());
        Assert.Equal(AppPermissionFailure.NotAllowed, (await Register()).Item1);
        // A 200 whose body reads as null is still a refusal, not a success.
        Assert.Equal(AppPermissionFailure.Refused, (await Register()).Item1);
        Assert.Equal(AppPermissionFailure.Offline, (await Register()).Item1);
    }

    [Fact]
    public async Task W5_W11_PermissionsAreLoadedPerAppAndSavedPerEmployee()
    {
        var user = Guid.NewGuid();
        // Three replies: the permission page, then "{}" for each of the two saves.
        var central = new QueuedCentral(
            Ok($$"""
            {"appCode":"project-management","permissions":[{"code":"edit","name":"編集","tier":1,"defaultOn":true}],"useCode":"use",
             "users":[{"userId":"{{user}}","email":"hana@example.com","role":"User","uses":true,"granted":["edit"]}],
             "userCount":1,"withoutAnyApp":0,"showInPermissionScreen":true}
            """),
            Ok(), Ok());
        var client = new AppPermissionClient(central.Http);

        var page = (await client.LoadAsync("project-management")).Value!;
        Assert.Equal((user, true), (page.Users.Single().UserId, page.Users.Single().Uses));
        Assert.Equal(["edit"], page.Users.Single().Granted);
        // Ready is computed by the client from the page's data; the server JSON has no field of
        // that name.
        Assert.True(page.Permissions.Single().Ready);
        // The client sends the granted list it is given, including "export", which the loaded page
        // never listed.
        Assert.True((await client.SavePermissionsAsync("project-management", user, ["edit", "export"])).Succeeded);
        Assert.True((await client.SaveUsesAsync("project-management", user, false)).Succeeded);

        Assert.Equal(["GET /api/v3/admin/apps/project-management/permissions", "POST /api/v3/admin/apps/project-management/permissions",
            "POST /api/v3/admin/apps/project-management/uses"], central.Calls);
        Assert.Equal(user, central.Sent(1).GetProperty("userId").GetGuid());
        Assert.Equal(["edit", "export"], central.Sent(1).GetProperty("granted").EnumerateArray().Select(e => e.GetString()));
        // SaveUsesAsync posts the app switch for one user as a bare boolean.
        Assert.False(central.Sent(2).GetProperty("uses").GetBoolean());
    }

    /// <summary>
    /// Each row sets a reply status and body and the failure kind and message LoadAsync must
    /// report: 401 has a fixed sign-in-again message, 404 passes the server's message as NotReady,
    /// a 503 with a non-JSON body gets a generic refusal, and a 200 with a null body is an
    /// unreadable reply.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", AppPermissionFailure.NotAllowed, "この操作は管理者だけが行えます。管理者のメールアドレスでログインし直してください。")]
    [InlineData(404, """{"message":"古い版の NWSサーバーです"}""", AppPermissionFailure.NotReady, "古い版の NWSサーバーです")]
    [InlineData(503, "<html>", AppPermissionFailure.Refused, "NWSサーバーが受け付けませんでした。入力を確認して、もう一度お試しください。")]
    [InlineData(200, "null", AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")]
    [InlineData(0, "", AppPermissionFailure.Offline, AppPermissionClient.OfflineMessage)]
    public async Task PermissionLoadTurnsEachRefusalIntoAKindAndAMessage(int status, string body, AppPermissionFailure failure, string message)
    {
        // Status 0 stands for no HTTP answer at all and queues the throwing Offline reply instead.
        var central = new QueuedCentral(status == 0 ? Offline : Reply((HttpStatusCode)status, body));
        var result = await new AppPermissionClient(central.Http).LoadAsync("project-management");
        Assert.Equal((failure, message), (result.Failure, result.Message));
    }

    [Fact]
    public async Task W5_TheDetailReadsAndSavesTheAiNoteReissuesOrRevokesTheFirstCodeAndSetsTheMobileSwitch()
    {
        var user = Guid.NewGuid();
        // Eleven replies, in call order: three prompt reads, two prompt saves, three reissues, one
        // revoke, one mobile load and one mobile switch.
        var central = new QueuedCentral(
            Ok("""{"prompt":"敬語で"}"""), Ok(), Reply(HttpStatusCode.NotFound), Ok(), Reply(HttpStatusCode.BadRequest, """{"message":"1000 文字までです"}"""),
            Ok("""{"code":"K7Q2-9XPA"}"""), Ok("""{"code":""}"""), Reply(HttpStatusCode.Conflict, """{"message":"まだ使い始めていません"}"""),
            Ok(), Ok("""{"companyEnabled":true,"users":null}"""), Ok());
        var client = new AppPermissionClient(central.Http);

        // The address is sent in the query string, where + and @ are escaped (see the route check
        // below).
        Assert.Equal("敬語で", await client.EmployeeAiPromptAsync("a+b@example.com"));
        // No note is "", an older server or a failed read is null (the window then hides the box).
        Assert.Equal("", await client.EmployeeAiPromptAsync("a@example.com"));
        // The third read got a 404 and returns null, not "".
        Assert.Null(await client.EmployeeAiPromptAsync("a@example.com"));
        Assert.Equal("保存しました。この社員が次に AI を使うときから効きます。", (await client.SaveEmployeeAiPromptAsync("a@example.com", "短く")).Value);
        Assert.Equal((AppPermissionFailure.Refused, "1000 文字までです"), Pair(await client.SaveEmployeeAiPromptAsync("a@example.com", "長い")));

        Assert.Equal("K7Q2-9XPA", (await client.ReissueFirstCodeAsync("hana@example.com")).Value);
        // A reissue answered with an empty code is a refusal with the client's own message; a 409
        // with a message passes the server's text.
        Assert.Equal((AppPermissionFailure.Refused, "初回コードを出せませんでした。もう一度お試しください。"), Pair(await client.ReissueFirstCodeAsync("hana@example.com")));
        Assert.Equal((AppPermissionFailure.Refused, "まだ使い始めていません"), Pair(await client.ReissueFirstCodeAsync("hana@example.com")));
        Assert.Equal("この社員の初回コードを使えなくしました。", (await client.RevokeEmployeeFirstCodeAsync("hana@example.com")).Value);
        var mobile = (await client.LoadMobileAsync()).Value!;
        // A users value of null loads as an empty list rather than null.
        Assert.Equal((true, 0), (mobile.CompanyEnabled, mobile.Users.Count));
        Assert.Equal("この社員はスマホを使えるようになりました。", (await client.SetMobileUserAsync(user, true)).Value);

        // Indices 0, 3, 5, 8, 9 and 10 pick the first call of each route: prompt read, prompt
        // save, reissue, revoke, mobile load and mobile switch.
        Assert.Equal(["GET /api/v3/admin/employees/ai-prompt?email=a%2Bb%40example.com", "PUT /api/v3/admin/employees/ai-prompt",
            "POST /api/v3/admin/employees/first-code", "POST /api/v3/admin/employees/first-code/revoke", "GET /api/v3/admin/mobile",
            "PUT /api/v3/admin/mobile/users"], new[] { 0, 3, 5, 8, 9, 10 }.Select(i => central.Seen[i].Call));
        Assert.Equal("短く", central.Sent(3).GetProperty("prompt").GetString());
        Assert.Equal((user, true), (central.Sent(10).GetProperty("userId").GetGuid(), central.Sent(10).GetProperty("enabled").GetBoolean()));
    }

    /// <summary>
    /// The organisation code, admin identifier and password the notice client sends with each queue
    /// request, under the field names checked in W6.
    /// </summary>
    private static readonly ServerEmployeeNoticeCredentials Boss = new("NW-1", "boss@example.com", "secret");

    [Fact]
    public async Task W6_TheRegistrationMailIsQueuedWithTheHashOfItsBodyThenSent()
    {
        // Two replies: the queue step's answer, then the send step's.
        var central = new QueuedCentral(Ok("""{"allowed":true,"code":"QUEUED"}"""), Ok("""{"allowed":true,"code":"SMTP_ACCEPTED"}"""));
        const string mail = "ログインID: hana@example.com\nパスワードを決めてください。";

        var sent = await new ServerEmployeeNoticeClient(central.Http).QueueAndSendAsync(Boss, "op/1", "hana@example.com", "花子", mail);

        // The result is the send step's answer, not the queue step's.
        Assert.Equal(new ServerEmployeeNoticeResponse(true, "SMTP_ACCEPTED"), sent);
        // The operation id goes into the send route escaped, so its slash becomes %2F.
        Assert.Equal(["POST /api/v3/employee/login-notices", "POST /api/v3/employee/login-notices/op%2F1/send"], central.Calls);
        // The mail itself stays on this PC: only its hash goes out.
        var queued = central.Sent(0);
        // Exactly seven fields in this order, with no field for the mail text itself.
        Assert.Equal(["organizationCode", "adminIdentifier", "adminPassword", "operationId", "recipientEmail", "recipientDisplayName", "bodySha256"],
            queued.EnumerateObject().Select(p => p.Name));
        // Convert.ToHexString gives uppercase hex, so the client sends the SHA-256 of the UTF-8
        // mail text in uppercase.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mail))), queued.GetProperty("bodySha256").GetString());
        Assert.Equal("op/1", central.Sent(1).GetProperty("operationId").GetString());
    }

    [Fact]
    public async Task ARefusedQueueIsNotSentAndBlankInputIsNotAsked()
    {
        // Replies: a refused queue, an accepted queue, then a send whose body is JSON null.
        var central = new QueuedCentral(Ok("""{"allowed":false,"code":"ADMIN_DENIED"}"""), Ok("""{"allowed":true,"code":"QUEUED"}"""), Ok("null"));
        var client = new ServerEmployeeNoticeClient(central.Http);

        Assert.Equal(new ServerEmployeeNoticeResponse(false, "ADMIN_DENIED"), await client.QueueAndSendAsync(Boss, "op-1", "hana@example.com", "花子", "本文"));
        // A refused queue ends the call after one request; no send is attempted.
        Assert.Single(central.Seen);
        // The queue is accepted, but the send's null answer becomes SEND_UNAVAILABLE.
        Assert.Equal(new ServerEmployeeNoticeResponse(false, "SEND_UNAVAILABLE"), await client.QueueAndSendAsync(Boss, "op-1", "hana@example.com", "花子", "本文"));
        // A blank recipient address is turned down as NOTICE_INVALID before any request, so the
        // count stays at 3: one call, then two, then none.
        Assert.Equal(new ServerEmployeeNoticeResponse(false, "NOTICE_INVALID"), await client.QueueAndSendAsync(Boss, "op-1", " ", "花子", "本文"));
        Assert.Equal(3, central.Seen.Count);
    }

    [Fact]
    public async Task W7_UsageIsLoadedPerAppAndLimitsAreSavedUnderTheServersNames()
    {
        var user = Guid.NewGuid();
        // The company has 1,000,000 included and 1,200,000 used; the user has only a monthly
        // limit.
        var central = new QueuedCentral(
            Ok($$"""
            {"company":{"includedPerMonth":1000000,"usedThisMonth":1200000,"overageCap":null,"estimatedOverageYen":300.5},
             "users":[{"userId":"{{user}}","email":"hana@example.com","role":"User","today":1,"thisMonth":2,"total":3,"dailyLimit":null,"monthlyLimit":50000,"totalLimit":null,"onLimit":"stop"}]}
            """),
            Ok(), Ok());
        var client = new TokenUsageClient(central.Http);

        var page = (await client.LoadAsync("project-management")).Value!;
        // RemainingIncluded is 0 rather than -200,000 when use is over the included amount, and
        // the company lamp built from the same page turns Bad.
        Assert.Equal((true, 0L, 50000L), (page.UsageAvailable, page.Company.RemainingIncluded, page.Users.Single().MonthlyLimit));
        Assert.Equal(StatusColor.Bad, AppAdminStatus.Token(page.Company, "").Color);
        // A "{}" reply to a limit save reads as the client's own 保存しました.
        Assert.Equal("保存しました", (await client.SaveUserLimitAsync("project-management", new TokenUserLimit(user, 100, null, null, "notice"))).Value);
        Assert.True((await client.SaveCompanyCapAsync("project-management", 5000)).Succeeded);

        Assert.Equal(["GET /api/v3/admin/apps/project-management/token-usage", "POST /api/v3/admin/apps/project-management/token-limits",
            "POST /api/v3/admin/apps/project-management/token-company"], central.Calls);
        var limit = central.Sent(1);
        // An unset monthly limit is written as JSON null rather than left out.
        Assert.Equal((user, 100L, JsonValueKind.Null, "notice"), (limit.GetProperty("userId").GetGuid(), limit.GetProperty("dailyLimit").GetInt64(),
            limit.GetProperty("monthlyLimit").ValueKind, limit.GetProperty("onLimit").GetString()));
        // The company cap is posted as a body holding only the overageCap field.
        Assert.Equal("""{"overageCap":5000}""", central.Seen[2].Body);
    }

    [Fact]
    public async Task TokenUsageRefusalsAndOfflineAreToldApart()
    {
        // Six replies: 404, 403, an empty 204, a 200 with a null body, then two throws for the
        // last load and the cap save.
        var central = new QueuedCentral(Reply(HttpStatusCode.NotFound), Reply(HttpStatusCode.Forbidden), Reply(HttpStatusCode.NoContent, ""),
            Ok("null"), Offline, Offline);
        var client = new TokenUsageClient(central.Http);
        Task<AppPermissionResult<TokenUsagePage>> Load() => client.LoadAsync("project-management");

        // Unlike the permission load, where a 404 is NotReady, the token-usage load reports a 404
        // as Refused with its NotReadyMessage.
        Assert.Equal((AppPermissionFailure.Refused, TokenUsageClient.NotReadyMessage), Pair(await Load()));
        Assert.StartsWith("この操作はユーザー管理者だけができます。", (await Load()).Message);
        Assert.StartsWith("NWSサーバーが受け付けませんでした。", (await Load()).Message);
        Assert.Equal("NWSサーバーの返事を読めませんでした。もう一度お試しください。", (await Load()).Message);
        Assert.Equal((AppPermissionFailure.Offline, TokenUsageClient.OfflineMessage), Pair(await Load()));
        // A save that gets no answer is Offline as well.
        Assert.Equal(AppPermissionFailure.Offline, (await client.SaveCompanyCapAsync("project-management", 1)).Failure);
    }

    /// <summary>
    /// One pending personal device whose key holds a space, with no per-employee policies, a
    /// default limit of 2, and approval required.
    /// </summary>
    private static string DevicePageJson(Guid user) => $$"""
        {"devices":[{"deviceKey":"d 1","pcName":"PC-1","macAddress":"","windowsId":"","network":"","userId":"{{user}}","email":"hana@example.com",
          "ownership":"Personal","usage":"Work","state":"Pending"}],"policies":[],"defaultLimit":2,"approvalRequired":true}
        """;

    [Fact]
    public async Task W8_DevicesAreListedApprovedStoppedAndReKindedAndAPendingOneBecomesANotice()
    {
        var user = Guid.NewGuid();
        // Five replies: the page, one approval result, the page again for the row reload, then
        // "{}" for stop and for kind.
        var central = new QueuedCentral(Ok(DevicePageJson(user)),
            Ok("""{"results":[{"deviceKey":"d 1","pcName":"PC-1","approved":true,"code":"APPROVED","message":"承認しました"}]}"""),
            Ok(DevicePageJson(user)), Ok(), Ok());
        var client = new DeviceAdminClient(central.Http);

        var page = (await client.LoadAsync()).Value!;
        var notice = AdminNotices.DevicesPending(page)!;
        Assert.Equal(("承認待ち 1 台", NoticeAction.Devices), (notice.Short, notice.Action));
        // A personal PC of an employee with no policy needs personal PCs allowed first.
        Assert.Contains("個人の PC を許してから", notice.Why);
        // Once the only device is approved, nothing is pending and there is no notice.
        Assert.Null(AdminNotices.DevicesPending(page with { Devices = [page.Devices[0] with { State = "Approved" }] }));
        // A policy for the same user (limit 2, true) removes the personal-PC step from the
        // explanation.
        Assert.DoesNotContain("個人の PC", AdminNotices.DevicesPending(page with { Policies = [new(user, "hana@example.com", 2, true)] })!.Why);

        Assert.True((await client.ApproveAsync(["d 1"], CancellationToken.None)).Value!.Single().Approved);
        // Several keys go out as repeated key= parameters, each escaped, as the route check shows.
        Assert.Equal("PC-1", (await client.LoadRowsAsync(["d 1", "c"], CancellationToken.None))!.Devices.Single().PcName);
        Assert.True((await client.StopAsync("d 1", CancellationToken.None)).Succeeded);
        Assert.True((await client.SetKindAsync("d 1", "Company", "Work", CancellationToken.None)).Succeeded);

        Assert.Equal(["GET /api/v3/admin/devices", "POST /api/v3/admin/devices/approve", "GET /api/v3/admin/devices/rows?key=d%201&key=c",
            "POST /api/v3/admin/devices/d%201/stop", "POST /api/v3/admin/devices/d%201/kind"], central.Calls);
        Assert.Equal(["d 1"], central.Sent(1).GetProperty("deviceKeys").EnumerateArray().Select(e => e.GetString()));
        // Stop posts an empty JSON object as its body.
        Assert.Equal("{}", central.Seen[3].Body);
        Assert.Equal(("Company", "Work"), (central.Sent(4).GetProperty("ownership").GetString(), central.Sent(4).GetProperty("usage").GetString()));
    }

    [Fact]
    public async Task DeviceRefusalsCarryTheServersReasonAndNoKeysNeedNoCall()
    {
        // Replies are taken only by calls that reach the network; the empty LoadRowsAsync below
        // takes none.
        var central = new QueuedCentral(
            Reply(HttpStatusCode.Conflict, """{"message":"この端末はもう止まっています"}"""),
            Reply(HttpStatusCode.NotFound), Reply(HttpStatusCode.Forbidden), Ok("<html>"), Ok());
        var client = new DeviceAdminClient(central.Http);

        // No keys means no request and an empty page.
        Assert.Empty((await client.LoadRowsAsync([], CancellationToken.None))!.Devices);
        Assert.Empty(central.Seen);
        Assert.Equal((AppPermissionFailure.Refused, "この端末はもう止まっています"), Pair(await client.StopAsync("d", CancellationToken.None)));
        // A 404 reply to the policy save is reported as NotReady.
        Assert.Equal(AppPermissionFailure.NotReady, (await client.SetPolicyAsync(null, 3, false)).Failure);
        // On a 403, LoadRowsAsync returns null rather than a failed result.
        Assert.Null(await client.LoadRowsAsync(["d"], CancellationToken.None));
        // A 200 whose body is not JSON is reported by the device load as Offline with its
        // OfflineMessage.
        Assert.Equal((AppPermissionFailure.Offline, DeviceAdminClient.OfflineMessage), Pair(await client.LoadAsync()));
        Assert.Empty((await client.ApproveAsync(["d"], CancellationToken.None)).Value!);
    }

    [Fact]
    public async Task W9_CompanySettingsAreLoadedAndSavedAndTheFirstCodeTheEnrolmentWindowAndTheNetworkRoutesRoundTrip()
    {
        // The settings JSON doubles its backslashes, so the folder reads as a UNC path; later
        // replies serve the save, my-address, the first code, the revoke, the window close, an
        // address given as a number, and a 400 for a network.
        var central = new QueuedCentral(
            Ok("""
            {"settings":{"dataFolder":"\\\\nas\\ixvofen","registeredPcOnly":true,"enrollmentMethod":"code","windowMinutes":30,"windowScope":"company","windowMaxDevices":null},
             "networks":[{"cidr":"192.0.2.0/24","active":true}],"personalPcUsers":[{"email":"hana@example.com"}],
             "firstCodes":[{"codeId":"c-1","givenTo":"受付","state":"Active","expiresAtUtc":"2026-03-02T10:00:00Z"}],"windowOpen":false}
            """),
            Ok(), Ok("""{"address":"192.0.2.7/32","outer":true}"""), Ok("""{"code":"AB12-CD34","message":"30 分有効です","codeId":"c-2"}"""),
            Ok(), Ok("""{"devices":[{"pcName":"PC-9","email":"hana@example.com"}]}"""),
            Ok("""{"address":5}"""), Reply(HttpStatusCode.BadRequest, """{"message":"番号の形が違います"}"""));
        var client = new CompanySettingsClient(central.Http);

        var page = (await client.LoadAsync()).Value!;
        Assert.Equal((@"\\nas\ixvofen", "192.0.2.0/24", "Active"), (page.Settings.DataFolder, page.Networks.Single().Cidr, page.FirstCodes.Single().State));
        // The null for the maximum number of devices goes out as JSON null (checked below).
        Assert.True((await client.SaveAsync(@"\\nas\ixvofen", true, "code", 30, "company", null)).Succeeded);
        Assert.Equal(("192.0.2.7/32", true), (await client.MyAddressAsync()).Value);
        var issued = (await client.IssueFirstCodeAsync("受付の PC")).Value!;
        Assert.Equal(("AB12-CD34", "c-2", "30 分有効です"), (issued.PlainCode, issued.CodeId, issued.Message));
        // The code id is escaped in the route, so its slash becomes %2F.
        Assert.True((await client.RevokeFirstCodeAsync("c/2")).Succeeded);
        Assert.Equal("PC-9", (await client.CloseWindowAsync()).Value!.Devices.Single().PcName);

        Assert.Equal(["GET /api/v3/admin/company/settings", "POST /api/v3/admin/company/settings", "GET /api/v3/admin/company/my-address",
            "POST /api/v3/admin/company/first-code", "POST /api/v3/admin/company/first-code/c%2F2/revoke", "POST /api/v3/admin/company/window/close"], central.Calls);
        var saved = central.Sent(1);
        Assert.Equal((@"\\nas\ixvofen", 30, JsonValueKind.Null), (saved.GetProperty("dataFolder").GetString(), saved.GetProperty("windowMinutes").GetInt32(),
            saved.GetProperty("windowMaxDevices").ValueKind));
        // An address the client can't read, and the server's reason for a refused network, are told.
        Assert.Equal((AppPermissionFailure.Refused, "NWSサーバーから今の番号が分かりませんでした。"), Pair(await client.MyAddressAsync()));
        // The network add is left out of the route list above, since it comes after that check.
        Assert.Equal((AppPermissionFailure.Refused, "番号の形が違います"), Pair(await client.AddNetworkAsync("192.0.2")));
    }

    [Fact]
    public async Task W10_TheCompanyProfileLoadsWithItsLogoAndSavesUnderTheServersNames()
    {
        // Replies: the profile, raw logo bytes, an empty 204, a 403, then three saves answered
        // with a message, an empty body, and a 400 with a message.
        var central = new QueuedCentral(
            Ok("""
            {"profile":{"companyName":"NW 株式会社","headcount":12,"hasLogo":true,"logoContentType":"image/png","version":3,
              "updatedBy":"boss","updatedAtUtc":"2026-03-01T00:00:00Z","fromSignup":false},"industries":["建設"],"canEdit":true}
            """),
            () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47]) },
            Reply(HttpStatusCode.NoContent, ""), Reply(HttpStatusCode.Forbidden),
            Ok("""{"message":"受け付けました"}"""), Ok(""), Reply(HttpStatusCode.BadRequest, """{"message":"会社名が空です"}"""));
        var client = new CompanyProfileClient(central.Http);

        var page = (await client.LoadAsync(CancellationToken.None)).Value!;
        // A profile reply without a memory field loads Memory as null.
        Assert.Equal(("NW 株式会社", 12, true, (string[]?)null), (page.Profile.CompanyName, page.Profile.Headcount, page.CanEdit, page.Memory));
        // The logo is handed back as the exact bytes received, with no JSON reading.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], (await client.LoadLogoAsync(CancellationToken.None)).Value);
        // No logo opens the screen without one; a refusal is still a refusal.
        Assert.True((await client.LoadLogoAsync(CancellationToken.None)) is { Succeeded: true, Value: null });
        Assert.Equal(AppPermissionFailure.NotAllowed, (await client.LoadLogoAsync(CancellationToken.None)).Failure);

        var save = new CompanyProfileSave("NW 株式会社", "建設", null, "100-0001", null, null, null, null, null, null, null, null, 12, null, null, Memory: ["月曜は会議"]);
        Assert.Equal("受け付けました", (await client.SaveAsync(save, CancellationToken.None)).Value);
        // An empty reply body to a save gives an empty message rather than a failure.
        Assert.Equal("", (await client.SaveAsync(save, CancellationToken.None)).Value);
        Assert.Equal((AppPermissionFailure.Refused, "会社名が空です"), Pair(await client.SaveAsync(save, CancellationToken.None)));
        // Distinct collapses the three profile saves into one route entry.
        Assert.Equal(["GET /api/v3/admin/company/profile", "GET /api/v3/admin/company/profile/logo", "POST /api/v3/admin/company/profile"],
            central.Calls.Distinct());
        // Index 4 is the first save, after the profile load and the three logo loads.
        var sent = central.Sent(4);
        Assert.Equal(("NW 株式会社", 12, "月曜は会議"), (sent.GetProperty("companyName").GetString(), sent.GetProperty("headcount").GetInt32(),
            sent.GetProperty("memory")[0].GetString()));
    }

    [Fact]
    public async Task W12_TheBackupScheduleIsReadInLocalTimeAndSavedAsDayAndHourSlots()
    {
        // The first reply holds one slot and a UTC last-run time; the second has null slots and a
        // last-run time that does not parse; the third answers the save.
        var central = new QueuedCentral(
            Ok("""{"enabled":true,"slots":[{"day":0,"hour":22}],"destination":"\\\\nas2\\backup","lastRunAtUtc":"2026-03-01T13:00:00Z","lastRunResult":"ok"}"""),
            Ok("""{"enabled":false,"slots":null,"destination":null,"lastRunAtUtc":"not a time"}"""),
            Ok());
        var client = new AppPermissionClient(central.Http);

        var backup = (await client.LoadBackupAsync("project-management", CancellationToken.None)).Value!;
        Assert.Equal([new BackupSlot(0, 22)], backup.Slots);
        // The expected local time is made with ToLocalTime from the same UTC instant, so the check
        // holds in any time zone.
        Assert.Equal(new DateTime(2026, 3, 1, 13, 0, 0, DateTimeKind.Utc).ToLocalTime(), backup.LastRunLocal);
        var empty = (await client.LoadBackupAsync("project-management", CancellationToken.None)).Value!;
        // Null slots read as an empty list, and a time that does not parse reads as null.
        Assert.Equal((0, (DateTime?)null), (empty.Slots.Count, empty.LastRunLocal));
        // A null destination is sent as "", and the slots keep the order given, as the exact body
        // below shows.
        Assert.True((await client.SaveBackupAsync("project-management", true, [new(0, 22), new(5, 3)], null!, CancellationToken.None)).Succeeded);

        Assert.Equal("POST /api/v3/admin/apps/project-management/backup", central.Seen[2].Call);
        Assert.Equal("""{"enabled":true,"slots":[{"day":0,"hour":22},{"day":5,"hour":3}],"destination":""}""", central.Seen[2].Body);
    }

    [Fact]
    public async Task W13_AppOptionsDefaultTheAiWorkspaceOnForAnOlderServerAndSaveTheTargetsPermission()
    {
        // The first reply has no useAiWorkspace field; the second sets it to false and has null
        // save targets.
        var central = new QueuedCentral(
            Ok("""{"useNotebookLm":true,"noteCount":3,"noteLimit":50,"saveTargets":[{"code":"minutes","name":"議事録","allowPersonalSave":true}]}"""),
            Ok("""{"useNotebookLm":false,"noteLimit":50,"saveTargets":null,"useAiWorkspace":false}"""),
            Ok());
        var client = new AppPermissionClient(central.Http);

        var options = (await client.LoadOptionsAsync("project-management")).Value!;
        // A missing useAiWorkspace field reads as true.
        Assert.Equal((true, 3, true, new SaveTarget("minutes", "議事録", true)), (options.UseNotebookLm, options.NoteCount, options.UseAiWorkspace, options.Targets.Single()));
        var off = (await client.LoadOptionsAsync("project-management")).Value!;
        // Null save targets read as an empty list.
        Assert.Equal((false, 0), (off.UseAiWorkspace, off.Targets.Count));
        Assert.True((await client.SaveOptionsAsync("project-management", false, [new SaveTarget("minutes", "議事録", false)], useAiWorkspace: false)).Succeeded);

        Assert.Equal("POST /api/v3/admin/apps/project-management/options", central.Seen[2].Call);
        // Each target is saved with only its code and allowPersonalSave, without its name, and no
        // note limit is sent.
        Assert.Equal("""{"useNotebookLm":false,"saveTargets":[{"code":"minutes","allowPersonalSave":false}],"useAiWorkspace":false}""", central.Seen[2].Body);
    }

    [Fact]
    public async Task W14_CompanySkillsAreListedInLocalTimeAndEditedRetiredOrSwitchedByTheirOwnRoutes()
    {
        var id = Guid.NewGuid();
        // Two skills: the second has an approval time of "?", which does not parse; then replies
        // for edit, the switch, and a 409 retire.
        var central = new QueuedCentral(
            Ok($$"""
            {"enabled":true,"items":[{"id":"{{id}}","scope":"company","text":"見積は税込で","approvedBy":"boss","approvedAtUtc":"2026-03-01T00:00:00Z","usedCount":4},
              {"id":"{{Guid.NewGuid()}}","scope":"personal","text":"短く","approvedBy":"hana","approvedAtUtc":"?","usedCount":0}],"companyCount":1,"personalMax":20}
            """),
            Ok(), Ok(), Reply(HttpStatusCode.Conflict, """{"message":"もう使っていません"}"""));
        var client = new AppPermissionClient(central.Http);

        var skills = (await client.LoadSkillsAsync()).Value!;
        Assert.Equal((true, 1, 20), (skills.Enabled, skills.CompanyCount, skills.PersonalMax));
        Assert.Equal(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), skills.Items[0].ApprovedAtLocal);
        // A time that does not parse reads as DateTime.MinValue here, not null as in the backup
        // schedule.
        Assert.Equal(DateTime.MinValue, skills.Items[1].ApprovedAtLocal);
        Assert.True((await client.EditSkillAsync(id, "見積は税抜で")).Succeeded);
        Assert.True((await client.SetSkillsEnabledAsync(false)).Succeeded);
        Assert.Equal((AppPermissionFailure.Refused, "もう使っていません"), Pair(await client.RetireSkillAsync(id)));

        // The skill id is placed in the route in the "D" format, with hyphens and no braces.
        Assert.Equal(["GET /api/v3/admin/skills", $"POST /api/v3/admin/skills/{id:D}/edit", "POST /api/v3/admin/skills/enabled",
            $"POST /api/v3/admin/skills/{id:D}/retire"], central.Calls);
        Assert.Equal("見積は税抜で", central.Sent(1).GetProperty("text").GetString());
        Assert.False(central.Sent(2).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task W16_TheCompanyWideAiInstructionIsReadAndSavedWithItsProhibitions()
    {
        // The stored prompt has no prohibitions field; the second reply answers the save.
        var central = new QueuedCentral(
            Ok("""{"prompt":"社名は NW と書く","aiProvider":"claude","updatedAtUtc":"2026-03-01T00:00:00Z","updatedBy":"boss"}"""),
            Ok());
        var client = new AppPermissionClient(central.Http);

        var prompt = (await client.LoadResidentAiPromptAsync(CancellationToken.None)).Value!;
        // A missing prohibitions field reads as null.
        Assert.Equal(("社名は NW と書く", "claude", "boss", (string[]?)null), (prompt.Prompt, prompt.AiProvider, prompt.UpdatedBy, prompt.Prohibitions));
        Assert.True((await client.SaveResidentAiPromptAsync("社名は NW と書く", "claude", CancellationToken.None, ["個人名を出さない"])).Succeeded);
        // The save sends the provider string and the prohibitions list under the server's names.
        Assert.Equal(("POST /api/v3/admin/company/resident-ai-prompt", "claude", "個人名を出さない"),
            (central.Seen[1].Call, central.Sent(1).GetProperty("aiProvider").GetString(), central.Sent(1).GetProperty("prohibitions")[0].GetString()));
    }

    [Fact]
    public void W28_TheSavedMobileSwitchIsWrittenWhereTheProjectManagementAppReadsIt()
    {
        var tenant = Guid.NewGuid();
        // The setting is written under the given folder, in スマホ\設定.json, the path the assertions
        // read back.
        MobileSync.WriteSetting(temp, tenant, true, true, DateTime.UtcNow);
        var setting = JsonDocument.Parse(File.ReadAllText(Path.Combine(temp, "スマホ", "設定.json"))).RootElement;
        // The tenant id is written in the "D" format, next to a contract version of 1 and the two
        // switches.
        Assert.Equal((tenant.ToString("D"), 1, true, true), (setting.GetProperty("tenantId").GetString(), setting.GetProperty("contractVersion").GetInt32(),
            setting.GetProperty("enabled").GetBoolean(), setting.GetProperty("saveConfirmed").GetBoolean()));
    }

    [Fact]
    public void W31_TheLocalPolicyGatewayReadsAReplayAsSavedAndALostRaceAsAConflict()
    {
        var db = new AuthDatabase(temp);
        db.Initialize();
        // The gateway runs over the local database for the local tenant, with user 7 as a tenant
        // admin and a valid session.
        var gateway = new AuthenticationPolicyUiGateway(new AuthenticationPolicyAdministration(db), new(AuthenticationPolicyUiGateway.LocalTenantId, 7, IsTenantAdmin: true, SessionValid: true));
        var request = new AuthenticationPolicyUiSaveRequest(Guid.NewGuid(), true, 3, 15, 1, 1, 1);
        // The first save is new; the second repeats the same operation id and is read as a replay;
        // the third uses a new operation id but the same expected versions as the first, and is
        // reported as a conflict rather than saved.
        var (saved, replay, stale) = (gateway.Save(request), gateway.Save(request), gateway.Save(request with { OperationId = Guid.NewGuid() }));
        Assert.Equal([(true, false), (true, false), (false, true)], new[] { saved, replay, stale }.Select(r => (r.Saved, r.Conflict)));
        // A replay hands back the first save's state with a message saying the saved result was
        // confirmed.
        Assert.Equal(("保存済みの結果を確認しました。", saved.State), (replay.Message, replay.State));
    }
}

/// <summary>A test whose path loads a WPF type (such as DiskWatch's colours): WPF loads only on Windows, so elsewhere it is skipped.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip makes xUnit report the test as skipped instead of running it and failing when
    /// WPF types cannot load.
    /// </summary>
    public WindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "WPF loads only on Windows"; }
}

/// <summary>Admin-top parts that run through swappable static hooks (the update check, the step folder, the log).</summary>
[Collection(StaticHooksCollection.Name)]
public sealed class WpfAdminHookTests : IDisposable
{
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpf-hooks-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so the old hook values are captured
    /// before the constructor points the hooks into the temporary folder.
    /// </summary>
    private readonly string oldSteps = OnboardingFlow.DefaultFolder;
    private readonly string oldLog = AppLog.Folder;
    private readonly Func<string> oldSid = CentralAuthenticationPolicyUiGateway.Sid;

    public WpfAdminHookTests()
    {
        // Onboarding steps and the log are written under this test's temporary folder, which
        // Dispose deletes.
        OnboardingFlow.DefaultFolder = Path.Combine(temp, "steps");
        AppLog.Folder = Path.Combine(temp, "log");
    }

    public void Dispose()
    {
        OnboardingFlow.DefaultFolder = oldSteps;
        AppLog.Folder = oldLog;
        // Sid is set only by the central gateway test, but it is put back after every test so no
        // test leaves its value behind.
        CentralAuthenticationPolicyUiGateway.Sid = oldSid;
        Directory.Delete(temp, true);
    }

    [Fact]
    public async Task W31_TheCentralPolicyGatewayIsMadeFromTheSessionAndReadsAReplayAsSavedAndA409AsAConflict()
    {
        // A session that expires in an hour and carries a device proof; it is reused below with an
        // expiry in the past.
        var session = new CentralSessionContext("h-1", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, DateTimeOffset.UtcNow.AddHours(1), DeviceProof: "p");
        var receipt = JsonSerializer.Serialize(new CentralSettingsManageReceipt(session.TenantId, session.UserId, session.DeviceId, 1, 1, "Settings.Manage", true, "ALLOWED",
            DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(10), "v1", Guid.NewGuid(), Guid.NewGuid(), "brilevio.progressboard", new string('a', 64), new string('b', 64), new string('c', 64)));
        // The stored setting value is itself a JSON string inside the reply, with its own escaped
        // quotes.
        string Saved(bool replayed) => $$$"""{"succeeded":true,"replayed":{{{(replayed ? "true" : "false")}}},"conflict":false,"code":"OK","setting":{"value":"{\"requireMfa\":false,\"maxFailedAttempts\":5,\"lockoutMinutes\":30}","version":1}}""";
        // Replies for the three saves in order: new, replayed, then a 409 version conflict.
        var saves = new Queue<(int, string)>([(200, Saved(false)), (200, Saved(true)), (409, """{"succeeded":false,"conflict":true,"code":"AUTH_POLICY_VERSION_CONFLICT"}""")]);
        // The loopback server answers the receipt and the read by route and takes any other call
        // from the save queue.
        using var server = new LoopbackServer((call, _) => call switch
        {
            "POST /api/v3/desktop/settings-manage-receipt" => (200, receipt),
            "POST /api/v3/desktop/authentication-policy/read" => (200, """{"requireMfa":true,"maxFailedAttempts":4,"lockoutMinutes":20,"version":0}"""),
            _ => saves.Dequeue(),
        });
        using var env = new EnvScope(("BRILEVIO_SERVER_URL", "http://central.example.com/"), ("BRILEVIO_SERVER_PROFILE", "local-pilot"));
        // Sid returns a fixed value, which the receipt also carries in one of its fields.
        CentralAuthenticationPolicyUiGateway.Sid = () => new string('b', 64);
        Assert.Null(await CentralAuthenticationPolicyUiGateway.CreateAsync(session)); // plain HTTP only to this PC
        Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", server.Address.ToString());
        // With the server on this PC but the session already expired, creation fails as well.
        Assert.Null(await CentralAuthenticationPolicyUiGateway.CreateAsync(session with { ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) }));
        // Neither failed creation reached the server.
        Assert.Empty(server.Seen);

        var gateway = (await CentralAuthenticationPolicyUiGateway.CreateAsync(session))!;
        // A never-saved policy (version 0) reads as version 1 and is sent back as 0.
        Assert.Equal(new AuthenticationPolicyUiState(true, 4, 20, 1, 1, 1), gateway.Read());
        var request = new AuthenticationPolicyUiSaveRequest(Guid.NewGuid(), false, 5, 30, 1, 1, 1);
        // A policy saved once (server version 1) is sent back as 1.
        var (saved, replay, lost) = (gateway.Save(request), gateway.Save(request), gateway.Save(new AuthenticationPolicyUiSaveRequest(Guid.NewGuid(), false, 5, 30, 2, 2, 2)));
        Assert.Equal([(true, false), (true, false), (false, true)], new[] { saved, replay, lost }.Select(r => (r.Saved, r.Conflict)));
        Assert.Equal((new AuthenticationPolicyUiState(false, 5, 30, 2, 2, 2), "保存済みの結果を確認しました。"), (saved.State, replay.Message));
        // Seen[0] and Seen[1] are the receipt and the read, so Seen[2] is the first save and
        // Seen[4] the third: version 1 on screen goes out as 0, and 2 goes out as 1.
        var (sent, again) = (JsonDocument.Parse(server.Seen[2].Body).RootElement, JsonDocument.Parse(server.Seen[4].Body).RootElement);
        Assert.Equal((0, 1, "Settings.Manage"), (sent.GetProperty("expectedVersion").GetInt64(), again.GetProperty("expectedVersion").GetInt64(), sent.GetProperty("receipt").GetProperty("capability").GetString()));
        // Versions that do not agree are refused before any call.
        Assert.False(gateway.Save(request with { ExpectedLockoutPolicyVersion = 6 }).Saved);
        // Five calls in all: receipt, read and three saves; the refused save added none.
        Assert.Equal(5, server.Seen.Count);
    }

    [Fact]
    public async Task W1_TheUpdateNoticeOffersTheImportOnlyWhileTheServerIsAheadOfTheShare()
    {
        // The real hooks are saved so the finally block can restore them.
        var (serverHook, localHook) = (UpdateNotice.ServerVersion, UpdateNotice.LocalVersion);
        var asked = 0;
        // The server's version is ahead of this PC's, so an import is on offer while the share has
        // nothing.
        string? server = "A03.0930.A0040", local = "A03.0930.A0035";
        UpdateNotice.ServerVersion = _ => { asked++; return Task.FromResult(server); };
        UpdateNotice.LocalVersion = () => local;
        var company = Path.Combine(temp, "company");
        // Writes the version file at the share path SharedUpdate reads, as if an import had
        // already run.
        void Imported(string version)
        {
            Directory.CreateDirectory(Path.Combine(company, "更新"));
            File.WriteAllText(Path.Combine(company, "更新", "ixvofen-project-management-setup.exe.version.txt"), version);
        }
        try
        {
            UpdateNotice.Forget();
            // Without a company folder there is no notice and the server is never asked.
            Assert.Null(await UpdateNotice.CheckAsync(null));
            Assert.Equal(0, asked);
            var notice = (await UpdateNotice.CheckAsync(company))!;
            Assert.Equal((NoticeAction.ImportUpdate, UpdateNotice.ActionLabel), (notice.Action, notice.ActionLabel));
            Assert.Contains("A03.0930.A0040", notice.Title);
            // The server's answer is kept for ten minutes.
            server = null;
            Assert.NotNull(await UpdateNotice.CheckAsync(company));
            // The answer came from the cache: the server was asked only once, though its version
            // is now null.
            Assert.Equal(1, asked);
            UpdateNotice.Forget();
            // After Forget the server is asked again, and a null version gives no notice.
            Assert.Null(await UpdateNotice.CheckAsync(company));
            // Nothing imported and this PC already has the server's version: nothing to offer.
            (server, local) = ("A03.0930.A0040", "A03.0930.A0040");
            UpdateNotice.Forget();
            Assert.Null(await UpdateNotice.CheckAsync(company));
            // Once something is imported, the share decides.
            Imported("A03.0930.A0030");
            UpdateNotice.Forget();
            // A share holding an older version than the server's still gets the notice, even
            // though this PC is current.
            Assert.NotNull(await UpdateNotice.CheckAsync(company));
            Imported("A03.0930.A0040");
            UpdateNotice.Forget();
            // Once the share holds the server's version there is nothing to offer.
            Assert.Null(await UpdateNotice.CheckAsync(company));
        }
        finally
        {
            (UpdateNotice.ServerVersion, UpdateNotice.LocalVersion) = (serverHook, localHook);
            // Clears the cache so a cached answer cannot reach other tests.
            UpdateNotice.Forget();
        }
    }

    [WindowsFact] // the import asks DiskWatch.SaveProblem first
    public async Task W24_TheImportPlacesTheServersSetupOnTheShareOnlyWhenItsHashMatchesAndThenOnlyOnce()
    {
        // The expected hash is the uppercase SHA-256 of the exact bytes the loopback server serves
        // as the setup.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("setup-bytes")));
        // Each import asks for the version text; the first two also download the setup. That gives
        // 2 + 2 + 1 = 5 calls, as the final count checks.
        using var server = new LoopbackServer((call, _) => call switch
        {
            "GET /download/ixvofen-project-management-setup.exe.version.txt" => (200, "A03.0930.A0040\n"),
            "GET /download/ixvofen-project-management-setup.exe" => (200, "setup-bytes"),
            _ => (404, ""),
        });
        var company = Path.Combine(temp, "company");
        var session = new CentralSessionContext("h-1", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, 1, DateTimeOffset.UtcNow.AddHours(1),
            DataFolder: company, ProjectManagementSetupSha256: hash);
        // The imports run inside the scope server.AsCentralServer() opens, and their calls are
        // counted in server.Seen.
        using (server.AsCentralServer())
        {
            // The admin top's 取り込む runs UpdateNotice.Import with the session that carries the saved folder.
            Assert.Equal((false, "取り込んだファイルが正しい版と合いませんでした。もう一度お試しください。"),
                await UpdateNotice.Import(session with { ProjectManagementSetupSha256 = new string('0', 64) }, CancellationToken.None));
            Assert.Null(SharedUpdate.ShareVersion(company));
            Assert.Equal((true, SharedUpdate.ImportedText), await UpdateNotice.Import(session, CancellationToken.None));
            Assert.Equal((true, SharedUpdate.AlreadyImportedText), await UpdateNotice.Import(session, CancellationToken.None));
        }
        // The version text was served with a trailing newline; the share reports it without one.
        Assert.Equal("A03.0930.A0040", SharedUpdate.ShareVersion(company));
        Assert.True(SharedUpdate.Matches(Path.Combine(company, "更新", "ixvofen-project-management-setup.exe"), hash));
        Assert.Equal(5, server.Seen.Count); // the third import asks the version only
    }

    [Fact]
    public void W1_ADiagnosisFinishedAfterItsLaunchTicksStepThreeOnceForTheAdmin()
    {
        var folder = OnboardingFlow.DefaultFolder;
        var person = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow;
        // The launch records the person, their mark as it was read at launch time, and the admin
        // whose step will be ticked.
        var launch = new PcDiagnosticDone.Launch(person, PcDiagnosticDone.ReadMark(folder, person), "boss@example.com");
        // Before step three is done, the employees step still shows a diagnosis notice.
        Assert.NotNull(PcDiagnosticNotice.NoticeFor(SetupStep.Employees, false));

        // Back on the admin top before the diagnosis wrote its mark: nothing ticks.
        Assert.False(PcDiagnosticDone.CheckFinished(launch, now, closed: false));
        Directory.CreateDirectory(folder);
        // The mark has a result line and a finish time in round-trip "O" format, equal to now.
        File.WriteAllText(Path.Combine(folder, PcDiagnosticDone.FinishedFileName(Guid.Parse(person))), "結果=A\n調べ終えた日時=" + now.ToString("O") + "\n");
        Assert.True(PcDiagnosticDone.CheckFinished(launch, now));

        // The tick is stored per admin and per window name, and 3 is the diagnosis step.
        var done = OnboardingFlow.ReadManualDone(folder, "boss@example.com", "BrilevioAdminTopWindow");
        Assert.Contains(3, done);
        Assert.Null(PcDiagnosticNotice.NoticeFor(SetupStep.Employees, done.Contains(3)));
        // The folder step shows no diagnosis notice even when the step is not done.
        Assert.Null(PcDiagnosticNotice.NoticeFor(SetupStep.Folder, false));
        // Already ticked: not written again.
        Assert.False(PcDiagnosticDone.CheckFinished(launch, now));
    }

    [Fact]
    public void ADiagnosisMarkCountsOnlyIfItChangedSinceTheLaunchHasAPlausibleTimeAndWasReadable()
    {
        var person = Guid.NewGuid().ToString();
        var mark = Path.Combine(temp, PcDiagnosticDone.FinishedFileName(Guid.Parse(person)));
        // A fixed UTC time, so the plausibility checks below have exact margins.
        var now = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        void Write(DateTime at) => File.WriteAllText(mark, "調べ終えた日時=" + at.ToString("O"));
        bool Finished(PcDiagnosticDone.Launch launch) => PcDiagnosticDone.FinishedAfter(temp, launch, now);

        Write(now.AddDays(-1));
        var before = PcDiagnosticDone.ReadMark(temp, person);
        // A mark from a day earlier that has not changed since launch does not count.
        Assert.False(Finished(new(person, before, "o")));
        // If the mark could not be read at launch, nothing counts afterwards.
        Assert.False(Finished(new(person, null, "o", beforeUnreadable: true)));
        Write(now.AddMinutes(6));
        // A finish time 6 minutes after now is too far ahead and does not count, while 4 minutes
        // ahead (below) does, so the allowed lead lies between the two.
        Assert.False(Finished(new(person, before, "o")));
        Write(now.AddMinutes(4));
        Assert.True(Finished(new(person, before, "o")));
        File.WriteAllText(mark, "結果=A");
        // A mark that lost its finish-time line does not count.
        Assert.False(Finished(new(person, before, "o")));
        // A sign-in that is no GUID has no mark file at all.
        Assert.Null(PcDiagnosticDone.ReadMark(temp, "taro@example.com"));
        // A mark that cannot be read is told apart from no mark.
        File.Delete(mark);
        Assert.Equal(PcDiagnosticDone.MarkRead.None, PcDiagnosticDone.ReadMarkState(temp, person).Read);
        // A directory at the mark's path cannot be read as a file, which ReadMarkState reports as
        // Unreadable rather than None.
        Directory.CreateDirectory(mark);
        Assert.Equal(PcDiagnosticDone.MarkRead.Unreadable, PcDiagnosticDone.ReadMarkState(temp, person).Read);
    }
}
