/*
 * Reports this PC's state to the server's status endpoint, and turns the server's per-user
 * connection records into text for a user list. CommonLoginVersion and ProjectManagementVersion
 * read local version information. Body builds the anonymous JSON payload, and SendPresenceAsync or
 * ReportInBackground hand it to the replaceable Send delegate, which by default posts it with
 * HttpClient. PendingUpdateResult is shared static state that ReportInBackground reads and clears,
 * so a stored update result rides on at most one report. On the display side, WithConnections
 * matches rows to Connection records by trimmed, lower-cased email, and Text picks one status
 * sentence by a fixed priority order.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

using LandeRia;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// この PC の今を、「最後に開いた時」を待たずに運用コントロールへ知らせる。
/// 共通ログインのバージョンは自分の框自身を見ればわかるが、プロジェクト管理は別の
/// EXE なので、最後にこの PC で開いた版を控えから読んで一緒に送る。
/// </summary>
public static class DesktopStatus
{
    /// <summary>この PC の共通ログインの版（框と並ぶ「バージョン.txt」）。読めなければ空。</summary>
    public static string CommonLoginVersion()
    {
        try
        {
            // The version file is looked up next to the running executable through
            // AppContext.BaseDirectory, not in the current working directory.
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "バージョン.txt");
            // A missing file gives an empty string instead of an exception, and a leading U+FEFF
            // that survives reading is removed so the version shows cleanly.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim().TrimStart('\uFEFF') : "";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into an empty string; any other exception
            // reaches the caller.
            return "";
        }
    }

    /// <summary>
    /// プロジェクト管理（IXVOFEN のほうが起動し、その床に入れた EXE）の版。
    /// 施策格納庫（brilevio-compliance）は起動もここで行うインストーラなので対象外。
    /// </summary>
    public static string ProjectManagementVersion()
    {
        try
        {
            // The manifest entry is matched by exact, case-sensitive AppId, and if the id appears
            // twice the first entry wins.
            var entry = AppLaunchManifest.Load(AppContext.BaseDirectory).Apps
                .FirstOrDefault(a => a.AppId == "brilevio.progressboard");
            // A manifest without the entry gives the same empty string as an unreadable version.
            if (entry == null) return "";
            // Roots are tried in the order returned, and the first root that holds the executable
            // decides the result; later roots are not checked even if that version comes back
            // null.
            foreach (var root in AppInstallPlaces.Roots(AppContext.BaseDirectory))
            {
                // Manifest paths use forward slashes, which are swapped for the platform separator
                // before combining.
                var candidate = System.IO.Path.Combine(root,
                    entry.ExecutableRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
                if (System.IO.File.Exists(candidate))
                {
                    // A null version becomes an empty string, so callers always get a non-null
                    // string.
                    return SharedUpdate.InstalledVersion(candidate) ?? "";
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.IO.InvalidDataException or JsonException or ArgumentException or NotSupportedException)
        {
        }
        // Reached when no root holds the executable or one of the listed exceptions was caught.
        return "";
    }

    /// <summary>送る中身。順と意味は契約。</summary>
    public static object Body(
        string sessionHandle,
        string pcName,
        string commonLogin,
        string projectManagement,
        string? storageNote = null,
        string? updateResult = null,
        string? oldProjectManagement = null,
        bool? projectManagementOpen = null,
        bool? signedOut = null) =>
        new
        {
            session_handle = sessionHandle,
            pc_name = pcName,
            common_login_version = commonLogin,
            project_management_version = projectManagement,
            storage_connected = (bool?)null,
            storage_note = storageNote,
            update_result = updateResult,
            old_project_management = oldProjectManagement,
            // このPCの「今」の2つ。null なら据え置く（旧クライアント互換）。
            project_management_open = projectManagementOpen,
            signed_out = signedOut
        };

    /// <summary>
    /// 今の状態を NWSサーバーへ送る（POST /api/v3/desktop/status-report）。届いたら
    /// true、つながらない・古いサーバー・途中で止まったなら false。
    /// </summary>
    public static async Task<bool> SendPresenceAsync(bool projectManagementOpen, bool signedOut = false)
    {
        // Without a session handle, nothing is sent and false is returned without any network
        // call.
        var session = BrilevioLoginWindow.LastCentralSession;
        if (string.IsNullOrEmpty(session?.SessionHandle)) return false;

        try
        {
            // Both version lookups run before Send, the storage, update and cleanup fields stay
            // null, and PendingUpdateResult is left untouched.
            return await Send(Body(session.SessionHandle, Environment.MachineName,
                CommonLoginVersion(), ProjectManagementVersion(), null, null, null,
                projectManagementOpen, signedOut));
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            AppLog.Write("この PC の今を送る途中で止まった：" + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// この PC が一番新しい IXVOFEN の版を取りにいった結果。次の送るに一度だけ
    /// 乗せ、置いてから空にする。
    /// </summary>
    public static string? PendingUpdateResult { get; set; }

    /// <summary>
    /// この PC の今の状態を一度だけ送る。直近の EscrowOutcome
    /// から出す文と、取っておいた更新の結果を、運用コントロールの「PC」列へ届ける。ネットワーク
    /// の結果を待たなくてよい経路なので投げっぱなしにして、起動を止めない。
    /// </summary>
    public static void ReportInBackground(CentralSessionContext? session)
    {
        // Returning here leaves PendingUpdateResult in place for a later report, because it is
        // cleared only after this check.
        if (string.IsNullOrEmpty(session?.SessionHandle)) return;

        // The storage note is taken from the outcome at call time, before the background task
        // starts.
        string? storage = StorageNote(NasEscrow.LastOutcome);
        // 更新の結果は一度だけ乗せて、置いたら空にする（次のテナント・次の起動で
        // 古い話を送り続けない）。
        string? update = PendingUpdateResult;
        // The result is cleared before the send, so it is dropped even if that send later fails.
        PendingUpdateResult = null;
        // The task is discarded and not awaited; the code inside catches and logs its own
        // failures, so the caller is never blocked.
        _ = Task.Run(async () =>
        {
            // 古いプロジェクト管理の片付けの結果を同じ通信で知らせる。
            string? oldProjectManagement = null;
            try
            {
                // Cleanup runs inside the task before the body is built, so its report goes out in
                // the same request; if cleanup fails the field stays null and the send still
                // happens.
                oldProjectManagement = OldProjectManagement.RunHere().Report;
            }
            catch (Exception ex)
            {
                AppLog.Write("古いプロジェクト管理の片付けで止まった：" + ex.GetType().Name);
            }

            // The two presence flags are not passed, so they go out as null.
            var body = Body(
                session.SessionHandle,
                Environment.MachineName,
                CommonLoginVersion(),
                ProjectManagementVersion(),
                storageNote: storage,
                updateResult: update,
                oldProjectManagement: oldProjectManagement);
            try
            {
                // 届いたか（古いサーバー・つながらない）。
                if (!await Send(body))
                {
                    // False covers both a non-2xx reply and a network error that RealSendAsync
                    // turned into false.
                    AppLog.Write("この PC の様子を NWSサーバーへ送れなかった（古いサーバーか、つながらない）");
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("この PC の様子を送る途中で止まった：" + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// NAS（テナント別）の状態から、この PC の運用コントロールへ送る文。手で入れた NAS の名前でつながっているときだけ
    /// 文を返し、それ以外は null。
    /// </summary>
    public static string? StorageNote(NasEscrow.Outcome outcome) =>
        outcome == NasEscrow.Outcome.SkippedForeign ? HandEnteredNote : null;

    /// <summary>
    /// 手で入れた NAS の名前のときの、運用コントロールに乗せる文。
    /// 「パスワードが使えなくなる」とは言わない（手引きは並んで出る経路で書く）。
    /// </summary>
    public const string HandEnteredNote = "この PC は、手で入れた NAS の名前でつながっています（配った名前とパスワードは使っていません）";

    /// <summary>
    /// 一覧に出す「この PC の接続」の状態——案内を送った／パスワード
    /// を決めた／最後に使った：PC名（框の版・プロジェクト管理の版）／PCの承認を待って
    /// いる N 台。
    /// </summary>
    /// <param name="OldProjectManagement">このPCの古いプロジェクト管理の片付けの報告</param>
    public sealed record Connection(
        string Email,
        bool? InviteSent,
        bool PasswordSet,
        DateTime? LastLoginAtUtc,
        string? LastPcName,
        int PendingPcs,
        string? CommonLoginVersion,
        string? ProjectManagementVersion,
        bool? StorageConnected,
        string? StorageProblem,
        string? LastUpdateResult = null,
        string? OldProjectManagement = null);

    /// <summary>
    /// 一覧に出す「この PC の接続」の文。案内を送れなかった／更新できなかった／
    /// パスワードがまだ／PCの承認待ち／保存領域につながらない／まだログインしていない、
    /// のどれでもなければ「使えています」に PC名と版を並べる。
    /// </summary>
    public static string Text(Connection c)
    {
        // 案内のメールが送れなかったときは、隠さずそのことを書く。
        if (c.InviteSent == false)
        {
            // This is checked first, so a failed invite outranks every other state, including a
            // password that is already set.
            return "案内のメールを送れませんでした（［案内を送り直す］）";
        }
        // 更新の失敗を「使えている」の後ろに埋もれさせない。
        if (c.LastUpdateResult?.StartsWith("更新できなかった", StringComparison.Ordinal) == true)
        {
            // The match is an ordinal prefix check, and a null LastUpdateResult never matches.
            return "IXVOFEN の新しい版を入れられませんでした（前の版で使っています）";
        }
        if (!c.PasswordSet)
        {
            // InviteSent can only be true or null here, and null shows a dash.
            return c.InviteSent == true ? "案内を送りました（パスワードはまだ）" : "—";
        }
        if (c.PendingPcs > 0)
        {
            // For example, PendingPcs 2 gives "（2 台）".
            return $"PC の承認を待っています（{c.PendingPcs} 台）";
        }
        if (c.StorageConnected == false)
        {
            // Only non-blank parts are joined: PC name "PC01" with problem "timeout" gives
            // "PC01・timeout", and if both are blank the parentheses are empty.
            var why = string.Join("・", (new[] { c.LastPcName, c.StorageProblem })
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return $"会社のデータの保存領域（共有フォルダー）につながりません（{why}）";
        }
        // つながったかわからないときは、届いた問題の文をそのまま出す（PC名があれば添える）。
        if (c.StorageConnected == null && !string.IsNullOrWhiteSpace(c.StorageProblem))
        {
            // When connection is unknown but a problem text arrived, that text is shown with the
            // PC name appended if present.
            return c.StorageProblem + (string.IsNullOrWhiteSpace(c.LastPcName) ? "" : "（" + c.LastPcName + "）");
        }
        if (c.LastLoginAtUtc == null)
        {
            // Reached only when the password is set, no PC is pending and no storage problem
            // applies.
            return "パスワードを決めました（まだログインしていません）";
        }
        // Blank fields are skipped, so a record with only LastPcName "PC01" gives "使えています・PC01".
        var parts = new List<string> { "使えています" };
        if (!string.IsNullOrWhiteSpace(c.LastPcName)) parts.Add(c.LastPcName);
        if (!string.IsNullOrWhiteSpace(c.CommonLoginVersion)) parts.Add("IXVOFEN " + c.CommonLoginVersion);
        if (!string.IsNullOrWhiteSpace(c.ProjectManagementVersion)) parts.Add("プロジェクト管理 " + c.ProjectManagementVersion);
        if (!string.IsNullOrWhiteSpace(c.OldProjectManagement)) parts.Add(c.OldProjectManagement!);
        return string.Join("・", parts);
    }

    /// <summary>一覧行に、取れた接続状態を重ねる（届かなければ何もしない＝一覧は一覧として残る）。</summary>
    public static List<UserListRow> WithConnections(IEnumerable<UserListRow> rows, IReadOnlyList<Connection>? connections)
    {
        // With no connection data, the rows come back as a new list, unchanged.
        if (connections == null || connections.Count == 0) return rows.ToList();

        // Emails are keyed trimmed and lower-cased, and when two records share an email the first
        // is kept.
        var by = connections
            .GroupBy(c => c.Email.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());
        return rows.Select(row =>
        {
            // Rows with no matching record are returned unchanged.
            if (!by.TryGetValue(row.UserName.Trim().ToLowerInvariant(), out var c)) return row;
            // The status becomes "使える" only when the password is set and the row shows one of
            // these two exact not-yet-registered texts; any other text is kept.
            var status = c.PasswordSet && (row.StatusText == "案内を送った（まだパスワードを決めていない）" ||
                                           row.StatusText == "未登録！（案内の期限が切れました）")
                ? "使える"
                : row.StatusText;
            // The pattern binds before &&, so the server time fills in only when the row shows "—"
            // or "" and the server has a value; a null row text is kept. The value is marked UTC
            // before local formatting.
            var lastLogin = row.LastLoginText is "—" or "" && c.LastLoginAtUtc != null
                ? UserListRow.LocalTimeText(DateTime.SpecifyKind(c.LastLoginAtUtc.Value, DateTimeKind.Utc))
                : row.LastLoginText;
            // The with-expression copies the row and replaces only these three properties.
            return row with { StatusText = status, LastLoginText = lastLogin, ConnectionText = Text(c) };
        }).ToList();
    }

    /// <summary>
    /// Web defaults use camelCase naming, which leaves the payload's all-lowercase property names
    /// as they are.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 送信を本当に行う関数（差し替え口。既定は POST /api/v3/desktop/status-report）。
    /// 戻り値は「サーバーが受けた（2xx）」か——送れなかった
    /// とき（古いサーバー・つながらない）は false だけ返して、起動・ログインは止めない。
    /// </summary>
    public static Func<object, Task<bool>> Send { get; set; } = RealSendAsync;

    private static async Task<bool> RealSendAsync(object body)
    {
        try
        {
            // A new client is made for each call, with the base address from the environment and a
            // 10-second timeout; a timeout surfaces as TaskCanceledException.
            using var http = new HttpClient { BaseAddress = ServerEndpointPolicy.FromEnvironment(), Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.PostAsJsonAsync("api/v3/desktop/status-report", body, Json);
            // Any 2xx reply gives true, and any other status gives false without throwing.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Only these three exception types become false, for example InvalidOperationException
            // from a relative URI with no base address; other exceptions reach the callers, which
            // log them.
            return false;
        }
    }

}
