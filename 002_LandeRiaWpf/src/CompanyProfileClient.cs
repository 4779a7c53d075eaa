/*
 * Wraps an HttpClient to read and save the company profile through the server's admin endpoints:
 * LoadAsync fetches the profile, LoadLogoAsync fetches the logo bytes, and SaveAsync posts the
 * edited fields. Every call returns an AppPermissionResult instead of throwing. Translate turns
 * any status other than 200 into a typed failure, and the Unreachable filter turns transport,
 * cancellation and JSON exceptions into an Offline failure that carries OfflineMessage.
 * FromEnvironment returns null instead of a client when ServerHttp.Create throws
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LandeRia.Wpf;

/// <summary>
/// Body that SaveAsync posts. With the Web serializer defaults, each property goes out in
/// camelCase, for example CompanyName becomes "companyName". Memory and Expertise default to null,
/// so callers may leave them out.
/// </summary>
public sealed record CompanyProfileSave(
    string CompanyName,
    string? Industry,
    string? IndustryOther,
    string? PostalCode,
    string? Address,
    string? Phone,
    string? Fax,
    string? Website,
    string? RepresentativeName,
    string? RepresentativeTitle,
    string? RepresentativeEmail,
    string? Business,
    int? Headcount,
    string? Logo,
    string? LogoContentType,
    string[]? Memory = null,
    string[]? Expertise = null);

public sealed class CompanyProfileClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// Public so callers can show the same text that every Offline result carries.
    /// </summary>
    public const string OfflineMessage =
        "NWSサーバーにつながっていないため、自社情報は変えられません。つながってから、もう一度開いてください。";

    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public CompanyProfileClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// 電話線を組み立てます。管理者以外は BRILEVIO サーバーから「この操作は
    /// 管理者だけが行えます」という答えが返ります（HTTP 401/403）。
    /// Translate() が NotAllowed に変換します。
    /// </summary>
    public static CompanyProfileClient? FromEnvironment()
    {
        try
        {
            return new CompanyProfileClient(ServerHttp.Create());
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public async Task<AppPermissionResult<CompanyProfilePage>> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The relative path is resolved against the HttpClient's base address.
            using var response = await _http.GetAsync("api/v3/admin/company/profile", cancellationToken);
            var blocked = Translate<CompanyProfilePage>(response);
            if (blocked is not null) return blocked;

            var page = await response.Content.ReadFromJsonAsync<CompanyProfilePage>(Json, cancellationToken);
            // A body that is the JSON literal null deserializes to null and is reported as
            // Refused. Malformed JSON throws JsonException, which the catch below reports as
            // Offline.
            return page is null
                ? AppPermissionResult<CompanyProfilePage>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。") 
                : AppPermissionResult<CompanyProfilePage>.Ok(page);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<CompanyProfilePage>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// ロゴの中身だけを取る線（GET /admin/company/profile/logo）。
    /// 
    /// 204 でも 404 でも『無い』＝ null を返し、ロゴなしで画面が開く。
    /// </summary>
    public async Task<AppPermissionResult<byte[]?>> LoadLogoAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync("api/v3/admin/company/profile/logo", cancellationToken);
            // Checked before Translate, so a 404 here means there is no logo and the screen still
            // opens, rather than Translate's NotReady failure.
            if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
            {
                return AppPermissionResult<byte[]?>.Ok(null);
            }

            var blocked = Translate<byte[]?>(response);
            if (blocked is not null) return blocked;

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            return AppPermissionResult<byte[]?>.Ok(bytes);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<byte[]?>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// 直す。返事の message を返す。
    /// </summary>
    public async Task<AppPermissionResult<string>> SaveAsync(CompanyProfileSave save, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/v3/admin/company/profile", save, Json, cancellationToken);
            var blocked = Translate<string>(response);
            if (blocked is not null)
            {
                // When the server sends its own message, it replaces Translate's fixed text. The
                // `with` copy keeps the failure kind.
                var message = await ReadMessageAsync(response, cancellationToken);
                return message is null ? blocked : blocked with { Message = message };
            }

            var savedMessage = await ReadMessageAsync(response, cancellationToken);
            // A successful reply without a readable message gives an empty string, never null.
            return AppPermissionResult<string>.Ok(savedMessage ?? "");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// 返事の JSON から message を読む。読めないときは null で、呼び手側が
    /// 定型文へ逃げる。
    /// </summary>
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            // Returns null when the root has no "message" property, so callers fall back to their
            // own text.
            return document.RootElement.TryGetProperty("message", out var value) ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private static AppPermissionResult<T>? Translate<T>(HttpResponseMessage response)
    {
        // Only exactly 200 counts as success. For example, a 201 or 204 falls to the default arm
        // and becomes Refused.
        if (response.StatusCode == HttpStatusCode.OK)
        {
            return null;
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AppPermissionResult<T>.Fail(
                AppPermissionFailure.NotAllowed,
                "この操作は管理者だけが行えます。管理者のメールアドレスでログインし直してください。"),
            HttpStatusCode.NotFound => AppPermissionResult<T>.Fail(
                AppPermissionFailure.NotReady,
                "NWSサーバーがこの機能にまだ対応していません。support@helpdesk.example へお問い合わせください。"),
            _ => AppPermissionResult<T>.Fail(
                AppPermissionFailure.Refused,
                ServerReply.MessageOf(response) ?? "NWSサーバーが受け付けませんでした。入力を確認して、もう一度お試しください。"),
        };
    }

    /// <summary>
    /// TaskCanceledException covers both timeouts and caller cancellation, so both are reported as
    /// Offline.
    /// </summary>
    private static bool Unreachable(Exception ex)
        => ex is HttpRequestException or TaskCanceledException or JsonException;
}
