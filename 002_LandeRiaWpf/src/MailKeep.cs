/*
 * Keeps a background mail AI process running only while a central server allows it. After login,
 * AfterLoginAsync fetches a ticket, stores it encrypted for the current Windows user, and starts a
 * copy of this executable with the mail-only flag. That copy runs RunResident, which holds a
 * single-instance mutex and calls RoundAsync every five minutes. Each round reads the stored
 * ticket and running record, then either re-checks the allowance only, or performs a handoff under
 * a named mutex: check, revoke the old central and local sessions, wait for the old process and
 * port 5093 to clear, open new sessions, launch, and wait for health. State passes between
 * processes through files in one per-user folder: the ticket, the running record, a status file,
 * and update markers that block launches; the Ops record gathers every side effect of a handoff so
 * HandoffAsync holds only the order of steps.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LandeRia.Storage;

namespace LandeRia.Wpf;

// 第09号「AIメール」を、AIメール管理アプリが見張る経路。
//
// 中央が決める度に道具を変える。「行ってよい」即ち許可の札を取れた時だけ、
// その場限りの専用会期を作って AIメール を起こすか続けさせる。駄目だった時は、
// 動いているものを落とす。
//
// 誰が使ってよいかの判断（許可表）はここに持たない（判断は中央）。
public static class MailKeep
{
    /// <summary>
    /// OpenSessionAsync passes this application code to the session acceptance check, and keeps a
    /// central session reply only when that check accepts it for this code at the current time.
    /// </summary>
    public const string AppCode = "customer-mail-ai";
    /// <summary>
    /// The ticket and running-record files hold DPAPI-wrapped JSON written by SaveProtected, while
    /// the status file is plain JSON because it carries only a state and a reason code.
    /// </summary>
    public const string TicketFile = "許可の札.bin";
    public const string StatusFile = "許可の様子.json";
    public const string RunningFile = "動かしている会期.bin";

    // 更新側が置く待ちの印。pid・時刻・実行ファイルを持ち、他人の pid 流用を防ぐ。
    public const string UpdatePendingFile = "IXVOFEN_更新待ち.txt";

    /// <summary>
    /// These are relative paths, so they resolve against the HttpClient's BaseAddress. The issue
    /// call sends the login session handle, while check, session and revoke all send the stored
    /// ticket value together with its device proof.
    /// </summary>
    public const string IssuePath = "api/v3/desktop/mail-allowance/issue";
    public const string CheckPath = "api/v3/desktop/mail-allowance/check";
    public const string SessionPath = "api/v3/desktop/mail-allowance/session";
    public const string RevokePath = "api/v3/desktop/mail-allowance/session/revoke";

    // AIメールアプリを更新・入替する前に pid 等を書いた印があれば、起動側は
    // AI メールを起動しない。失効は自然に戻す。
    public static bool UpdatePending(params string[] roots)
        => UpdatePendingWith(ExeOfPid, DateTime.UtcNow, roots);

    /// <summary>
    /// Accepts a marker only if it has at least three lines: a positive pid, a timestamp, and an
    /// executable path. The time must be at most one minute ahead and no older than WaitMarkerLife,
    /// and the pid must map to a live process with the same full path, compared ignoring case.
    /// Example at now 12:00 UTC: a marker written at 11:55 is 5 minutes old and passes the time
    /// test, one written at 11:48 is 12 minutes old and fails, and one written at 12:02 is rejected
    /// as being in the future.
    /// </summary>
    public static bool ValidWaitMarker(string? text, DateTime nowUtc, Func<int, string?> exeOfPid)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Removing carriage returns lets CRLF and LF files split the same way; any lines after the
        // third are ignored.
        var lines = text.Replace("\r", "").Split('\n');
        if (lines.Length < 3) return false;
        if (!int.TryParse(lines[0], out var pid) || pid <= 0) return false;
        // RoundtripKind keeps a trailing Z or offset, so the conversion below is exact. A time
        // written without a zone comes back Unspecified, and ToUniversalTime then treats it as
        // local time.
        if (!DateTime.TryParse(lines[1], null, System.Globalization.DateTimeStyles.RoundtripKind,
            out var startedAt)) return false;
        startedAt = startedAt.ToUniversalTime();
        // The one-minute allowance tolerates small clock differences between the writer of the
        // marker and this process.
        if (startedAt > nowUtc.AddMinutes(1) || nowUtc - startedAt > WaitMarkerLife) return false;
        var actual = exeOfPid(pid);
        // A null result means there is no such process, it has exited, or its path could not be
        // read; in each case the marker no longer stands.
        if (actual is null) return false;
        try
        {
            var expected = lines[2];
            // An empty third line is rejected outright. GetFullPath normalizes the spelling so
            // equivalent paths match, and a malformed path lands in the catch and counts as no
            // marker.
            return expected.Length > 0
                && string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks every non-blank root and returns true as soon as one folder holds a valid marker. A
    /// root that cannot be read counts as having none. The pid lookup and the clock are parameters,
    /// so callers can supply their own.
    /// </summary>
    public static bool UpdatePendingWith(
        Func<int, string?> exeOfPid, DateTime nowUtc, params string[] roots)
    => roots.Where(static r => !string.IsNullOrWhiteSpace(r))
        .Any(root =>
        {
            try
            {
                var p = Path.Combine(root, UpdatePendingFile);
                return File.Exists(p) && ValidWaitMarker(File.ReadAllText(p), nowUtc, exeOfPid);
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        });

    /// <summary>
    /// Returns the main module path of a running process, or null when the pid is unknown, the
    /// process has exited, or its modules cannot be read, which Process reports as Win32Exception.
    /// </summary>
    private static string? ExeOfPid(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.HasExited ? null : p.MainModule?.FileName; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception) { return null; }
    }

    // 置く間隔。5 分ごとに「今も行ってよいか」を聞く。
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);

    // 交代で旧の AI メールの終了と 5093 の空きを最長 45 秒待つ。
    // 待ち切れない時は起こさない。二者同時運転を作らない。
    public static readonly TimeSpan OldExitWait = TimeSpan.FromSeconds(45);

    // 新しい会期で起こしたら 30 秒待ち、health に答えなければ新しい分を落とす。
    public static readonly TimeSpan HealthWait = TimeSpan.FromSeconds(30);

    // 中央の残りがこの幅に入ったら、期限切れの前に新しい札へ交代する。
    public static readonly TimeSpan SwapBefore = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Serves as the lifetime of each local session issued for the mail app, and as the ticket
    /// expiry when the issue reply carries none.
    /// </summary>
    public static readonly TimeSpan LocalLifetime = TimeSpan.FromHours(12);

    public static readonly TimeSpan UnknownNotice = TimeSpan.FromHours(24);

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching, so record properties such
    /// as ExpiresAtUtc read the server's camelCase fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Per-user folder under the local data root. Every store and load below uses it unless the
    /// caller passes a folder in.
    /// </summary>
    public static string Folder()
        => Path.Combine(LocalUserData.Root(), "IXVOFEN", "A09_AIメール");

    // 同じ Windows ユーザだけが読めるよう、暗号で包んで置く。読めない
    // 機械へ乗り換えた・包みが壊れた時は「無い」として扱う。
    private static readonly byte[] MailOnlyEntropy = Encoding.UTF8.GetBytes("IXVOFEN-AIMAIL");

    /// <summary>
    /// CurrentUser scope ties decryption to the same Windows user, and the fixed extra entropy must
    /// match on Unprotect, so a plain ProtectedData call without it cannot unwrap these files.
    /// </summary>
    private static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, MailOnlyEntropy, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, MailOnlyEntropy, DataProtectionScope.CurrentUser);

    // --mail-only で起こされた時の引数。
    public const string MailOnlyArg = "--mail-only";

    // 1 回だけの交代を、両者の起動順に依らず作る置き札。
    public const string HandoffMutexName = "Local\\IXVOFEN-AIMAIL-HANDOFF";

    // AI メール 1 本だけの引受証。
    public const string ResidentMutexName = "Local\\IXVOFEN-AIMAIL-RESIDENT";

    // 手元の起動指示（ブラウザを開かない）
    public const string NoBrowserVariable = "IXVOFEN_A09_BACKGROUND";

    // AI メール の待受（A09.ps1 が listen する番号と同じ）
    public const int A09Port = 5093;

    // 更新待ちの印が有効な幅。
    public static readonly TimeSpan WaitMarkerLife = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ticket holds the central ticket, the device proof it must be sent with, the local user id
    /// used to issue a local session, and the expiry after which CheckAsync stops asking and
    /// reports NO_TICKET.
    /// </summary>
    public sealed record Ticket(string Value, string DeviceProof, int LocalUserId, DateTime ExpiresAtUtc);
    /// <summary>
    /// Running records the local session handle, the launched process id, the id of the resident
    /// that launched it, and the central session expiry. RoundAsync uses the last three to choose
    /// between a plain check and a handoff.
    /// </summary>
    public sealed record Running(string LocalHandle, int A09Pid, int ParentPid, DateTime CentralExpiresAtUtc);
    /// <summary>
    /// IssueAsync accepts a reply only when Ticket is exactly 64 characters long; ExpiresAtUtc may
    /// be absent, and then LocalLifetime is used.
    /// </summary>
    public sealed record IssueReply(string? Ticket, DateTime? ExpiresAtUtc, long Generation);

    // 交代（HandoffAsync）が使う手の一式。相手にする物はすべてここから来るので、
    // 本物も偽物も同じ経路で試せる。
    public sealed record Ops(
        Func<Task<(string state, string code)>> Check,      // 中央へ聞く（state と code）
        Func<Task<bool>> RevokeCentral,                      // 中央から専用会期を落とす
        Action RevokeLocal,                                  // ここの専用会期を落とす
        Func<TimeSpan, bool> WaitOldGone,                    // 旧が消えるのを待つ（待ち切れなければ false）
        Func<Task<CentralSessionContext?>> OpenCentral,      // 中央から専用会期をもらう
        Func<IssuedAuthSession?> IssueLocal,                 // ここの専用会期を作る
        Func<CentralSessionContext, IssuedAuthSession, int?> Launch, // A09 を起こす（起動番号。取れなければ null）
        Func<TimeSpan, bool> Healthy,                        // 起きたのを見る（30 秒。届けば true）
        Action<IssuedAuthSession> RevokeNewLocal,            // 起きなかった新しい分を落とす
        Action<string, string> WriteStatus,                  // （state, code）を控える
        Action<string> Log);

    // ==================== 置き場と包み ====================

    // 許可の札を包んで手元に置く。
    public static void SaveTicket(Ticket t, string? folder = null) => SaveProtected(TicketFile, t, folder);

    /// <summary>
    /// Returns null when the file is missing, unreadable, cannot be unwrapped for this user, or is
    /// not valid JSON, so callers treat all of these cases as no ticket.
    /// </summary>
    public static Ticket? LoadTicket(string? folder = null) => LoadProtected<Ticket>(TicketFile, folder);

    // ここが専用会期を持って AI メール を起こしている時だけ置く保管。
    public static void SaveRunning(Running r, string? folder = null) => SaveProtected(RunningFile, r, folder);

    /// <summary>
    /// Follows the same null rules as LoadTicket; a null here means RoundAsync has no previous
    /// launch to check or revoke.
    /// </summary>
    public static Running? LoadRunning(string? folder = null) => LoadProtected<Running>(RunningFile, folder);

    // AI メール を下ろした時。消さずに一時保存へ退かす。
    public static void ForgetRunning(string? folder = null) => Move(RunningFile, folder);

    /// <summary>
    /// Moves the ticket aside just as ForgetRunning does; after this LoadTicket returns null and
    /// the next check reports NO_TICKET.
    /// </summary>
    public static void ForgetTicket(string? folder = null) => Move(TicketFile, folder);

    /// <summary>
    /// Writes to a temporary name unique to this process, then replaces the target in a single
    /// move. A reader sees either the old file or the whole new one, and two processes never share
    /// a temporary file.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Environment.ProcessId + ".new";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    private static void SaveProtected<T>(string file, T value, string? folder)
    {
        // Serializes, wraps with DPAPI, then writes atomically; LoadProtected reverses these
        // steps.
        WriteAtomic(Path.Combine(folder ?? Folder(), file),
            Protect(JsonSerializer.SerializeToUtf8Bytes(value, Json)));
    }

    private static T? LoadProtected<T>(string file, string? folder) where T : class
    {
        try
        {
            var path = Path.Combine(folder ?? Folder(), file);
            if (!File.Exists(path)) return null;
            // Unprotect runs before deserialization, so a file from another user or machine fails
            // with CryptographicException and yields null.
            return JsonSerializer.Deserialize<T>(Unprotect(File.ReadAllBytes(path)), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            return null;
        }
    }

    // 消さずに一時保存へ退かす。
    private static void Move(string file, string? folder)
    {
        try
        {
            var path = Path.Combine(folder ?? Folder(), file);
            if (!File.Exists(path)) return;
            var keep = Path.Combine(folder ?? Folder(), "一時保存");
            Directory.CreateDirectory(keep);
            // The moved copy is named with a UTC yyyyMMdd_HHmmss prefix plus the file name, so two
            // moves of the same file within one second overwrite the earlier copy.
            File.Move(path, Path.Combine(keep, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{file}"), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 残せない時は触らない
        }
    }

    // ==================== 見せる（状態＋理由だけ。値は出さない） ====================

    public static void WriteStatus(string state, string code, DateTime nowUtc, string? folder = null)
    {
        try
        {
            // The record holds only state, code, a UTC round-trip timestamp and a schema number.
            // It is serialized with default options, so the property names appear exactly as
            // written here.
            WriteAtomic(Path.Combine(folder ?? Folder(), StatusFile),
                JsonSerializer.SerializeToUtf8Bytes(new { state, code, changed_at = nowUtc.ToUniversalTime().ToString("O"), schema = 1 }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write failures are logged by exception type and not rethrown, so a status file
            // problem never stops a handoff or a round.
            AppLog.Write("AIメール：許可の様子を書けなかった " + ex.GetType().Name); // 中身は出さない
        }
    }

    // 中央と手元の許可が食い違う時だけ、手元を中央に合わせる値を返す（同じなら null）。
    public static bool? SyncLocalPermission(bool serverHas, bool localNow)
        => serverHas != localNow ? serverHas : null;

    // ==================== 中央との往復 ====================

    public static async Task<(IssueReply? Reply, string Code)> IssueAsync(
        HttpClient http, string sessionHandle, CancellationToken ct)
    {
        // Returns a reply only with code OK. A failure status yields the server's code field, or
        // DENIED if it has none. A success whose ticket is not 64 characters yields BAD_REPLY. A
        // network failure, timeout or bad success JSON yields UNREACHABLE.
        try
        {
            using var r = await http.PostAsJsonAsync(IssuePath, new { sessionHandle }, Json, ct);
            var body = await r.Content.ReadAsStringAsync(ct);
            if (!r.IsSuccessStatusCode)
            {
                try
                {
                    // An error body that is not JSON falls to the inner catch and becomes DENIED
                    // rather than UNREACHABLE; a null code string also becomes DENIED.
                    using var doc = JsonDocument.Parse(body);
                    return (null, doc.RootElement.TryGetProperty("code", out var c)
                        ? c.GetString() ?? "DENIED"
                        : "DENIED");
                }
                catch (JsonException)
                {
                    return (null, "DENIED");
                }
            }
            var reply = JsonSerializer.Deserialize<IssueReply>(body, Json);
            return reply?.Ticket is { Length: 64 } ? (reply, "OK") : (null, "BAD_REPLY");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException)
        {
            return (null, "UNREACHABLE");
        }
    }

    /// <summary>
    /// Exchanges the stored ticket and device proof for a central session context. Any failure
    /// status, transport error, or context that the acceptance check rejects for AppCode yields
    /// null, which HandoffAsync treats as StartFailed.
    /// </summary>
    public static async Task<CentralSessionContext?> OpenSessionAsync(
        HttpClient http, Ticket t, CancellationToken ct)
    {
        try
        {
            using var r = await http.PostAsJsonAsync(SessionPath,
                new { ticket = t.Value, deviceProof = t.DeviceProof }, Json, ct);
            if (!r.IsSuccessStatusCode) return null;
            var c = JsonSerializer.Deserialize<CentralSessionContext>(await r.Content.ReadAsStringAsync(ct), Json);
            return CentralDesktopLoginClient.AcceptsResponse(c, AppCode, DateTimeOffset.UtcNow) ? c : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only on a success status. A transport failure returns false, and HandoffAsync
    /// carries on anyway, only logging whether the central revoke arrived.
    /// </summary>
    public static async Task<bool> RevokeSessionsAsync(HttpClient http, Ticket t, CancellationToken ct)
    {
        try
        {
            using var r = await http.PostAsJsonAsync(RevokePath,
                new { ticket = t.Value, deviceProof = t.DeviceProof }, Json, ct);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException)
        {
            return false;
        }
    }

    // ==================== 交代 ====================

    // 順＝先に中央を見る（denied は中央・手元の旧会期を落とし、新しい物は出さない。
    // unknown は旧をそのまま）→旧の専用会期を中央・手元から落とす→旧の終了と 5093 の
    // 空きを最長 45 秒待つ→新しい会期（中央・手元）を作って起こす→30 秒で health に
    // 答えなければ新しい分だけ落とす。
    public static async Task<Outcome> HandoffAsync(Ops o, Func<bool> tryEnter, Action exit)
    {
        // Entry and exit come from the caller. RoundAsync passes an always-true enter because
        // RunUnderHandoffLock already holds the named mutex.
        if (!tryEnter()) { o.Log("AIメールの交代：ほかで交代中なので待つ"); return Outcome.Busy; }
        try
        {
            // The status is written before any branching, so the file always reflects the latest
            // check result whatever the outcome.
            var (state, code) = await o.Check();
            o.WriteStatus(state, code);
            o.Log($"AIメールの交代 1/5：札の確かめ＝{state}");

            if (state == "denied")
            {
                await o.RevokeCentral();
                o.RevokeLocal();
                o.Log($"AIメールの交代：denied＝旧の専用会期（中央・手元）を取り消した・新しい物は出さない");
                // NO_TICKET is kept apart from other denials in the result, although RunResident
                // ends its loop on both.
                return code == "NO_TICKET" ? Outcome.NoTicket : Outcome.Denied;
            }
            // Any state other than allowed or denied, including a missing state field, counts as
            // unknown and leaves the current process and sessions untouched.
            if (state != "allowed")
            {
                o.Log($"AIメールの交代：unknown＝旧はそのまま・新しい物は始めない（5 分後にもう一度）");
                return Outcome.Unknown;
            }

            // 旧の専用会期を中央から落とす
            var revoked = await o.RevokeCentral();
            o.RevokeLocal();
            o.Log($"AIメールの交代 2/5：旧の専用会期を取り消した（中央={(revoked ? "届いた" : "届かない")}・手元）");

            // 旧が消えなければ新しい会期を出さない
            if (!o.WaitOldGone(OldExitWait))
            {
                o.Log("AIメールの交代 3/5：旧の AIメールが 45 秒で終わらない／5093 が空かない＝新しく起こさない（5 分後にやり直し）");
                return Outcome.OldStillRunning;
            }
            o.Log("AIメールの交代 3/5：旧の AIメールが終わり 5093 が空いた");

            // The central session is obtained first. If the local issue then fails, the central
            // one is revoked so no half-made pair is left behind.
            var central = await o.OpenCentral();
            if (central is null) { o.Log("AIメールの交代 4/5：中央の専用会期をもらえなかった＝起こさない"); return Outcome.StartFailed; }
            var local = o.IssueLocal();
            if (local is null) { await o.RevokeCentral(); o.Log("AIメールの交代 4/5：手元の専用会期を出せなかった＝中央の会期を取り消した"); return Outcome.StartFailed; }
            o.Log("AIメールの交代 4/5：新しい専用会期（中央・手元）を出した");

            // Launch exceptions of the listed kinds are logged and leave pid null, which takes the
            // same clean-up path as a failed health check. Other exception types propagate, and
            // exit still runs in the finally.
            int? pid = null;
            try { pid = o.Launch(central, local); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidDataException)
            { o.Log("AIメールの交代 5/5：起こせなかった " + ex.GetType().Name); }

            // The checks short-circuit, so with no pid the 30-second health wait is skipped.
            // Clean-up revokes the central sessions and only the new local session.
            if (pid is null || !o.Healthy(HealthWait))
            {
                await o.RevokeCentral();
                o.RevokeNewLocal(local);
                o.Log($"AIメールの交代 5/5：新しい AIメールが 30 秒で答えない＝新しい会期を取り消した（5 分後にやり直し）");
                return Outcome.StartFailed;
            }
            o.Log($"AIメールの交代 5/5：新しい AIメールが答えた（番号 {pid}）");
            return Outcome.Started;
        }
        finally { exit(); }
    }

    // 交代を名前付き Mutex の下で、専用の糸で行う（取れなければ Busy）。
    public static Task<Outcome> RunUnderHandoffLock(
        Func<Task<Outcome>> work, TimeSpan? wait = null, string? name = HandoffMutexName)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running on the lock thread,
        // which must remain free to release the mutex it owns.
        var done = new TaskCompletionSource<Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // A Mutex must be released by the thread that took it. The wait, the work (blocked on
            // synchronously) and the release therefore all happen on this one dedicated thread.
            using var gate = new Mutex(false, name);
            bool entered;
            // The default wait is 60 seconds; a timeout returns Busy without running the work.
            try { entered = gate.WaitOne(wait ?? TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) { AppLog.Write("AIメールの交代：ほかで交代中なので待つ"); done.SetResult(Outcome.Busy); return; }
            try { done.SetResult(work().GetAwaiter().GetResult()); }
            catch (Exception ex) { done.SetException(ex); }
            finally
            {
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex; that is logged rather than raised.
                try { gate.ReleaseMutex(); }
                catch (ApplicationException ex) { AppLog.Write("AIメールの交代：鍵を離せなかった " + ex.GetType().Name); }
            }
        }) { IsBackground = true, Name = "IXVOFEN-AIMAIL-HANDOFF" };
        thread.Start();
        return done.Task;
    }

    // 旧の起動番号が消え、かつ 5093 に人がいない状態を見張る。番号が無い時は
    // 5093 の listen だけで見る。
    public static bool WaitGone(int? oldPid, TimeSpan wait, Func<bool>? portInUse = null)
    {
        // Polls every 500 ms until the old pid is gone and nothing listens on the port. A pid that
        // cannot be found counts as gone. With the 45-second wait this is about 90 polls, and if
        // the deadline passes first the method returns false.
        var use = portInUse ?? (() => PortInUse(A09Port));
        var limit = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < limit)
        {
            bool alive = false;
            if (oldPid is { } p)
            {
                // Only ArgumentException (no such pid) and InvalidOperationException are absorbed;
                // alive stays false for both.
                try { using var proc = Process.GetProcessById(p); alive = !proc.HasExited; }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            if (!alive && !use()) return true;
            Thread.Sleep(500);
        }
        return false;
    }

    // 見られない時は使用中として扱う。
    public static bool PortInUse(int port = A09Port)
    {
        try
        {
            // Only TCP listeners on any local address are considered; an outgoing connection from
            // that port number does not count.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(e => e.Port == port);
        }
        catch (NetworkInformationException)
        {
            return true;
        }
    }

    // 手元の health に答えるまで 1 秒ごとに聞く。
    public static bool WaitHealthy(TimeSpan wait)
    {
        // Each request may take at most 3 seconds, and attempts are one second apart. A 30-second
        // wait therefore gives about 7 attempts if each times out and about 30 if each fails fast;
        // any success status counts as healthy.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var limit = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < limit)
        {
            try
            {
                // This blocks synchronously, which is acceptable because the handoff already runs
                // on the dedicated lock thread.
                using var r = http.GetAsync($"http://127.0.0.1:{A09Port}/health").GetAwaiter().GetResult();
                if (r.IsSuccessStatusCode) return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            Thread.Sleep(1000);
        }
        return false;
    }

    // ==================== 見張り（--mail-only） ====================

    // 中央へ「今も行ってよいか」を聞く。札が無い・札の期限が切れた時は聞かずに denied（NO_TICKET）。
    public static async Task<(string state, string code)> CheckAsync(HttpClient http, Ticket? t, CancellationToken ct)
    {
        // A missing or expired ticket never reaches the server.
        if (t is null || t.ExpiresAtUtc <= DateTime.UtcNow) return ("denied", "NO_TICKET");
        try
        {
            using var r = await http.PostAsJsonAsync(CheckPath,
                new { ticket = t.Value, deviceProof = t.DeviceProof }, Json, ct);
            // The body is parsed even on error statuses. A body that is not JSON throws and ends
            // as unknown with UNREACHABLE, whatever the status code was.
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            string? Read(string name) => doc.RootElement.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // 断られた時は denied。中央の不調（5xx）は unknown（動いている物はそのまま）。
            if (!r.IsSuccessStatusCode)
                return ((int)r.StatusCode >= 500 ? "unknown" : "denied", Read("code") ?? "DENIED");
            // On success, a missing or non-string state counts as unknown and a missing code as
            // OK.
            return (Read("state") ?? "unknown", Read("code") ?? "OK");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException)
        {
            return ("unknown", "UNREACHABLE");
        }
    }

    // ログインの後。中央の会期が AIメール を許す時だけ札をもらって置き、見張り（--mail-only）を起こす。
    // 見張りがもう動いていれば、新しい方は引受証を取れずにすぐ終わる（札は次の回から使われる）。
    public static async Task AfterLoginAsync(CentralSessionContext session, int localUserId, string[] args)
    {
        // Nothing happens unless the login session permits this app at the current moment.
        if (!session.CanLaunch(BrilevioAppIds.CustomerMailAi, DateTimeOffset.UtcNow)) return;
        try
        {
            using var http = ServerHttp.Create();
            var (reply, code) = await IssueAsync(http, session.SessionHandle, CancellationToken.None);
            if (reply is null) { AppLog.Write("AIメール：許可の札をもらえなかった " + code); return; }
            // The ticket is bound to this login's device proof and local user id. If the server
            // gives no expiry, the ticket expires 12 hours from now.
            SaveTicket(new Ticket(reply.Ticket!, session.DeviceProof, localUserId,
                reply.ExpiresAtUtc ?? DateTime.UtcNow + LocalLifetime));
            // Starts another copy of this same executable with the mail-only flag first, followed
            // by the original arguments. The handle is released at once because this side does not
            // wait on the child.
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            psi.ArgumentList.Add(MailOnlyArg);
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
            or CryptographicException or System.ComponentModel.Win32Exception)
        {
            AppLog.Write("AIメール：見張りを起こせなかった " + ex.GetType().Name);
        }
    }

    // --mail-only で起こされた時の本体（画面は出さない）。引受証を取れた 1 本だけが 5 分ごとに見る。
    // 札が無い・断られた時は終える（その時 AIメール の専用会期はもう取り消してある）。
    public static void RunResident(string authRoot)
    {
        // Creating the mutex with initial ownership and checking the created flag lets only the
        // first resident continue; any later copy returns at once.
        using var resident = new Mutex(true, ResidentMutexName, out var first);
        if (!first) return;
        try
        {
            var db = new AuthDatabase(authRoot);
            db.Initialize();
            var authority = new SqliteAuthSessionAuthority(db);
            using var http = ServerHttp.Create();
            // The listed exceptions in a round are logged and count as Unknown, so the loop keeps
            // going; only NoTicket or Denied end it.
            while (true)
            {
                var outcome = Outcome.Unknown;
                try { outcome = RoundAsync(http, authority, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                    or CryptographicException or System.Data.Common.DbException)
                { AppLog.Write("AIメールの見張り：この回は止まった " + ex.GetType().Name); }
                if (outcome is Outcome.NoTicket or Outcome.Denied) return;
                // Sleeps five minutes between rounds, including after Busy, OldStillRunning or
                // StartFailed, and that sleep is how those cases get retried.
                Thread.Sleep(CheckEvery);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Data.Common.DbException)
        {
            AppLog.Write("AIメールの見張り：始められなかった " + ex.GetType().Name);
        }
        finally { resident.ReleaseMutex(); }
    }

    // 見張りの 1 回。ここが起こした AIメール がまだ動き、中央の期限まで SwapBefore より余裕がある時は
    // 聞くだけ（denied なら落とす）。それ以外は交代する（更新待ちの印がある間は起こさない）。
    public static async Task<Outcome> RoundAsync(HttpClient http, SqliteAuthSessionAuthority authority, CancellationToken ct)
    {
        // The ticket and running record are read once per round, and the Ops closures capture
        // them. The launch callback sets fresh only when a process actually starts.
        var ticket = LoadTicket();
        var old = LoadRunning();
        Running? fresh = null;
        var o = new Ops(
            () => CheckAsync(http, ticket, ct),
            async () => ticket is not null && await RevokeSessionsAsync(http, ticket, ct),
            () => { if (old is not null) authority.Revoke(old.LocalHandle); ForgetRunning(); },
            wait => WaitGone(old?.A09Pid, wait),
            async () => ticket is null ? null : await OpenSessionAsync(http, ticket, ct),
            () =>
            {
                try { return authority.Issue(ticket!.LocalUserId, BrilevioAppIds.CustomerMailAi, LocalLifetime); }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Data.Common.DbException) { return null; }
            },
            (central, local) =>
            {
                using var p = AuthenticatedAppLauncher.Launch(Target(), local, central,
                    extraEnvironment: new Dictionary<string, string> { [NoBrowserVariable] = "1" });
                fresh = new Running(local.Handle, p.Id, Environment.ProcessId, central.ExpiresAtUtc.UtcDateTime);
                return p.Id;
            },
            WaitHealthy,
            local => authority.Revoke(local.Handle),
            (state, code) => WriteStatus(state, code, DateTime.UtcNow),
            line => AppLog.Write(line));

        // Fast path when the record was written by this resident, its process still runs, and the
        // central session has more than 30 minutes left. Example: expiry in 2 hours leaves 90
        // minutes beyond SwapBefore, so only a check happens. Expiry in 20 minutes, a record from
        // another resident, or a dead process leads to a handoff.
        if (old is not null && old.ParentPid == Environment.ProcessId && ExeOfPid(old.A09Pid) is not null
            && old.CentralExpiresAtUtc - DateTime.UtcNow > SwapBefore)
        {
            var (state, code) = await o.Check();
            o.WriteStatus(state, code);
            // Allowed reports Started so the loop continues, and unknown leaves everything
            // running.
            if (state != "denied") return state == "allowed" ? Outcome.Started : Outcome.Unknown;
            await o.RevokeCentral();
            o.RevokeLocal();
            o.Log("AIメールの見張り：denied＝動いている AIメール の専用会期（中央・手元）を取り消した");
            return code == "NO_TICKET" ? Outcome.NoTicket : Outcome.Denied;
        }
        // A valid marker in any install root stops new launches for this round. The fast path
        // above has already run, so a child that is still running is still checked.
        if (UpdatePending([.. AppInstallPlaces.Roots(AppContext.BaseDirectory)]))
        {
            o.Log("AIメールの見張り：更新待ちの印がある＝起こさない（5 分後にもう一度）");
            return Outcome.Unknown;
        }
        // The named lock already ensures one handoff at a time, so the inner enter and exit
        // callbacks do nothing.
        var outcome = await RunUnderHandoffLock(() => HandoffAsync(o, static () => true, static () => { }));
        // The new running record is stored only after a healthy start. A failed start leaves no
        // record, because the old one was moved aside during the revoke step.
        if (outcome == Outcome.Started && fresh is not null) SaveRunning(fresh);
        return outcome;
    }

    // 起こす AIメール。置き場所を順に確かめ、最初に確かめられた物（どれも駄目なら交代が捕まえる例外）。
    private static AppLaunchTarget Target()
    {
        // Each install root is validated against the manifest in order, and the first valid target
        // wins. When none pass, the last failure becomes the inner exception of an
        // InvalidDataException, which HandoffAsync catches around Launch.
        var manifest = AppLaunchManifest.Load(AppContext.BaseDirectory);
        Exception? last = null;
        foreach (var root in AppInstallPlaces.Roots(AppContext.BaseDirectory))
        {
            try { return manifest.ValidateTarget(root, BrilevioAppIds.CustomerMailAi); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { last = ex; }
        }
        throw new InvalidDataException("consumer-executable-missing", last);
    }

    /// <summary>
    /// Results of one round or handoff. RunResident stops only on Denied and NoTicket and retries
    /// every other result after CheckEvery.
    /// </summary>
    public enum Outcome
    {
        Started = 0,
        Denied = 1,
        Unknown = 2,
        NoTicket = 3,
        OldStillRunning = 4,
        StartFailed = 5,
        Busy = 6,
    }
}
