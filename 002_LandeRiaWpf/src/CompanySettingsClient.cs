/*
 * Wraps the server's admin company-settings endpoints behind one HttpClient and turns each HTTP
 * exchange into an AppPermissionResult instead of throwing. Every public call sends one request
 * and passes the response through Translate, which gives null only for 200 and a typed failure
 * otherwise. The call then either reads the body or returns that failure, in some calls with the
 * server's own message from ReadMessageAsync swapped in. Transport, cancellation and JSON errors
 * are caught through Unreachable and reported as Offline with OfflineMessage. Simple writes share
 * PostAsync, which returns an empty string on success.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// 管理画面の会社設定を NWSサーバーと読み書きする窓口。番号を持つのはサーバー
/// だけで、ここは決まった URL を呼ぶだけです。
/// サーバー未配備の端末では <see cref="FromEnvironment"/> が null になります。
/// </summary>
public sealed partial class CompanySettingsClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. So anonymous bodies such as
    /// { cidr, remove } go out with lower-case JSON keys, and page fields bind regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public const string OfflineMessage =
        "NWSサーバーにつながっていないため、IXVOFEN 設定は変えられません。つながってから、もう一度開いてください。";

    /// <summary>
    /// The HttpClient is held for the life of the instance, and the relative paths used below
    /// depend on its base address being set by whoever creates it.
    /// </summary>
    public CompanySettingsClient(HttpClient http)
    {
        httpClient = http;
    }

    /// <summary>
    /// サーバー配備前の端末では null を返します。
    /// </summary>
    public static CompanySettingsClient? FromEnvironment()
    {
        // Only InvalidOperationException from ServerHttp.Create becomes null; any other exception
        // reaches the caller.
        try { return new CompanySettingsClient(ServerHttp.Create()); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>管理画面を1ページ描く材料を1回の往復で受けます。</summary>
    public async Task<AppPermissionResult<CompanySettingsPage>> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response =
                await httpClient.GetAsync("api/v3/admin/company/settings", cancellationToken);
            // Because only 200 passes, a 204 No Content, for example, becomes Refused, using
            // ServerReply's message if it supplies one.
            var failure = Translate<CompanySettingsPage>(response);
            if (failure is not null) return failure;
            // ReadFromJsonAsync gives null for a JSON null body, which is reported as Refused
            // rather than Offline.
            var page = await response.Content.ReadFromJsonAsync<CompanySettingsPage>(Json, cancellationToken);
            return page is null
                ? AppPermissionResult<CompanySettingsPage>.Fail(
                    AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<CompanySettingsPage>.Ok(page);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<CompanySettingsPage>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>会社設定を保存します。</summary>
    public Task<AppPermissionResult<string>> SaveAsync(
        string dataFolder, bool registeredPcOnly, string enrollmentMethod,
        int windowMinutes, string windowScope, int? windowMaxDevices, CancellationToken cancellationToken = default)
        => PostAsync(
            "api/v3/admin/company/settings",
            new
            {
                dataFolder,
                registeredPcOnly,
                enrollmentMethod,
                windowMinutes,
                windowScope,
                windowMaxDevices
            },
            cancellationToken);

    /// <summary>回線の番号を登録します。</summary>
    public Task<AppPermissionResult<string>> AddNetworkAsync(string cidr, CancellationToken cancellationToken = default)
        => PostAsync("api/v3/admin/company/networks", new { cidr, remove = false }, cancellationToken);

    /// <summary>今つないでいる回線の番号と「出先の回線か」。判定はサーバー
    /// に任せます。</summary>
    public async Task<AppPermissionResult<(string Cidr, bool Outer)>> MyAddressAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The address and the outer judgement both come from the server, which sees the
            // connection from its side.
            using var response = await httpClient.GetAsync("api/v3/admin/company/my-address", cancellationToken);
            var failure = Translate<(string, bool)>(response);
            if (failure is not null) return failure;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = doc.RootElement;
            var address = root.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString() ?? "" : "";
            // Only a JSON true counts: a missing field, false or the string "true" all give false.
            var outer = root.TryGetProperty("outer", out var o) && o.ValueKind == JsonValueKind.True;
            // A missing or non-string address fails as Refused even on 200, so a success never
            // carries an empty CIDR.
            return address.Length == 0
                ? AppPermissionResult<(string, bool)>.Fail(AppPermissionFailure.Refused,
                    "NWSサーバーから今の番号が分かりませんでした。")
                : AppPermissionResult<(string, bool)>.Ok((address, outer));
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException)
        {
            return AppPermissionResult<(string, bool)>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>回線の番号を除きます。</summary>
    public Task<AppPermissionResult<string>> RemoveNetworkAsync(string cidr, CancellationToken cancellationToken = default)
        => PostAsync("api/v3/admin/company/networks", new { cidr, remove = true }, cancellationToken);

    /// <summary>最初のPCに渡すコードを作ります。</summary>
    public async Task<AppPermissionResult<IssuedFirstCode>> IssueFirstCodeAsync(
        string givenTo, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(
                "api/v3/admin/company/first-code", new { givenTo }, Json, cancellationToken);
            var failure = Translate<IssuedFirstCode>(response);
            // On failure, the server's message, when readable, replaces Translate's generic text
            // through a with-expression, and the failure kind stays the same.
            if (failure is not null)
            {
                var reason = await ReadMessageAsync(response, cancellationToken);
                return reason is null ? failure : failure with { Message = reason };
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = doc.RootElement;
            // The code is taken only when it is a JSON string. Otherwise PlainCode is empty, yet
            // the result is still Ok.
            var plain = root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString() ?? "" : "";
            var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // codeId stays null when absent; it is the value RevokeFirstCodeAsync takes to address
            // an issued code.
            string? codeId = root.TryGetProperty("codeId", out var id) ? id.GetString() : null;
            return AppPermissionResult<IssuedFirstCode>.Ok(new IssuedFirstCode(true, "ISSUED", message, codeId)
            {
                PlainCode = plain
            });
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<IssuedFirstCode>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>発行したコードを取り消します。</summary>
    public Task<AppPermissionResult<string>> RevokeFirstCodeAsync(string codeId, CancellationToken cancellationToken = default)
        => PostAsync(
            "api/v3/admin/company/first-code/" + Uri.EscapeDataString(codeId) + "/revoke",
            new { }, cancellationToken);

    /// <summary>窓を開きます。</summary>
    public Task<AppPermissionResult<string>> OpenWindowAsync(CancellationToken cancellationToken = default)
        => PostAsync("api/v3/admin/company/window/open", new { }, cancellationToken);

    /// <summary>窓を閉じます。</summary>
    public async Task<AppPermissionResult<WindowClosed>> CloseWindowAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(
                "api/v3/admin/company/window/close", new { }, Json, cancellationToken);
            var failure = Translate<WindowClosed>(response);
            if (failure is not null)
            {
                // As in IssueFirstCodeAsync, the server's message overrides Translate's text only
                // when ReadMessageAsync finds one.
                var message = await ReadMessageAsync(response, cancellationToken);
                return message is null ? failure : failure with { Message = message };
            }
            var answer = await response.Content.ReadFromJsonAsync<WindowClosed>(Json, cancellationToken);
            return answer is null
                ? AppPermissionResult<WindowClosed>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。")
                : AppPermissionResult<WindowClosed>.Ok(answer);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<WindowClosed>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Shared by the writes that need no reply body. A 200 gives Ok with an empty string; any other
    /// status gives Translate's failure, with the server's message swapped in when one can be read.
    /// </summary>
    private async Task<AppPermissionResult<string>> PostAsync(
        string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(path, body, Json, cancellationToken);
            var failure = Translate<string>(response);
            if (failure is null) return AppPermissionResult<string>.Ok("");
            // The body is read only on the failure path, because on 200 the caller needs nothing
            // from it.
            var message = await ReadMessageAsync(response, cancellationToken);
            return message is null ? failure : failure with { Message = message };
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>サーバーが返す <c>message</c>。読めなければ null です。</summary>
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken token)
    {
        // The body is parsed from a stream. A non-JSON or empty body, a read failure or
        // cancellation all give null, so the caller keeps Translate's text.
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            return doc.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>不許可／配備前／拒絶の三つを揃えます。200 のときだけ null を返し、
    /// 呼び口が中身を読みます。</summary>
    private static AppPermissionResult<T>? Translate<T>(HttpResponseMessage response) =>
        response.StatusCode switch
        {
            HttpStatusCode.OK => null,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AppPermissionResult<T>.Fail(
                AppPermissionFailure.NotAllowed,
                "この操作は管理者だけが行えます。管理者のメールアドレスでログインし直してください。"),
            HttpStatusCode.NotFound => AppPermissionResult<T>.Fail(
                AppPermissionFailure.NotReady,
                "NWSサーバーがこの機能にまだ対応していません。support@helpdesk.example へお問い合わせください。"),
            _ => AppPermissionResult<T>.Fail(AppPermissionFailure.Refused,
                ServerReply.MessageOf(response)
                    ?? "NWSサーバーが受け付けませんでした。入力を確認して、もう一度お試しください。"),
        };

    /// <summary>
    /// Marks the exceptions treated as the server being out of reach: transport errors,
    /// cancellation or timeout through TaskCanceledException, and malformed JSON. Anything else
    /// propagates out of the public methods.
    /// </summary>
    private static bool Unreachable(Exception ex) => ex is HttpRequestException or TaskCanceledException or JsonException;

}
