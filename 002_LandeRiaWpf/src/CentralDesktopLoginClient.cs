using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// POST api/v3/desktop/login.
/// 免費：TLS、資料最小化、短 timeout，證書釘扎另案；只在 MainWindow 啟動時跑。
/// 不驗證站台的密碼有沒有寫進 log/UI/telemetry：失敗只可能回連線錯誤、409 或 401(被拒)。
/// 與 CentralAccessClient 同一把尺；壞輸入回 null。站台沒答（連線錯誤、逾時、5xx）才 throw，呼叫端改在這台 PC 確認。
/// </summary>
public sealed class CentralDesktopLoginClient
{
    private readonly HttpClient _http;

    public CentralDesktopLoginClient(HttpClient http) =>
        _http = http;

    /// <summary>建不起來就回 null——站台位址本來就是 env var，不該把啟動炸掉。</summary>
    public static CentralDesktopLoginClient? FromEnvironment()
    {
        try
        {
            // The 15-second timeout bounds every request on this client, including device-wait
            // polls.
            return new CentralDesktopLoginClient(new HttpClient
            {
                BaseAddress = ServerEndpointPolicy.FromEnvironment(),
                Timeout = TimeSpan.FromSeconds(15),
            });
        }
        catch (InvalidOperationException)
        {
            return null;   // 退回 OSS；只在這一個形狀上退，別把整個 factory 呑掉
        }
    }

    /// <summary>
    /// organizationCode 有填就先認這間公司再驗身分（公司沿用上次；都沒有才叫人填）。
    /// 只送一個 tenantId：同名(兩個 org 都叫 expa)由後端依 username 鎖住。
    /// </summary>
    public async Task<CentralSessionContext?> LoginAsync(
        string? organizationCode, string identifier, string password, string appCode,
        CancellationToken cancellationToken, string? firstCode = null)
    {
        var request = new DesktopLoginRequest(
            organizationCode, identifier, password,
            Environment.MachineName, appCode, Guid.NewGuid().ToString("D"),
            DeviceFactsCollector.Collect(),
            string.IsNullOrWhiteSpace(firstCode) ? null : firstCode.Trim(),
            NasEscrow.KnownUpdatedAt(),
            DesktopStatus.CommonLoginVersion() is var cl && cl != "" ? cl : null);
        // Invalid input returns null before any network call, so the previous attempt's results
        // stay untouched.
        if (!request.IsValid()) return null;

        // All four results are cleared before sending, so a 401, 409 or other failure never
        // leaves the previous attempt's refusal, wait token, company list or NAS credential readable.
        LastCompanyChoices = null;            // 上一次的選單不留到下一次（即使這次不是選單）
        LastRefusal = null;
        LastWaitToken = null;
        LastNasCredential?.Dispose();
        LastNasCredential = null;
        // Exceptions from the post and from deserializing a 2xx body are not caught in this
        // method.
        using var response = await _http.PostAsJsonAsync(
            "api/v3/desktop/login", request, Json, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            LastRefusal = ParseRefusal(body);
            // A wait token is kept only alongside DEVICE_NOT_APPROVED; any other refusal leaves it
            // null.
            LastWaitToken = LastRefusal == "DEVICE_NOT_APPROVED" ? ParseWaitToken(body) : null;
            return null;                       // 輸入錯／停用：原訊息，不要動
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            LastCompanyChoices = ParseCompanyChoices(body);   // 拿清單走；clone 是包在外層的同一種 code
            return null;
        }
        // A 5xx is no answer to the login: it throws like a network error. Any other status is
        // the server's answer and returns null.
        if ((int)response.StatusCode >= 500) response.EnsureSuccessStatusCode();
        if (!response.IsSuccessStatusCode) return null;

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is read as text because the same string is parsed again for the NAS credential
        // below.
        var session = JsonSerializer.Deserialize<CentralSessionContext>(json, Json);
        if (!AcceptsResponse(session, appCode, DateTimeOffset.UtcNow)) return null;

        // Only a session that passed AcceptsResponse replaces the stored credential; the old one
        // is disposed first.
        LastNasCredential?.Dispose();
        LastNasCredential = NasEscrow.Parse(json);   // 登入 = 解開金鑰的那一次
        json = "";                                   // best-effort：局部字串只復寫這一次
        return session;
    }

    /// <summary>這次登入為使用者解開的 NAS 憑證；沒有或失敗皆 null——
    /// NAS 顯式登入走「可省略、可失敗」。資料已由呼叫端接走，別直接讀這裡。</summary>
    public NasEscrow.Received? LastNasCredential { get; private set; }

    /// <summary>交出去而非只讀一次：登入有多個出口（
    /// 他渠道／首次設密碼／MainWindow 三條路都走第二因子，卻只有主線看這格——
    /// 第二因子登入會洗成「沒有／過期」，憑證閃過原本秘密再被釘、NAS 小圖標亮綠。
    /// 這格每次登入都開頭就清空，別處還讀著上一個人的憑證=被錯的人解開）。</summary>
    public NasEscrow.Received? TakeNasCredential()
    {
        // Taking clears the slot, so a second take returns null and this client no longer disposes
        // what it handed out.
        var received = LastNasCredential;
        LastNasCredential = null;
        return received;
    }

    /// <summary>這次沒授權的人化原因；不在清單的碼、organization_required 都回 null，
    /// 呼叫端就顯示原本泛訊息（不編造原因）。network／5xx 不到這裡：LoginAsync 會 throw。</summary>
    public string? LastRefusal { get; private set; }

    // ── 裝置身分 ──
    /// <summary>DEVICE_NOT_APPROVED 那次的候補憑證；別到是別輪的就丟（呼叫端驗輪號）。</summary>
    public string? LastWaitToken { get; private set; }

    /// <summary>回應有 waitToken 且像 token（64 碼 hex）就回它，否則 null。不做型別推論、
    /// 不 throw——畸形回應＝視同沒有候補，呼叫端走只提示的老路。text/plain 回應不是物件，
    /// 一律 null（靜態測試：呼叫端不得把內文當 token）。</summary>
    public static string? ParseWaitToken(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Accepts only a 64-character string of hex digits; a 63-character value or one
            // containing 'g' yields null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("waitToken", out var t)
                && t.ValueKind == JsonValueKind.String
                && t.GetString() is { Length: 64 } w && w.All(Uri.IsHexDigit)
                    ? w
                    : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>GET device-wait/{token}。底層例外一律回 "unknown"——上層當沒答
    /// 照量道，絕不因例外掉成泛訊息（V3 失敗語意）。</summary>
    public async Task<string?> DeviceWaitAsync(
        string waitToken, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http
                .GetAsync("api/v3/desktop/device-wait/" + waitToken, cancellationToken);
            // Any non-success status yields null, which is distinct from "unknown" for exceptions
            // or an unrecognised status.
            if (!response.IsSuccessStatusCode) return null;   // 410 EXPIRED 也走這（呼叫端驗輪號）
            var body = await response.Content
                .ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(body);
            // A missing or unlisted status maps to "unknown"; a non-object body throws here and is
            // caught as "unknown".
            return doc.RootElement.TryGetProperty("status", out var s)
                    && s.ValueKind == JsonValueKind.String
                    && s.GetString() is "pending" or "approved" or "denied" or "expired"
                ? s.GetString()
                : "unknown";
        }
        catch
        {
            return "unknown";   // PC 睡眠醒來打過期 token → 網路例外，呼叫端照常丟棄
        }
    }

    /// <summary>
    /// Ordinal set: only these exact codes surface as a refusal; any other code in a 401 body
    /// becomes null.
    /// </summary>
    public static readonly IReadOnlySet<string> DeviceRefusals =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "FIRST_CODE_REQUIRED", "FIRST_CODE_INVALID", "DEVICE_NOT_APPROVED",
            "DEVICE_LIMIT_REACHED", "PERSONAL_PC_NOT_ALLOWED", "DEVICE_STOPPED",
            "ACCOUNT_LOCKED", "CLIENT_TOO_OLD",
        };

    public static string? ParseRefusal(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind is JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var c)
                && c.ValueKind is JsonValueKind.String
                && DeviceRefusals.Contains(c.GetString()!)
                    ? c.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>上一次登入 409 的公司清單；沒有＝null（呼叫端頁尾據此決定再打一次）。</summary>
    public IReadOnlyList<CompanyChoice>? LastCompanyChoices { get; private set; }

    /// <summary>撞已知引導碼才認，沒有這張表＝把失敗誤導成「沒有權限」。</summary>
    public static IReadOnlyList<CompanyChoice>? ParseCompanyChoices(string json)
    {
        try
        {
            var response = JsonSerializer.Deserialize<CompanyChoiceResponse>(json, Json);
            if (response is null || response.Code != "COMPANY_CHOICE_REQUIRED" || response.Companies is null)
                return null;

            // Entries without an organization code are dropped; a blank name falls back to the
            // code, e.g. code "A1" with name "" shows "A1".
            var choices = response.Companies
                .Where(c => !string.IsNullOrWhiteSpace(c.OrganizationCode))
                .Select(c => c with
                {
                    Name = string.IsNullOrWhiteSpace(c.Name)
                        ? c.OrganizationCode
                        : c.Name,
                })
                .ToList();
            // Counted after filtering, so two entries where one lacks a code yield null.
            return choices.Count >= 2 ? choices : null;   // <2 是程式自己不會做的清單
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// UserToken 返回 HTTP 200 仍可能是一般 json 錯誤（server 401 code=ORGANIZATION_REQUIRED）；
    /// 2xx 但沒有可用 session 一律算沒成功。code 缺失由 IsUsable 擋。
    /// 另外再擋兩個教訓：回應裡的工具(App Code) 不是請求時選的這一個 → 不開（憑證錯植族）；
    /// 而請求裡本來就沒塞 App Code 的這一條路 → 只認給得出身分的工具代號，
    /// 不然一個只有身分卻沒工具代號的回應會一路亮到主介面上。
    /// </summary>
    public static bool AcceptsResponse(
        CentralSessionContext? session, string requestedAppCode, DateTimeOffset now)
    {
        if (session is null || !session.IsUsable(now)) return false;
        // With no requested app code, accept only a session whose authorized code maps to a
        // manifest id.
        if (requestedAppCode == "")
            // 不是介面上的 AppCode：
            // 不用它做憑證作用域（DesktopLoginRequest.IsValid 的 ValidCode(disposition) 已擋）
            return DesktopLoginContract.ManifestAppId(session.AuthorizedAppCode) is not null;
        // 選了工具才進介面的呼叫端：回來的 App Code 必須就是那一個，不接受 server 悄悄改掛別的憑證
        return DesktopLoginContract.AllowedAppCodes.Contains(requestedAppCode)
               && string.Equals(session.AuthorizedAppCode, requestedAppCode, StringComparison.Ordinal);
    }

    /// <summary>409 的清單也包在同一種 code 底下，不能讓「要選公司」溜成一般錯誤。</summary>
    private sealed record CompanyChoiceResponse(
        string Code,
        List<CompanyChoice> Companies);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
