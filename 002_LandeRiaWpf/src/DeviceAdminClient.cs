/*
 * Wraps an HttpClient to call the admin device endpoints: listing devices and policies, fetching
 * chosen rows, approving, stopping, reclassifying and saving policy. Every response passes through
 * Translate, where only HTTP 200 counts as success and any other status becomes a failed
 * AppPermissionResult with a message for the user. The POST operations share PostAsync, which also
 * uses a server-supplied "message" when the error body has one. Unreachable maps network,
 * cancellation and JSON exceptions to an Offline result, except in LoadRowsAsync, which lets them
 * propagate and returns null on refusal.
 */
namespace LandeRia.Wpf;

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>利用者端末管理 / DEVICES_FROM_CC_DESIGN §4.15 と、管理者御本人の端末と方針を整える EXE。
/// 方針は「これまで通り 1 人 2 台まで。会社からの PC も、個人の PC も使える」を初期値にする。
/// この EXE が触るのは、§4.15 が CC へ用意する <c>/api/v3/admin/*</c> だけである
/// （自分の同意を取る面のために、有効な承認を素振り用で弾く契約 §11.2 と、一回きりの印を使い回す逃げ道を残す §4.9 を畳まない）。
/// 外へ出るのは <c>LandeRia.Login</c> と <c>LandeRia.Api</c> だけ。顔（exe）と肉（core）だけの library へ置く。</summary>
public sealed class DeviceAdminClient
{
    public DeviceAdminClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>管理者のトークンと改札番号を添えた、CC を呼ぶための HttpClient。
    /// 管理者でない時は null。</summary>
    public static DeviceAdminClient? FromEnvironment()
    {
        // Only InvalidOperationException from ServerHttp.Create is turned into null; any other
        // exception from it propagates to the caller.
        try
        {
            return new DeviceAdminClient(ServerHttp.Create());
        }
        catch (InvalidOperationException)
        {
            // サーバー・トークンが無い = 管理者でない
            return null;
        }
    }

    /// <summary>この管理者のテナントのデバイスと、方針の一覧を読む（§4.15.7）。
    /// 一覧に出す利用者の呼び名は、CC が約款と個人情報の方針で方針に集める項目だけを使う——
    /// 居場所になる名前は、規約に書いて同意を取ったものだけ（§8.1）。</summary>
    public async Task<AppPermissionResult<DevicePage>> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync("api/v3/admin/devices", cancellationToken);
            // Any status other than 200 returns here, before the body is read.
            var refused = Translate<DevicePage>(response);
            if (refused is not null)
                return refused;

            // A body that fails to parse throws JsonException, which the catch below also reports
            // as Offline; a literal JSON null gives a null page and the Refused result.
            var page = await response.Content.ReadFromJsonAsync<DevicePage>(Json, cancellationToken);
            return page is null
                ? AppPermissionResult<DevicePage>.Fail(
                    AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<DevicePage>.Ok(page);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            // TaskCanceledException is in the Unreachable set, so a caller cancelling through the
            // token also gets this Offline result rather than an exception.
            return AppPermissionResult<DevicePage>.Fail(
                AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>詳細は再びログインしてから <c>api/v3/admin/*</c> を読む。
    /// 一覧の画面だけをもう一度開く読み込みはしない（§4.15.4）。</summary>
    public async Task<DevicePage?> LoadRowsAsync(
        IReadOnlyList<string> deviceKeys, CancellationToken cancellationToken)
    {
        // An empty key list returns an empty page with no policies, a null limit and no approval
        // flag, and sends no request.
        if (deviceKeys.Count == 0)
            return new DevicePage([], [], null, false);

        // Each key is escaped and repeated as its own parameter, for example ["a b", "c"] becomes
        // "key=a%20b&key=c".
        var query = string.Join(
            "&", deviceKeys.Select(key => "key=" + Uri.EscapeDataString(key)));
        using var response = await http.GetAsync(
            "api/v3/admin/devices/rows?" + query, cancellationToken);
        var refused = Translate<DevicePage>(response);
        // This method has no catch, so network and JSON errors reach the caller, and any refused
        // status becomes null with its reason discarded.
        return refused is null ? await response.Content.ReadFromJsonAsync<DevicePage>(Json, cancellationToken) : null;
    }

    /// <summary>申請している端末を通す（§4.15.8）。受け付け方は CC が方針で決める
    /// （差し支えのない端末は自動で通り、<c>pending_review</c> はここまで通して確かめる）。</summary>
    public async Task<AppPermissionResult<IReadOnlyList<DeviceApproval>>> ApproveAsync(
        IReadOnlyList<string> deviceKeys, CancellationToken cancellationToken)
    {
        try
        {
            // The anonymous object is serialized with the Web options, so the body is
            // {"deviceKeys": [...]}.
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/devices/approve", new { deviceKeys }, Json, cancellationToken);
            var refused = Translate<IReadOnlyList<DeviceApproval>>(response);
            if (refused is not null)
                return refused;

            // A missing or null Results list still counts as success and yields an empty array.
            var reply = await response.Content.ReadFromJsonAsync<ApproveReply>(Json, cancellationToken);
            return AppPermissionResult<IReadOnlyList<DeviceApproval>>.Ok(
                reply?.Results ?? Array.Empty<DeviceApproval>());
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<IReadOnlyList<DeviceApproval>>.Fail(
                AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>止める（§4.15.10）。荷台に既に積まれた本文は届け切る——
    /// 止めた事実を 1 分以内に §4.9 照合へ届ける（この枠を詰めても、途中で切った本文の情だけを
    /// 受け取る窓は電波の状態に左右される）。</summary>
    public Task<AppPermissionResult<string>> StopAsync(
        string deviceKey, CancellationToken cancellationToken) =>
        PostAsync($"api/v3/admin/devices/{Uri.EscapeDataString(deviceKey)}/stop", new { }, cancellationToken);

    /// <summary>会社所有か個人所有かを直す（§4.15.10、データ設計 §16.2 の kind_admin_changed）。</summary>
    public Task<AppPermissionResult<string>> SetKindAsync(
        string deviceKey, string ownership, string usage, CancellationToken cancellationToken) =>
        PostAsync($"api/v3/admin/devices/{Uri.EscapeDataString(deviceKey)}/kind",
            new { ownership, usage }, cancellationToken);

    /// <summary>方針を保存する。台数上限と個人 PC の可否の置き場は、この確認だけなので CC の決定（§4.15.6）。</summary>
    public Task<AppPermissionResult<string>> SetPolicyAsync(
        Guid? userId, int? maxDevices, bool personalPcAllowed, CancellationToken cancellationToken = default) =>
        PostAsync("api/v3/admin/devices/policy",
            new { userId, maxDevices, personalPcAllowed }, cancellationToken);

    /// <summary>
    /// Shared by StopAsync, SetKindAsync and SetPolicyAsync; success returns an empty string, and
    /// failure keeps the status-based kind but may carry the server's own wording.
    /// </summary>
    private async Task<AppPermissionResult<string>> PostAsync(
        string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, Json, cancellationToken);
            var refused = Translate<string>(response);
            if (refused is not null)
            {
                // The body is read only after a refusal, so a successful reply's body is never
                // parsed.
                var reason = await ReadMessageAsync(response, cancellationToken);
                // The record is copied with only Message replaced, keeping the failure kind chosen
                // by Translate.
                return reason is null ? refused : refused with { Message = reason };
            }

            return AppPermissionResult<string>.Ok("");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Returns the root "message" property when present; a body that is not JSON, a network error
    /// or a cancellation gives null, so the caller keeps the default text.
    /// </summary>
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            using var body = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: token);
            return document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>CC と EXE の繰り上げ（§4）は、管理 API の面を CC のイメージから外して出す。
    /// 古いイメージへ繋がった時は「止まった」と見せず、<c>LandeRia.Login</c> を更新するよう伝える
    /// ——登録・解除・方針（<c>/api/device/*</c>）の運転に支障はない
    /// （济 本体 §4.5「対応していないのに『止められた』とき教えてくれない』セキュリティの穴」）。</summary>
    private static AppPermissionResult<T>? Translate<T>(HttpResponseMessage response)
    {
        // The switch matches exact status codes, so 201 or 204 fall to the default branch and are
        // reported as Refused, not success.
        return response.StatusCode switch
        {
            HttpStatusCode.OK => null,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                AppPermissionResult<T>.Fail(
                    AppPermissionFailure.NotAllowed,
                    "この操作は管理者だけが行えます。管理者のメールアドレスでログインし直してください。"),
            HttpStatusCode.NotFound =>
                AppPermissionResult<T>.Fail(
                    AppPermissionFailure.NotReady,
                    "NWSサーバーがこの機能にまだ対応していません。support@vendor.example へお問い合わせください。"),
            _ => AppPermissionResult<T>.Fail(
                AppPermissionFailure.Refused,
                ServerReply.MessageOf(response) ?? "NWSサーバーが受け付けませんでした。入力を確認して、もう一度お試しください。"),
        };
    }

    /// <summary>
    /// This is the exception filter used in every catch in this class, so other exception types
    /// escape.
    /// </summary>
    private static bool Unreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or JsonException;

    /// <summary>
    /// Public so other code can show the same wording when the client is offline.
    /// </summary>
    public const string OfflineMessage =
        "NWSサーバーにつながっていないため、端末の一覧は出せません。つながってから、もう一度開いてください。";

    private readonly HttpClient http;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading
    /// replies; null values are still written, so SetPolicyAsync sends null userId or maxDevices
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only the results list of the approve reply is read; other fields in the reply are ignored.
    /// </summary>
    private sealed record ApproveReply(IReadOnlyList<DeviceApproval> Results);
}

/// <summary>
/// LoadAsync fills this from the list endpoint and LoadRowsAsync from the rows endpoint;
/// DefaultLimit is nullable, and the empty-key shortcut builds it with null.
/// </summary>
public sealed record DevicePage(
    IReadOnlyList<DeviceRow> Devices,
    IReadOnlyList<DevicePolicyRow> Policies,
    int? DefaultLimit,
    bool ApprovalRequired);
