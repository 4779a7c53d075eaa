/*
 * Builds report bodies for low-space alerts and recoveries and posts them to the server as JSON.
 * SendAsync first trades the session for a token when it can, then posts the body with that token
 * as a header and maps the outcome to Sent, NoServer or Failed. SendBodyAsync wraps each send in a
 * new client with a 15-second limit. AutoReportAsync lets only red readings through, once per
 * target, level and day, using a shared in-memory set. Now can be replaced so tests use a fixed
 * clock.
 */
namespace LandeRia.Wpf;

using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// Serialized with web defaults, so property names go out in camelCase.
/// </summary>
public sealed record DiskReportBody(
    string Kind, string Target, long FreeMb, string Level,
    string Pc, string Button, string Removed, string AtUtc);

/// サーバへ伝える処理（依存を入れ替えられる形・試験で通信をしない）
public static class DiskReport
{
    public const string Endpoint = "api/v1/disk/report";
    public const string SupportMail = "support@helpdesk.example";

    /// <summary>
    /// ResultText picks this only for Sent. NoServer and Failed both show FailedText.
    /// </summary>
    public const string SentText = "BRILEVIO に知らせました。BRILEVIO が確認します。";

    /// 届かなかったときの案内（手動の動線を必ずページに書く）
    public static string FailedText =>
        "BRILEVIO に知らせることができませんでした。\n" +
        $"お手数ですが、次のメールアドレスへご連絡ください。［宛先と今の様子をコピーする］で、メールに貼る文をコピーできます。\n\nメール：{SupportMail}";

    public static string ResultText(DiskReportResult r) =>
        r == DiskReportResult.Sent ? SentText : FailedText;

    /// <summary>
    /// Any target other than Share maps to "C". Parse reverses this by checking for "share".
    /// </summary>
    public static string TargetCode(DiskTarget t) => t == DiskTarget.Share ? "share" : "C";

    /// <summary>
    /// Any level other than Orange maps to "red".
    /// </summary>
    public static string LevelCode(DiskLevel l) => l == DiskLevel.Orange ? "orange" : "red";

    /// <summary>
    /// Free MB uses integer division, and null bytes give -1. If MB were 1,048,576, then 5,000,000
    /// bytes would give 4. The time is sent in UTC with a Z suffix.
    /// </summary>
    public static DiskReportBody Body(string kind, DiskReading r, string button, string removed, DateTimeOffset at) =>
        new(
            kind,
            TargetCode(r.Target),
            r.FreeBytes / DiskWatch.MB ?? -1,
            LevelCode(r.Level),
            Environment.MachineName,
            button,
            removed,
            at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));

    /// <summary>サーバへ送る。届かない時は送れなかった結果にする</summary>
    public static async Task<DiskReportResult> SendAsync(HttpClient http, string session, DiskReportBody body, CancellationToken cancel)
    {
        // A null client or missing base address returns NoServer without any network call.
        if (http?.BaseAddress == null) return DiskReportResult.NoServer;
        try
        {
            string? token = null;
            // The token exchange runs only for a non-blank session. A failed exchange, or a reply
            // without a string "token", leaves the token null, and the report is still posted
            // without the header.
            if (!string.IsNullOrWhiteSpace(session))
            {
                using var tokenRes = await http.PostAsJsonAsync("api/v1/auth/token", new { user = "", session }, Json, cancel);
                if (tokenRes.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await tokenRes.Content.ReadAsStringAsync(cancel));
                    token = doc.RootElement is { ValueKind: JsonValueKind.Object } root
                         && root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString()
                        : null;
                }
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(body, options: Json),
            };
            if (!string.IsNullOrWhiteSpace(token))
                req.Headers.Add("X-BRILEVIO-Token", token);

            // A 404 maps to NoServer, keeping a missing endpoint apart from other failures.
            using var res = await http.SendAsync(req, cancel);
            return res.IsSuccessStatusCode
                ? DiskReportResult.Sent
                : res.StatusCode == HttpStatusCode.NotFound
                    ? DiskReportResult.NoServer
                    : DiskReportResult.Failed;
        }
        catch (JsonException) { return DiskReportResult.Failed; }
        catch (HttpRequestException) { return DiskReportResult.Failed; }
        catch (TaskCanceledException) { return DiskReportResult.Failed; }
        catch (OperationCanceledException) { return DiskReportResult.Failed; }
        catch (InvalidOperationException) { return DiskReportResult.Failed; }
        catch (IOException) { return DiskReportResult.Failed; }
    }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// いま 1 件を送る（人の操作）
    public static async Task<DiskReportResult> SendBodyAsync(DiskReportBody body)
    {
        HttpClient http;
        // Errors while creating the client count as having no server.
        try { http = ServerHttp.Create(TimeSpan.FromSeconds(15)); }
        catch (InvalidOperationException) { return DiskReportResult.NoServer; }
        catch (UriFormatException) { return DiskReportResult.NoServer; }
        // The client and the cancel source are disposed after each send. The 15-second limit
        // covers the token exchange and the post together.
        using (http)
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            return await SendAsync(http, ServerHttp.CurrentHandle(), body, cts.Token);
    }

    public static Task<DiskReportResult> SendNowAsync(string kind, DiskReading r, string button, string removed)
        => SendBodyAsync(Body(kind, r, button, removed, Now()));

    /// 同じ日に同じ状態で送るのは一度（短い間に何度も来ても電話を増やさない）
    public static bool ShouldAutoSend(DiskTarget target, DiskLevel level, DateTimeOffset now)
    {
        // The key is target, level and the local date of now. HashSet.Add returns false for a
        // repeat, so a second call on the same day returns false. The lock serializes access to
        // the shared set.
        lock (sent)
            return sent.Add($"{target}|{level}|{now:yyyy-MM-dd}");
    }

    /// <summary>
    /// Clearing the set lets the next call for any key send again.
    /// </summary>
    public static void ResetMemory() { lock (sent) sent.Clear(); }

    /// <summary>
    /// Keys stay here until ResetMemory, one for each new target, level and day.
    /// </summary>
    static readonly HashSet<string> sent = [];

    /// 時刻の取り方を試験から差し替えられる形（試験の基準日を使う・実機の時計をいじらない）
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// 今の読みで送るべき状態になったら送る（赤に入った時だけ）
    public static async Task<DiskReportResult?> AutoReportAsync(DiskReading r)
    {
        // An orange reading or unknown free bytes returns null, meaning no send was attempted.
        if (r.Level != DiskLevel.Red || r.FreeBytes == null) return null;
        if (!ShouldAutoSend(r.Target, r.Level, Now())) return null;
        // ShouldAutoSend has already stored the key, so a failed send here is not retried
        // automatically that day.
        return await SendNowAsync("low", r, button: null, removed: null);
    }
}
