/*
 * Asks the server for token usage and turns each answer into something a screen can show directly.
 * OwnAsync and OwnText feed the user's own usage line, where any failure simply yields null or an
 * empty string. LoadAsync and the two save methods feed the admin screen and return an
 * AppPermissionResult carrying a message. Admin calls build their path through Path and check the
 * response with Translate before reading any body, and Unreachable turns network failures into
 * OfflineMessage.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandeRia.Wpf;

/// <summary>
/// 各アプリの管理画面で出す、トークン利用状況の行。
/// サーバーの `/api/v3/admin/apps/{code}/token-usage` の入れ物と同じ形。
/// UsageAvailable が false なら利用記録がまだ無い。
/// </summary>
public sealed record TokenUsagePage
(
    TokenCompanyUsage Company,
    IReadOnlyList<TokenUserUsage> Users,
    bool UsageAvailable = true
);

/// <summary>
/// 一人分の上限の入れ物。token-limits で送る。null の欄は「上限なし」。
/// OnLimit は "notice"（お知らせ）か "stop"（止める）。
/// </summary>
public sealed record TokenUserLimit
(
    Guid UserId,
    long? DailyLimit,
    long? MonthlyLimit,
    long? TotalLimit,
    string OnLimit
);

/// <summary>自分の利用状況のうち、アプリ一つ分の行。上限が無い欄は null。</summary>
public sealed record TokenOwnApp
(
    string AppCode,
    long Today,
    long ThisMonth,
    long Total,
    long? DailyLimit,
    long? MonthlyLimit
);

/// <summary>
/// 自分の利用状況。サーバーの `/api/v3/me/token-usage` の入れ物と同じ形。
/// </summary>
public sealed record TokenOwnUsage
(
    long Today,
    long ThisMonth,
    long Total,
    IReadOnlyList<TokenOwnApp> Apps
);

/// <summary>自分の AI 使用量（作業メニュー）と管理画面のトークン利用状況をサーバーに聞く窓口。</summary>
public sealed class TokenUsageClient
{
    private readonly HttpClient http;

    public const string OfflineMessage =
        "NWSサーバーにつながっていないため、トークンの利用状況は出せません。";

    public const string NotReadyMessage =
        "NWSサーバーがこの機能にまだ対応していません。ai-support@vendor.example へお問い合わせください。";

    /// <summary>テストで HttpClient を差し替えられるように。</summary>
    public TokenUsageClient(HttpClient http) => this.http = http;

    /// <summary>共通の入口を作る。サーバーの場所が決められなかった時は null。</summary>
    public static TokenUsageClient? FromEnvironment()
    {
        // ServerHttp.Create throwing InvalidOperationException becomes null, so callers check for
        // a missing client instead of catching.
        try { return new TokenUsageClient(ServerHttp.Create()); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The path is relative, so it resolves against the client's base address; the app code is
    /// escaped so it stays one path segment, e.g. "a/b" becomes "a%2Fb".
    /// </summary>
    private static string Path(string appCode, string tail) =>
        "api/v3/admin/apps/" + Uri.EscapeDataString(appCode) + "/" + tail;

    /// <summary>
    /// 自分の AI 使用量を取る（`/api/v3/me/token-usage`）。作業メニューの下の表示に使う。
    /// 取れない時（つながらない・まだ返せない）は null。表示が出ないだけで作業は止めない。
    /// </summary>
    public async Task<TokenOwnUsage?> OwnAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync("api/v3/me/token-usage", cancellationToken);
            // Any non-success status, 404 included, means no usage line rather than an error.
            if (!response.IsSuccessStatusCode) return null;
            // Malformed JSON yields null as well, as do the network failures caught below.
            return await response.Content.ReadFromJsonAsync<TokenOwnUsage>(Json, cancellationToken);
        }
        catch (Exception ex) when (Unreachable(ex) || ex is System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// 自分の AI 使用量の行。
    /// 今日・今月・これまでに加えて、上限のあるアプリが一つだけの時は
    /// その 1 日（無ければ 1 か月）の上限も出す。
    /// </summary>
    public static string OwnText(TokenOwnUsage? u)
    {
        if (u == null) return "";
        // N0 groups digits by the current culture, e.g. a Today of 12345 shows as 12,345 under an
        // English culture.
        var text = $"自分の AI 使用量：今日 {u.Today:N0}　今月 {u.ThisMonth:N0}　これまで {u.Total:N0}";
        // Only apps with a daily or monthly limit count here; apps with neither are ignored.
        var shown = u.Apps.Where(a => a.DailyLimit != null || a.MonthlyLimit != null).ToList();
        // With two or more limited apps nothing is appended, and with none the text shows only the
        // totals.
        if (shown.Count == 1)
        {
            // アプリが 1 つだけの時だけ出す（いくつもあると、何が自分に当たるか分からなくなる）。
            var a = shown[0];
            // The daily limit wins when both are set: DailyLimit 5000 with MonthlyLimit 100000
            // shows only the 5,000 daily one.
            if (a.DailyLimit != null) text += $"（1 日の上限 {a.DailyLimit:N0}）";
            else if (a.MonthlyLimit != null) text += $"（1 か月の上限 {a.MonthlyLimit:N0}）";
        }
        return text;
    }

    /// <summary>会社全体と人ごとの利用状況を取る。つながらない・管理者でないは Fail。</summary>
    public async Task<AppPermissionResult<TokenUsagePage>> LoadAsync(string appCode, CancellationToken cancellationToken = default)
    {
        try
        {
            // Translate runs before the body is read, so an error body is never parsed as a page.
            using var response = await http.GetAsync(Path(appCode, "token-usage"), cancellationToken);
            var blocked = Translate<TokenUsagePage>(response);
            if (blocked != null) return blocked;
            var page = await response.Content.ReadFromJsonAsync<TokenUsagePage>(Json, cancellationToken);
            // A literal JSON null body deserializes to null and is reported as a refusal, not as
            // offline.
            if (page == null) return AppPermissionResult<TokenUsagePage>.Fail(AppPermissionFailure.Refused,
                "NWSサーバーの返事を読めませんでした。もう一度お試しください。");
            return AppPermissionResult<TokenUsagePage>.Ok(page);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<TokenUsagePage>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>一人分の上限を保存する。管理者でない・つながらないは理由つきの失敗。</summary>
    public Task<AppPermissionResult<string>> SaveUserLimitAsync(string appCode, TokenUserLimit limit, CancellationToken cancellationToken = default) =>
        PostAsync(appCode, "token-limits", limit, cancellationToken);

    /// <summary>会社全体の上限超過の上限を保存する。</summary>
    public Task<AppPermissionResult<string>> SaveCompanyCapAsync(string appCode, long overageCap, CancellationToken cancellationToken = default) =>
        PostAsync(appCode, "token-company", new { OverageCap = overageCap }, cancellationToken);

    /// <summary>
    /// 保存の窓口。token-limits・token-company のどちらも同じ作り
    /// （中身を JSON で送り、通れば「保存しました」を返す）なので、ここを共通にしてズレが出ないように。
    /// </summary>
    private async Task<AppPermissionResult<string>> PostAsync(string appCode, string tail, object body, CancellationToken cancellationToken)
    {
        try
        {
            // The body is serialized with the same web options, so names go out camelCase, e.g.
            // OverageCap as overageCap.
            using var response = await http.PostAsJsonAsync(Path(appCode, tail), body, Json, cancellationToken);
            var blocked = Translate<string>(response);
            if (blocked != null) return blocked;
            // The response body is ignored; a 200 status alone counts as saved.
            return AppPermissionResult<string>.Ok("保存しました");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// サーバーの返事の状態から、画面に出す失敗を作る。OK なら null。
    /// 404 は NotReadyMessage に集める。
    /// </summary>
    private static AppPermissionResult<T>? Translate<T>(HttpResponseMessage response)
    {
        // Only 200 passes, so other success codes such as 204 reach the last arm and are shown as
        // not accepted. 401 and 403 both give the admin-only message.
        return response.StatusCode switch
        {
            HttpStatusCode.OK => null,
            HttpStatusCode.NotFound => AppPermissionResult<T>.Fail(AppPermissionFailure.Refused, NotReadyMessage),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AppPermissionResult<T>.Fail(AppPermissionFailure.Refused,
                "この操作はユーザー管理者だけができます。ログインし直してからお試しください。"),
            _ => AppPermissionResult<T>.Fail(AppPermissionFailure.Refused,
                "NWSサーバーが受け付けませんでした。もう一度お試しください。続く時は ai-support@vendor.example へお問い合わせください。"),
        };
    }

    /// <summary>
    /// TaskCanceledException covers HttpClient timeouts as well as cancellation through the token,
    /// and both are reported as offline.
    /// </summary>
    private static bool Unreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException;

    /// <summary>
    /// Web defaults read property names case-insensitively and write them camelCase, for both
    /// responses and posted bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
