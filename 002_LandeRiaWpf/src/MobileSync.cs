/*
 * Receives changes made on phones by polling a server from this PC. Each change is written as a
 * numbered JSON file in a pending folder for the desktop app to apply later, and a cached staff
 * list is kept in the shared folder. A DispatcherTimer drives RefreshPeopleNowAsync and
 * PollNowAsync, which build HTTP delegates and pass them to RefreshPeopleWithReasonAsync and
 * PollOnceAsync, so those two can run without a real network. PollOnceAsync reads this PC's state,
 * fetches changes after its last number, downloads attachments through FillAttachmentsAsync,
 * writes pending files, acknowledges the highest written number, and only then saves the new
 * state. State files are keyed by a hash of machine and user name, and every file is written to a
 * temp file and then moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// <summary>
/// スマホから上がってきた変更を、パソコンで受け取る。
///
/// スマホは PIN しか持たない。パソコンだけがセッションを持つ。だから両方向
/// とも、パソコンが引き受ける向きに作る。スマホから上がってきた変更は
/// 「反映待ち」で受け取る。
///
/// 各 PC は、マシン名とユーザー名から作った安定 ID で「いまの番号」を持つ。
/// 同じフォルダを複数の PC から見ても混ざらない。
///
/// 添付は本文を取ってパソコンのフォルダに置く。
///
///   スマホといっしょにつかうフォルダ\
///     社員の一覧.json      いまの社員の一覧
///     消した物\            社員の一覧から外れた行の控え
///     スマホ\
///       設定.json          このフォルダで案件を取っているか
///       照会の状態_*.json  PC ごとに、どこまで受け取ったか
///       反映待ち\          パソコンがまだ取り込んでいない変更（古い番号から順）
///         添付\            スマホで付けた添付の本体
/// </summary>
public static class MobileSync
{
    /// <summary>フォルダ名。</summary>
    public const string FolderName = "スマホ";

    /// <summary>設定の行き先ファイル。</summary>
    public const string SettingFile = "設定.json";

    /// <summary>受け取った変更のどこまでを見たか。</summary>
    public const string StateFile = "照会の状態.json";

    /// <summary>反映していない変更を置く場所。ファイル名は 10 桁の番号 + 操作 ID。</summary>
    public const string PendingFolder = "反映待ち";

    /// <summary>スマホで付けた添付を取った本体を置く場所。</summary>
    public const string AttachmentFolder = "添付";

    /// <summary>照会の周期。</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>設定ファイルの契約版。</summary>
    public const int ContractVersion = 1;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so PollState is stored as
    /// lastSeq, lastOkUtc and so on; indented output keeps the files readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>スマホのフォルダ。</summary>
    public static string FolderOf(string authFolder) => Path.Combine(authFolder, FolderName);

    /// <summary>
    /// 約束している状態を書く。
    /// </summary>
    public static void WriteSetting(string authFolder, Guid tenantId, bool enabled, bool saveConfirmed,
        DateTime nowUtc)
    {
        // The id is written in hyphenated "D" form and the time in round-trip "O" form, so both
        // parse back exactly.
        var node = new JsonObject
        {
            ["tenantId"] = tenantId.ToString("D"),
            ["contractVersion"] = ContractVersion,
            ["enabled"] = enabled,
            ["saveConfirmed"] = saveConfirmed,
            ["savedAtUtc"] = nowUtc.ToString("O")
        };
        WriteAtomic(Path.Combine(FolderOf(authFolder), SettingFile), node.ToJsonString(Json));
    }

    /// <summary>
    /// 反映待ちのファイル名。番号は 10 桁で 0 詰め。ファイル名を並べれば番号の順になる。
    /// </summary>
    public static string PendingName(long seq, string operationId) =>
        $"{seq:D10}_{SafeName(operationId)}.json";

    /// <summary>ファイル名に使えない文字を _ にする。空なら名前を付ける。</summary>
    private static string SafeName(string s)
    {
        // Each invalid character becomes one underscore, so "a:b" becomes "a_b" on Windows; null
        // or an empty string gives the fixed fallback name, so the id part of a file name is never
        // empty.
        var sb = new StringBuilder();
        foreach (char c in s ?? "")
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        return sb.Length > 0 ? sb.ToString() : "no-operation";
    }

    /// <summary>
    /// 受け取った変更を反映待ちに置く。同じファイルがあれば作り直さない
    /// （番号と操作 ID で名前が決まっている）。古い番号から順だから約束の順は変わらない。
    /// 取った本体のいる添付は、<paramref name="edit"/> で書き換えた形を置く。
    /// </summary>
    public static string WritePending(string authFolder, MobileChange change, DateTime nowUtc,
        Action<JsonObject>? edit = null)
    {
        // The name depends only on seq and operation id, so seq 42 with id "op/1" gives
        // "0000000042_op_1.json" and the same change received again maps to the same path.
        string path = Path.Combine(Path.Combine(FolderOf(authFolder), PendingFolder),
            PendingName(change.Seq, change.OperationId));
        // An existing file is left untouched and its path returned, which makes a re-poll from an
        // older number harmless; the edit is not applied in that case.
        if (File.Exists(path)) return path;

        // The raw object is cloned, so adding receivedAtUtc and attachment fields doesn't change
        // the MobileChange held by the caller.
        var node = change.Raw.DeepClone().AsObject();
        node["receivedAtUtc"] = nowUtc.ToString("O");
        // The edit runs after receivedAtUtc is set; when it is null, the body is written as
        // received.
        edit?.Invoke(node);
        WriteAtomic(path, node.ToJsonString(Json));
        return path;
    }

    /// <summary>一時ファイルに書いてから置き換える。</summary>
    private static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling .tmp and moving it over the target means readers see either the old
        // file or the whole new one, never a half-written file; Move overwrites an existing
        // target.
        string tmp = path + ".tmp";
        // The text is UTF-8 without a byte order mark.
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// 実行中のパソコンの安定 ID。
    /// この ID で「この PC はここまで受け取った」を紐づける。
    /// </summary>
    public static string ThisPcId()
    {
        /* マシン名 + ユーザー名の SHA-256 の先頭 16 桁。 */
        byte[] b = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
        // ToHexString yields uppercase hex; the first 16 characters (8 bytes) are lowercased and
        // prefixed, giving a 19-character id that stays the same while the machine and user names
        // stay the same.
        return "pc-" + Convert.ToHexString(b)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// There is one record per PC. LastSeq is the highest change number written to the pending
    /// folder, and LastAckedSeq is the highest the server accepted as received; a file without
    /// lastAckedSeq reads as 0.
    /// </summary>
    public sealed record PollState(long LastSeq, DateTime? LastOkUtc, DateTime? LastTryUtc,
        string? LastError, long LastAckedSeq = 0);

    /// <summary>この PC の照会の状態のファイル名（PC ごと）</summary>
    public static string StateFileOf(string pcId)
    {
        // The id passes through SafeName, and the result always matches the wildcard pattern that
        // ReadState searches for.
        return "照会の状態_" + SafeName(pcId) + ".json";
    }

    /// <summary>
    /// この PC の照会の状態。PC が変わると番号も記録も変わる。
    /// PC を指定しなければ、フォルダにある状態のうち最後に試したものを返し、
    /// 最後に確認できた時刻はいちばん新しいものにする。
    /// </summary>
    public static PollState ReadState(string authFolder, string? pcId = null)
    {
        try
        {
            string folder = FolderOf(authFolder);
            // With a pcId, only that PC's file is read; a missing file gives a zero state, so the
            // first poll starts from number 0.
            if (pcId is not null)
            {
                string one = Path.Combine(folder, StateFileOf(pcId));
                return File.Exists(one)
                    ? (JsonSerializer.Deserialize<PollState>(File.ReadAllText(one), Json)
                       ?? new PollState(0, null, null, null))
                    : new PollState(0, null, null, null);
            }
            if (!Directory.Exists(folder)) return new PollState(0, null, null, null);
            // Without a pcId, every matching state file is read, including the one named by
            // StateFile; a file with broken JSON is skipped instead of failing the whole read.
            var all = Directory.GetFiles(folder, "照会の状態*.json")
                .Select(f =>
                {
                    try
                    {
                        return JsonSerializer.Deserialize<PollState>(File.ReadAllText(f), Json);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                })
                .Where(s => s is not null)
                .Select(s => s!)
                .ToList();
            // The most recently tried state is returned, with a missing try time ranking lowest.
            // Its LastOkUtc is replaced by the newest success from any file (Max ignores nulls),
            // so the header shows the latest confirmed time across PCs.
            var current = all.OrderByDescending(s => s.LastTryUtc ?? DateTime.MinValue).FirstOrDefault();
            if (current is null) return new PollState(0, null, null, null);
            return current with
            {
                LastOkUtc = all.Max(s => s.LastOkUtc),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Read failures become a zero state carrying a message instead of an exception, so
            // callers always get a value.
            return new PollState(0, null, null, "照会の状態を読めませんでした");
        }
    }

    /// <summary>照会の状態を書く（PC ごとにファイルを分ける）。</summary>
    public static void WriteState(string authFolder, string pcId, PollState s)
    {
        WriteAtomic(Path.Combine(FolderOf(authFolder), StateFileOf(pcId)), JsonSerializer.Serialize(s, Json));
    }

    /// <summary>
    /// ヘッダーに出す文。
    /// 最後に確認できてから周期に 5 分足した時間（10 分）より長くたったら、情報が古い可能性があると言う。
    /// まだ一度も確認できていなければそう出す。
    /// 確認できなかったときは、前に受け取れた時刻を残してそのことを足す。
    /// </summary>
    public static string StatusText(PollState s, DateTime nowUtc)
    {
        if (s.LastOkUtc is not DateTime ok) return "スマホの変更：まだ確認できていません";
        string when = ok.ToLocalTime().ToString("M/d HH:mm");
        // A failed try after the last success takes precedence over the age check. With a success
        // at 10:00 and an errored try at 10:05, the cannot-check text is shown with 10:00 in local
        // time.
        if (s.LastTryUtc is DateTime t && t > ok
            && !string.IsNullOrEmpty(s.LastError))
            return "スマホの変更：確認できません（最後に確認できたのは " + when + "）";
        // The limit is Interval plus five minutes, which is 10 minutes. With a success at 10:00, a
        // now of 10:11 shows the may-be-stale text and 10:09 shows the checked-at text.
        if (nowUtc - ok > Interval + TimeSpan.FromMinutes(5))
            return "スマホの変更：情報が古い可能性があります（最後に確認できたのは " + when + "）";
        return "スマホの変更：" + when + " に確認しました";
    }

    /// <summary>
    /// 返事から受け取った変更を読む。配列そのものでも、changes を持つ形でもよい。
    /// 番号の順に並べる。欠けた行は飛ばす。
    /// </summary>
    public static IReadOnlyList<MobileChange> ParseChanges(string body)
    {
        var result = new List<MobileChange>();
        JsonNode? root;
        // A blank body counts as an empty array; malformed JSON yields an empty list rather than
        // an exception, which PollOnceAsync treats as no new changes.
        try { root = JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "[]" : body); }
        catch (JsonException) { return result; }
        // Either a bare array or an object holding a changes array is accepted; any other shape
        // yields no changes.
        JsonArray? arr = root as JsonArray ?? root?["changes"] as JsonArray;
        if (arr is null) return result;
        foreach (JsonNode? n in arr)
        {
            if (n is not JsonObject o) continue;
            // A seq that isn't a JSON integer leaves seq null, and the row is then dropped by the
            // check below.
            long? seq = o["seq"] is JsonValue sv && sv.TryGetValue<long>(out long seqValue)
                ? seqValue
                : null;
            string? id = o["operationId"] is JsonValue ov && ov.TryGetValue<string>(out string? operationValue)
                ? operationValue
                : null;
            string? kind = o["kind"] is JsonValue kv && kv.TryGetValue<string>(out string? kindValue)
                ? kindValue
                : null;
            /* 操作 ID の無い行は、ファイル名が重ならないよう番号から ID を決める。
               同じ行なら同じ名前になる。 */
            if (seq is > 0 && (!string.IsNullOrWhiteSpace(id) || !string.IsNullOrWhiteSpace(kind)))
            {
                // A row with seq 7 and a kind but no operation id gets an id made from the fixed
                // prefix and 7, stable across polls so its pending file name doesn't change. Rows
                // with seq 0 or less, or with neither id nor kind, never get here.
                if (string.IsNullOrWhiteSpace(id)) id = $"a00-mobile-{seq}";
                result.Add(new MobileChange(seq.Value, id!, o));
            }
        }
        // Sorting by seq lets PollOnceAsync write changes and advance its mark in order, even if
        // the server returns them out of order.
        return result.OrderBy(c => c.Seq).ToList();
    }

    /// <summary>
    /// Raw is the whole received object, kept so WritePending can store fields this class never
    /// reads.
    /// </summary>
    public sealed record MobileChange(long Seq, string OperationId, JsonObject Raw);

    /// <summary>照会を回すタイマー（最初は 1 分後、そのあとは周期ごと）。</summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// This flag is 0 or 1 and is swapped with Interlocked.Exchange in PollNowAsync, so only one
    /// poll runs at a time; peopleRefreshing does the same for the staff list.
    /// </summary>
    private static int polling;

    /// <summary>
    /// LastSeq is what gets stored as the new state; Received counts the pending files written in
    /// this poll.
    /// </summary>
    public sealed record PollResult(bool Ok, int Received, long LastSeq, string? Error);

    /// <summary>社員の一覧の置き場。</summary>
    public const string PeopleFile = "社員の一覧.json";

    /// <summary>社員の一覧を取る API の場所。</summary>
    public const string PeoplePath = "/api/v3/apps/project-management/people";

    /// <summary>回収している最中は入らない</summary>
    private static int peopleRefreshing;

    /// <summary>
    /// 社員の一覧をサーバーから取って置く。取れなくても前のまま。
    /// </summary>
    public static async Task<bool> RefreshPeopleAsync(string authFolder,
        Func<string, CancellationToken, Task<(int Status, byte[] Bytes)>> get,
        DateTime nowUtc, CancellationToken ct)
        => (await RefreshPeopleWithReasonAsync(authFolder, get, nowUtc, ct)).Ok;

    /// <summary>
    /// 社員の一覧を取って置き、取れなかったときはその理由を返す。
    /// 一覧から外れる社員は、置き換える前に「消した物」へ控える。
    /// </summary>
    public static async Task<(bool Ok, string? Reason)> RefreshPeopleWithReasonAsync(string authFolder,
        Func<string, CancellationToken, Task<(int Status, byte[] Bytes)>> get,
        DateTime nowUtc, CancellationToken ct)
    {
        // Only status 200 continues; any other status is returned as the reason, and the file is
        // left as it was.
        var (status, bytes) = await get(PeoplePath, ct);
        if (status != 200) return (false, $"返事 {status}");
        JsonObject? r;
        // A top-level value that isn't an object gives null, and the people check below then
        // fails.
        try { r = JsonNode.Parse(Encoding.UTF8.GetString(bytes)) as JsonObject; }
        catch (JsonException) { return (false, "形が違う"); }
        if (r?["people"] is not JsonArray arr) return (false, "people 無し");
        /* userId の読める行だけを、決まった形に整えて置く。 */
        var people = new JsonArray();
        foreach (JsonNode? n in arr)
        {
            // Rows whose userId isn't a parsable GUID are dropped, and kept ids are rewritten in
            // "D" form.
            if (n is not JsonObject p || !Guid.TryParse((string?)p["userId"], out Guid uid)) continue;
            // stopped and deleted become true only when the source holds a JSON true; a missing
            // value, a string or null gives false.
            people.Add(new JsonObject
            {
                ["userId"] = uid.ToString("D"),
                ["email"] = ((string?)p["email"] ?? "").Trim(),
                ["displayName"] = ((string?)p["displayName"] ?? "").Trim(),
                /* 止まっている社員の印 */
                ["stopped"] = p["stopped"] is JsonValue sv
                    && sv.TryGetValue<bool>(out var stv) && stv,
                /* 削除された社員の印 */
                ["deleted"] = p["deleted"] is JsonValue dv
                    && dv.TryGetValue<bool>(out var dvv) && dvv
            });
        }
        // A missing tenantId becomes an empty string.
        var outNode = new JsonObject
        {
            ["tenantId"] = (string?)r["tenantId"] ?? "",
            ["savedAtUtc"] = nowUtc.ToString("O", CultureInfo.InvariantCulture),
            ["people"] = people
        };
        Directory.CreateDirectory(authFolder);
        // This must run before the write below, because it compares against the people file still
        // on disk; its own failures are only logged, so the new list is written anyway.
        KeepRemovedPeople(authFolder, people, nowUtc);
        WriteAtomic(Path.Combine(authFolder, PeopleFile), outNode.ToJsonString(Json));
        return (true, null);
    }

    /// <summary>
    /// 社員の一覧の行が無くなるとき、消える行を控えてから置き換える。
    /// 前の社員の一覧が無い、または people を持たないなら何もしない。
    /// </summary>
    public static void KeepRemovedPeople(string authFolder, JsonArray next, DateTime nowUtc)
    {
        try
        {
            string current = Path.Combine(authFolder, PeopleFile);
            // A missing file, or one without a people array, means there is nothing to compare; a
            // JSON parse error goes to the catch and is logged.
            if (!File.Exists(current)
                || JsonNode.Parse(File.ReadAllText(current, Encoding.UTF8))?["people"] is not JsonArray previous)
            {
                return;
            }
            // These are the ids of rows in the new list that aren't marked deleted, compared
            // ignoring case.
            var still = next.OfType<JsonObject>()
                .Where(p => !IsDeleted(p))
                .Select(p => (string?)p["userId"])
                .OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Old rows that weren't deleted and whose id is no longer active are kept. With old A
            // and B, and new A plus B marked deleted, B is archived. Rows are cloned because a
            // JsonNode can have only one parent.
            var removed = new JsonArray(previous.OfType<JsonObject>()
                .Where(p => !IsDeleted(p) && (string?)p["userId"] is { } id && !still.Contains(id))
                .Select(p => (JsonNode?)p.DeepClone()).ToArray());
            if (removed.Count == 0) return;
            string folder = Path.Combine(authFolder, "消した物");
            Directory.CreateDirectory(folder);
            string stamp = nowUtc.ToUniversalTime().AddHours(9)
                .ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, "社員の一覧_" + stamp + ".json");
            // Two archives stamped in the same second get _2, _3 and so on instead of overwriting
            // each other.
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, $"社員の一覧_{stamp}_{n}.json");
            var node = new JsonObject
            {
                ["savedAtUtc"] = nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ["people"] = removed
            };
            WriteAtomic(path, node.ToJsonString(Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only the exception type name is logged, and nothing is rethrown.
            AppLog.Write("社員の一覧：前の行を控えられなかった " + ex.GetType().Name);
        }
    }

    /// <summary>削除された行か</summary>
    internal static bool IsDeleted(JsonObject p) => p["deleted"] is JsonValue v
        && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Returns false without doing anything when there is no session or a refresh is already
    /// running, so false doesn't always mean the server failed.
    /// </summary>
    public static async Task<bool> RefreshPeopleNowAsync(CentralSessionContext? s, string authFolder)
    {
        if (s is null || string.IsNullOrWhiteSpace(s.SessionHandle)) return false;
        // Exchange returns the old flag; seeing 1 means another refresh holds it, and the finally
        // block clears it only for the caller that set it.
        if (Interlocked.Exchange(ref peopleRefreshing, 1) == 1) return false;
        try
        {
            using HttpClient http = ServerHttp.Create(null);
            // The request and the file writes share one 60-second limit.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var (ok, reason) = await RefreshPeopleWithReasonAsync(authFolder, async (path, ct) =>
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, path);
                // Here the session handle goes in a request header; for the change posts it goes
                // in the JSON body.
                req.Headers.Add("X-BRILEVIO-Session", s.SessionHandle);
                using HttpResponseMessage r = await http.SendAsync(req, ct);
                return ((int)r.StatusCode, await r.Content.ReadAsByteArrayAsync(ct));
            }, DateTime.UtcNow, cts.Token);
            AppLog.Write(ok ? "社員の一覧：書いた" : "社員の一覧：NWSサーバーから取れなかった（" + reason + "・前のまま）");
            return ok;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            // Connection and timeout errors are logged and reported as false rather than thrown
            // into the timer.
            AppLog.Write("社員の一覧：つながらない " + ex.GetType().Name);
            return false;
        }
        finally { Interlocked.Exchange(ref peopleRefreshing, 0); }
    }

    /// <summary>
    /// 照会を始める。最初は 1 分後、そのあとは <see cref="Interval"/> ごとに
    /// 社員の一覧と変更を受け取る。始めたときに社員の一覧を一度取る。
    /// </summary>
    public static void StartPolling(Func<CentralSessionContext?> session, string authFolder)
    {
        // A second call is ignored, so only one timer exists.
        if (timer is not null) return;
        // The first tick comes after one minute; the handler then switches to Interval, so later
        // ticks are five minutes apart.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += async (_, _) =>
        {
            /* 最初の一回のあとは、照会の周期に合わせる。 */
            timer.Interval = Interval;
            // The staff list is refreshed before changes are polled, each awaited in turn; session
            // is called again each time, so a new or ended session is picked up.
            await RefreshPeopleNowAsync(session(), authFolder);
            await PollNowAsync(session(), authFolder);
        };
        timer.Start();
        /* 起動したら社員の一覧を一度取る */
        _ = RefreshPeopleNowAsync(session(), authFolder);
    }

    /// <summary>いま一度。セッションが無ければ黙って戻る。照会中は入らない。</summary>
    public static async Task<PollResult?> PollNowAsync(CentralSessionContext? s, string authFolder)
    {
        // Returns null rather than a failed result when there is no session, a poll is already
        // running, or the connection throws.
        if (s is null || string.IsNullOrWhiteSpace(s.SessionHandle)) return null;
        if (Interlocked.Exchange(ref polling, 1) == 1) return null;
        try
        {
            using HttpClient http = ServerHttp.Create(null);
            // Three minutes cover the change request, every attachment download and the ack
            // together.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var r = await PollOnceAsync(authFolder, s.SessionHandle, ThisPcId(),
                async (path, body, ct) =>
                {
                    using HttpResponseMessage resp = await http.PostAsJsonAsync(path, body, ct);
                    // The body is read as text whatever the status; PollOnceAsync decides from the
                    // status code.
                    string text = await resp.Content.ReadAsStringAsync(ct);
                    return ((int)resp.StatusCode, text);
                }, DateTime.UtcNow, cts.Token,
                /* 添付の本体を取る */
                async (path, ct) =>
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, path);
                    req.Headers.Add("X-BRILEVIO-Session", s.SessionHandle);
                    using HttpResponseMessage resp = await http.SendAsync(req, ct);
                    return ((int)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync(ct));
                });
            AppLog.Write($"スマホの照会：{(r.Ok ? "できた" : "できなかった")} 受け取り {r.Received} 件");
            return r;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            AppLog.Write("スマホの照会：つながらない " + ex.GetType().Name);
            return null;
        }
        finally { Interlocked.Exchange(ref polling, 0); }
    }

    /// <summary>
    /// 一度照会する。落ちたときは印を進めない。
    /// 同じ番号から受け取り直しても反映待ちは上書きされない（
    /// <see cref="WritePending"/>）だから二重にはならない。HTTP はいったんここへ渡す。
    /// </summary>
    public static async Task<PollResult> PollOnceAsync(string authFolder, string sessionHandle,
        string pcId,
        Func<string, object, CancellationToken, Task<(int Status, string Body)>> post, DateTime nowUtc,
        CancellationToken ct,
        Func<string, CancellationToken, Task<(int Status, byte[] Bytes)>>? get = null)
    {
        PollState before = ReadState(authFolder, pcId);
        /* この PC の印がまだ無いなら、前からある印の番号を引き継ぐ。
           両方なら大きいほう（同じ変更を二度受け取らない） */
        if (!File.Exists(Path.Combine(FolderOf(authFolder), StateFileOf(pcId))))
        {
            // Without this PC's file, the number comes from whichever state file in the folder was
            // tried most recently, and the larger of the two is kept. For example, with no file of
            // its own and a newest file at 120, changes after 120 are requested.
            PollState legacy = ReadState(authFolder);
            before = before with { LastSeq = Math.Max(before.LastSeq, legacy.LastSeq) };
        }
        // acked starts from the saved value, so an ack that failed earlier is retried. With
        // LastSeq 7, LastAckedSeq 5 and no new changes, written stays 7 and 7 is sent again.
        long acked = before.LastAckedSeq;
        PollResult outcome;
        try
        {
            var (status, body) = await post(
                "api/v3/apps/project-management/mobile-changes",
                new { sessionHandle, pcId, lastSeq = before.LastSeq }, ct);
            if (status != 200)
            {
                // A non-200 status keeps the old number, so nothing is skipped on the next try.
                outcome = new PollResult(false, 0, before.LastSeq, $"NWSサーバーの返事 {status}");
            }
            else
            {
                long written = before.LastSeq;
                int count = 0;
                string? error = null;
                // Rows at or below LastSeq are dropped even if the server returns them. written
                // advances only after a change's pending file is on disk, so a break leaves it at
                // the last complete change, and the rest are fetched again next time.
                foreach (MobileChange c in ParseChanges(body).Where(c => c.Seq > before.LastSeq))
                {
                    try
                    {
                        /* 添付は本文を取って自分のフォルダに置き、
                           本文の書き足し方と一緒に反映待ちへ渡す。 */
                        var (editor, loadError) =
                            await FillAttachmentsAsync(authFolder, c, get, nowUtc, ct);
                        // An attachment that can't be fetched or doesn't match its hash stops the
                        // loop before its change is written, so pending files keep their order
                        // without gaps.
                        if (loadError is not null) { error = loadError; break; }
                        WritePending(authFolder, c, nowUtc, editor);
                        written = c.Seq;
                        count++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        error = "データの保存領域に書けませんでした";
                        break;
                    }
                }

                /* 受け取った印は、下の状態のファイルを置く前にサーバーへ返す。
                   置いてから返すと、送信が残ったあと返事が落ちたとき、サーバーには
                   受け取った印が無いまま手元の印だけが進み、取れない変更ができる。 */
                if (written > acked)
                {
                    var (ackStatus, _) = await post(
                        "api/v3/apps/project-management/mobile-changes/ack",
                        new { sessionHandle, pcId, seq = written }, ct);
                    // A failed ack doesn't undo written: the pending files stay, LastSeq advances,
                    // and acked stays behind for a retry; an earlier error message is kept.
                    if (ackStatus == 200) acked = written;
                    else error ??= $"受け取った印を返せませんでした（{ackStatus}）";
                }

                // Ok requires no error at all, yet written is returned as LastSeq even when a
                // later change or the ack failed.
                outcome = new PollResult(error is null, count, written, error);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or OperationCanceledException)
        {
            // Network errors and timeouts, including those during attachment downloads or the ack,
            // fall back to the old number; pending files already written are reused by name on the
            // next try.
            outcome = new PollResult(false, 0, before.LastSeq, "NWSサーバーにつながりませんでした");
        }

        try
        {
            // State is saved last, after the ack. LastOkUtc moves only on success, while
            // LastTryUtc always becomes now, which is what StatusText compares.
            WriteState(authFolder, pcId, new PollState(outcome.LastSeq,
                outcome.Ok ? nowUtc : before.LastOkUtc, nowUtc, outcome.Error, acked));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // A failure to save state is swallowed and the outcome is still returned; the next poll
        // then starts from the older saved number.
        return outcome;
    }

    /// <summary>
    /// 変更の添付（Raw.payload.attachments）を反映待ちの添付フォルダへ取って置き、
    /// 本文の添付ごとに <c>localFile</c> か取れなかった印（<c>expired</c>）を
    /// 書き足す操作を作る。取れた本体は安全な名前で置く。<para/>
    /// 戻り値は (書き足し関数, エラー)。書き足しは反映待ちへ置くときの本文に使う。
    /// </summary>
    private static async Task<(Action<JsonObject>? Edit, string? Error)> FillAttachmentsAsync(
        string authFolder, MobileChange change,
        Func<string, CancellationToken, Task<(int Status, byte[] Bytes)>>? get,
        DateTime nowUtc, CancellationToken ct)
    {
        // No attachments means no edit, so WritePending stores the body as received.
        if (change.Raw["payload"]?["attachments"] is not JsonArray atts || atts.Count == 0)
            return (null, null);
        // Results are held by attachment id, compared exactly; a repeated id keeps the last
        // result.
        var done = new Dictionary<string, (string? Local, bool Expired)>(StringComparer.Ordinal);
        foreach (JsonNode? n in atts)
        {
            if (n is not JsonObject o) continue;
            string id = o["attachmentId"]?.GetValue<string>() ?? "";
            string name = o["fileName"]?.GetValue<string>() ?? AttachmentFolder;
            string url = o["url"]?.GetValue<string>() ?? "";
            string sha = o["sha256"]?.GetValue<string>() ?? "";
            // Entries without an id are skipped and left unchanged in the body; a missing fileName
            // falls back to the folder name constant.
            if (id.Length == 0) continue;
            /* 期限が過ぎた添付は取りに行かず、期限切れの印を付ける */
            bool expired =
                DateTime.TryParse(o["expiresAtUtc"]?.GetValue<string>(), null,
                    DateTimeStyles.RoundtripKind, out DateTime exp)
                && exp.ToUniversalTime() <= nowUtc;
            // An expiresAtUtc at or before nowUtc marks the entry expired without downloading it;
            // a missing or unparsable time counts as not expired.
            if (expired)
            {
                done[id] = (null, true);
                continue;
            }
            // Without a get delegate or a url, the whole change fails with an error rather than
            // being written without its file.
            if (get is null || url.Length == 0)
                return (null, "添付を取れませんでした");
            var (status, bytes) = await get(url.TrimStart('/'), ct);
            // Status 410 is treated like an expired time.
            if (status == 410) { done[id] = (null, true); continue; } /* 期限切れ */
            if (status != 200) return (null, $"添付を取れませんでした（{status}）");
            // The hash is uppercase hex, so the comparison ignores case; an empty sha256 skips the
            // check.
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (sha.Length > 0
                && !string.Equals(hash, sha, StringComparison.OrdinalIgnoreCase))
            {
                return (null, "添付の中身が合いませんでした");
            }
            // The stored path is relative to the pending folder. Id "x1" with fileName "a/b.png"
            // gives the attachment folder plus "x1_b.png", because GetFileName keeps only the last
            // segment.
            string local = Path.Combine(AttachmentFolder,
                $"{SafeName(id)}_{SafeName(Path.GetFileName(name))}");
            string path = Path.Combine(
                Path.Combine(FolderOf(authFolder), PendingFolder), local);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // This is the same temp-then-move pattern as WriteAtomic, applied to bytes.
            string tmp = path + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            File.Move(tmp, path, true);
            done[id] = (local, false);
        }

        /* 本文を書き替える操作 */
        Action<JsonObject> edit = node =>
        {
            // The edit runs on WritePending's clone after this method has returned, reading the
            // filled dictionary.
            if (node["payload"]?["attachments"] is not JsonArray list) return;
            foreach (JsonNode? p in list)
            {
                if (p is not JsonObject o) continue;
                string? aid = o["attachmentId"]?.GetValue<string>();
                // Only ids that were downloaded or found expired get a field; expired entries get
                // expired set to true and no localFile.
                if (aid is not null && done.TryGetValue(aid, out var got))
                {
                    if (got.Expired) o["expired"] = true;
                    else o["localFile"] = got.Local!;
                }
            }
        };
        return (edit, null);
    }
}
