/*
 * Stores a NAS credential on the server and fetches it back, using the same HttpClient, JSON
 * options, Translate and Unreachable helpers as the rest of the company-settings client. The put
 * path copies the SecureString into unmanaged memory and reads it as a string for the JSON body.
 * It frees that memory in finally. The reveal path reads the stored values and treats an empty
 * password as not yet stored.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// NAS資格情報を NWSサーバーに預け、また受け取ります。
/// </summary>
public sealed partial class CompanySettingsClient
{
    /// <summary>
    /// <c>PUT api/v3/admin/nas-credential</c>。送った後、<paramref name="password"/>
    /// を復号した確保領域はゼロ埋めして解放します。
    /// </summary>
    public async Task<AppPermissionResult<string>> PutNasCredentialAsync(
        string server, string user, SecureString password, CancellationToken cancellationToken)
    {
        // The copy is made before try, so finally frees it on every later path, including the
        // offline catch.
        var bstr = Marshal.SecureStringToGlobalAllocUnicode(password);
        try
        {
            // The ?? "" keeps the body's password a string even if the read yields null.
            var plain = Marshal.PtrToStringUni(bstr) ?? "";
            using var response = await httpClient.PutAsJsonAsync(
                "api/v3/admin/nas-credential",
                new { server, user, password = plain, requestId = Guid.NewGuid().ToString("D") },
                Json, cancellationToken);
            plain = "";
            var failure = Translate<string>(response);
            // Translate returns null only for 200. Any other status is returned as its failure,
            // and 200 becomes success with an empty payload.
            return failure ?? AppPermissionResult<string>.Ok("");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(bstr);
        }
    }

    /// <summary>
    /// <c>POST api/v3/admin/nas-credential/reveal</c> — 預けた値を受けて返します。
    /// パスワードが空なら、まだ預けていないとして NotReady を返します。
    /// </summary>
    public async Task<AppPermissionResult<(string Server, string User, string Password)>> RevealNasCredentialAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync(
                "api/v3/admin/nas-credential/reveal",
                new { requestId = Guid.NewGuid().ToString("D") }, Json, cancellationToken);
            // Translate is typed to the tuple so that a non-200 failure can be returned unchanged.
            var failure = Translate<(string, string, string)>(response);
            if (failure is not null) return failure;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = doc.RootElement;
            var server = root.TryGetProperty("server", out var s) ? s.GetString() ?? "" : "";
            var user = root.TryGetProperty("user", out var u) ? u.GetString() ?? "" : "";
            var password = root.TryGetProperty("password", out var p) ? p.GetString() ?? "" : "";
            // A missing or empty password gives NotReady even when server and user came back; for
            // example, {"server":"x","user":"y"} yields NotReady.
            return password.Length == 0
                ? AppPermissionResult<(string, string, string)>.Fail(AppPermissionFailure.NotReady,
                    "まだ NWSサーバーに預けていません。")
                : AppPermissionResult<(string, string, string)>.Ok((server, user, password));
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<(string, string, string)>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }
}
