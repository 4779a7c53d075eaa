/*
 * Reads and saves an authentication policy (an MFA requirement, a failed-attempt limit and a
 * lockout length) through a central server. CreateAsync trades a usable session for a
 * settings-manage receipt. It posts the session's identity, a hash of the running binary and a SID
 * fingerprint, and returns null if the setup or exchange fails. Read and Save check the receipt
 * against the current time, post it with their payload and block on the HTTP calls. Version
 * numbers are shifted by one between the server and the UI.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using AltaRo.Wpf;

namespace LandeRia.Wpf;

public sealed class CentralAuthenticationPolicyUiGateway : IAuthenticationPolicyUiGateway
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so the anonymous bodies and
    /// records below match the server's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly CentralSettingsManageReceipt receipt;

    private CentralAuthenticationPolicyUiGateway(HttpClient http, CentralSettingsManageReceipt receipt)
    { this.http = http; this.receipt = receipt; }

    /// <summary>
    /// Depends only on the receipt's expiry check, so a gateway can stop being usable while it is
    /// held.
    /// </summary>
    public bool CanRead => receipt.IsUsable(DateTimeOffset.UtcNow);
    public bool CanWrite => CanRead;

    public static async Task<CentralAuthenticationPolicyUiGateway?> CreateAsync(CentralSessionContext? session, CancellationToken cancellationToken = default)
    {
        if (session is null || !session.IsUsable(DateTimeOffset.UtcNow)) return null;
        // The URL must be absolute and HTTPS; only loopback addresses may use plain HTTP.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL"), UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)) return null;
        var http = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(15) };
        var hash = AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath ?? throw new InvalidOperationException("process-path-missing"));
        var sid = Sid();
        var r = new { sessionHandle = session.SessionHandle, tenantId = session.TenantId, userId = session.UserId,
            deviceId = session.DeviceId, sessionGeneration = session.SessionGeneration,
            deviceGeneration = session.DeviceGeneration, deviceProof = session.DeviceProof,
            clientKind = "brilevio.progressboard", binaryHash = hash, sidFingerprint = sid,
            operationId = Guid.NewGuid(), nonce = Guid.NewGuid() };
        var response = await http.PostAsJsonAsync("api/v3/desktop/settings-manage-receipt", r, Json, cancellationToken);
        using (response)
        {
            // The client is disposed on these null returns; on success the new gateway keeps it.
            if (!response.IsSuccessStatusCode) { http.Dispose(); return null; }
            var grant = await response.Content.ReadFromJsonAsync<CentralSettingsManageReceipt>(Json, cancellationToken);
            if (grant is null || !grant.IsUsable(DateTimeOffset.UtcNow)) { http.Dispose(); return null; }
            return new CentralAuthenticationPolicyUiGateway(http, grant);
        }
    }

    public AuthenticationPolicyUiState Read()
    {
        EnsureAuthorized();
        // Any non-success status is reported as a denial, whatever the cause.
        using var response = http.PostAsJsonAsync("api/v3/desktop/authentication-policy/read", new { receipt }, Json).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException("SETTINGS_MANAGE_DENIED");
        var p = response.Content.ReadFromJsonAsync<CentralPolicy>(Json).GetAwaiter().GetResult() ?? throw new InvalidOperationException("AUTH_POLICY_RESPONSE_INVALID");
        // Read and Save report the server version plus one, with a missing or non-positive
        // version as 1, and Save subtracts one from the expected version. The UI therefore always
        // holds a positive version while the server sees 0 for a policy that has never been saved.
        var version = p.Version <= 0 ? 1L : p.Version + 1;
        // All three versions are the same because the server keeps a single policy version. For
        // example, server version 4 becomes 5 here, and 0 becomes 1.
        return new AuthenticationPolicyUiState(p.RequireMfa, p.MaxFailedAttempts, p.LockoutMinutes, version, version, version);
    }

    public AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request)
    {
        EnsureAuthorized();
        // Read and Save always fill the three versions with one value, so a mismatch means stale
        // input. It is rejected as not saved and not a conflict, and the server is not called.
        if (request.ExpectedAuthPolicyVersion != request.ExpectedMfaPolicyVersion ||
            request.ExpectedAuthPolicyVersion != request.ExpectedLockoutPolicyVersion)
            return new AuthenticationPolicyUiSaveResult(false, false, "設定の版が一致しません。再読込してください。", null);
        var body = new
        {
            receipt,
            requireMfa = request.RequireMfa,
            maxFailedAttempts = request.MaxFailedAttempts,
            lockoutMinutes = request.LockoutMinutes,
            expectedVersion = request.ExpectedAuthPolicyVersion - 1,
            operationId = request.OperationId
        };
        using var response = http.PostAsJsonAsync("api/v3/desktop/authentication-policy/save", body, Json).GetAwaiter().GetResult();
        var save = response.Content.ReadFromJsonAsync<CentralSave>(Json).GetAwaiter().GetResult();
        // A 409 is flagged as a conflict with a "changed by another administrator" message. Any
        // other failure, or a reply without Setting, is reported as missing permission.
        if (!response.IsSuccessStatusCode || save?.Setting is null)
            return new AuthenticationPolicyUiSaveResult(false, response.StatusCode == HttpStatusCode.Conflict,
                response.StatusCode == HttpStatusCode.Conflict ? "別の管理者が更新しました。再読込してください。" : "この認証設定を変更する権限がありません。", null);
        // Setting.Value is itself a JSON document holding the saved policy. GetProperty throws if
        // a field is absent.
        using var doc = JsonDocument.Parse(save.Setting.Value);
        var root = doc.RootElement;
        var state = new AuthenticationPolicyUiState(
            root.GetProperty("requireMfa").GetBoolean(), root.GetProperty("maxFailedAttempts").GetInt32(), root.GetProperty("lockoutMinutes").GetInt32(),
            save.Setting.Version + 1, save.Setting.Version + 1, save.Setting.Version + 1);
        // A replay is the earlier save answered again: saved, and no conflict.
        return new AuthenticationPolicyUiSaveResult(true, false,
            save.Replayed ? "保存済みの結果を確認しました。" : "認証設定を保存しました。", state);
    }

    /// <summary>
    /// The SID fingerprint the receipt request carries; a hook, since a Windows SID exists only on Windows.
    /// </summary>
    internal static Func<string> Sid { get; set; } = SidFingerprint;
    /// <summary>
    /// CanWrite equals CanRead, so reading and saving need the same usable receipt.
    /// </summary>
    private void EnsureAuthorized() { if (!CanWrite) throw new UnauthorizedAccessException("SETTINGS_MANAGE_DENIED"); }
    private sealed record CentralPolicy(bool RequireMfa, int MaxFailedAttempts, int LockoutMinutes, long Version);
    private sealed record CentralSetting(string Value, long Version);
    private sealed record CentralSave(bool Succeeded, bool Replayed, bool Conflict, string Code, CentralSetting? Setting);
    /// <summary>
    /// The SID is hashed with SHA-256 over UTF-8 and hex-encoded, so only the fingerprint is sent.
    /// </summary>
    private static string SidFingerprint() { var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("windows-sid-missing"); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid))); }
}
