/*
 * Sends a question from the help screen to the server's improvements API under the central login
 * session, and reads back the user's own submitted items. FromEnvironment builds an instance only
 * from a live session taken from the login window. SendAsync can bundle a PNG screenshot and
 * marked ranges into an embedded JSON string, then turns the response status into a message for
 * the user. A process-wide dictionary keyed by operation id keeps the first-attempt time, so
 * resends report the same occurrence time. OwnAsync returns null on failure, so callers can tell
 * an unreachable server apart from an empty list.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using LandeRia;
using AltaRo.Wpf;

namespace LandeRia.Wpf;

/// <summary>情報を送る画面の送信役。共通ログインのセッションで送り、自分が送った件とそれへのお返事を読む。</summary>
public sealed class QuestionClient
{
    public const string AppName = "共通ログイン";
    /// <summary>
    /// Sent with both the send call and the own-items search, so the server can scope items to this
    /// product.
    /// </summary>
    public const string ProductId = "BRILEVIO-COMMON-LOGIN";
    /// <summary>
    /// Fallback text for a 429 response when the server supplies no message of its own.
    /// </summary>
    public const string TooManyText = "しばらく時間をおいてから送ってください。";

    /// <summary>
    /// Web defaults read property names case-insensitively, so lower-camel JSON fields map onto
    /// QuestionEntry's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>操作ごとに、最初に送ろうとした時刻。</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> firstTry = new();

    private HttpClient http;
    private CentralSessionContext session;

    /// <summary>
    /// The session is stored as given. Only FromEnvironment checks whether it is revoked or
    /// expired.
    /// </summary>
    public QuestionClient(HttpClient http, CentralSessionContext session)
    {
        this.http = http;
        this.session = session;
    }

    /// <summary>共通ログイン窓が渡したセッションで作る。セッションがない・取り消された・期限切れのときは null。</summary>
    public static QuestionClient? FromEnvironment()
    {
        CentralSessionContext? session = BrilevioLoginWindow.LastCentralSession;
        // The comparison is <=, so a session expiring at this exact instant is already refused.
        if (session is null || session.Revoked || session.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return null;
        }

        try
        {
            // If building the HTTP client throws InvalidOperationException, the caller gets null,
            // the same as having no usable session.
            return new QuestionClient(ServerHttp.Create(TimeSpan.FromSeconds(60)), session);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>アプリの版。</summary>
    public static string AppVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

    /// <summary>この操作が最初に用いられた時刻。送り直しても同じ時刻を送る。</summary>
    public static DateTime OccurredFor(string operationId)
        => firstTry.GetOrAdd(operationId ?? "", _ => DateTime.UtcNow);

    /// <summary>
    /// The result is (true, server message or "") on HTTP 200; otherwise it is (false, text to show
    /// the user). Transport and parse failures are turned into results rather than thrown.
    /// </summary>
    public async Task<(bool ok, string message)> SendAsync(string operationId, string screenId, string screenName,
        string category, string body, byte[]? png, IReadOnlyList<QuestionMark> marks, CancellationToken cancel)
    {
        // When png is null, marks are dropped as well. Every mark points at screenshot seq 1, the
        // only screenshot sent. The whole block travels as a string field, not as nested JSON.
        string? screenshot = png is null ? null : JsonSerializer.Serialize(new
        {
            screenshots = new[]
            {
                new { seq = 1, status = screenId, bodyBase64 = Convert.ToBase64String(png), validateOnly = false },
            },
            answerRanges = marks.Select(m => new
            {
                lineNo = m.No,
                screenshotSeq = 1,
                bboxX = m.X,
                bboxY = m.Y,
                bboxW = m.W,
                bboxH = m.H,
                snippet = m.Text,
                brilevioStatus = screenId,
            }).ToArray(),
        });

        try
        {
            using HttpResponseMessage response = await http.PostAsJsonAsync("api/v3/improvements", new
            {
                sessionHandle = session.SessionHandle,
                tenantId = session.TenantId,
                userId = session.UserId,
                deviceId = session.DeviceId,
                operationId,
                productId = ProductId,
                brilevioStatus = screenId,
                // 送り直しても、その操作を最初に用いた時刻を送る。
                userOccurredAt = OccurredFor(operationId),
                category,
                bodyText = body,
                screenshot,
                titleName = AppName,
                windowCaption = screenName,
                appVersion = AppVersion,
            }, Json, cancel);
            // Only 200 counts as success; any other status, including other 2xx codes, takes the
            // error path.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                using var ok = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
                // A reply without a "message" property still counts as success, with an empty
                // message.
                string message = ok.RootElement.TryGetProperty("message", out JsonElement m) ? m.GetString() ?? "" : "";
                return (true, message);
            }

            // サーバーが返した案内（message）があれば取り出す。
            string? serverMessage = null;
            // Reading the error body is best effort; a non-JSON body just leaves serverMessage
            // null.
            try
            {
                using var detail = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
                if (detail.RootElement.TryGetProperty("message", out JsonElement dm) && dm.ValueKind == JsonValueKind.String)
                {
                    serverMessage = dm.GetString();
                }
            }
            catch (JsonException)
            {
                // JSONでない応答──案内なしで返す
            }

            // 403 asks the user to log in again. 429 prefers the server text. 400 shows the server
            // text only if there is one. For example, a 500 that carries a message still gets the
            // generic text, and a 400 without one does too.
            string error = response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "ログインの期限が切れたため、送れませんでした。ログインし直してから、もう一度お試しください。",
                // サーバーが返す案内があればそのまま出す。
                HttpStatusCode.TooManyRequests => !string.IsNullOrEmpty(serverMessage) ? serverMessage : TooManyText,
                _ when response.StatusCode == HttpStatusCode.BadRequest && !string.IsNullOrEmpty(serverMessage) => serverMessage,
                _ => "送れませんでした。書いた内容を確かめて、もう一度お試しください。",
            };
            return (false, error);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network errors, timeouts or cancellation (TaskCanceledException) and unreadable JSON
            // all ask the user to press send again.
            return (false, "送れませんでした。もう一度［送る］を押してください。");
        }
    }

    /// <summary>自分が送った件と、それへのお返事。受け取れなかったら null。</summary>
    public async Task<IReadOnlyList<QuestionEntry>?> OwnAsync(CancellationToken cancel)
    {
        try
        {
            using HttpResponseMessage response = await http.PostAsJsonAsync("api/v3/improvements/own/search", new
            {
                sessionHandle = session.SessionHandle,
                tenantId = session.TenantId,
                userId = session.UserId,
                deviceId = session.DeviceId,
                productId = ProductId,
            }, Json, cancel);
            // A 200 response whose body is JSON null yields an empty array, not null.
            return response.StatusCode == HttpStatusCode.OK
                ? await response.Content.ReadFromJsonAsync<QuestionEntry[]>(Json, cancel) ?? Array.Empty<QuestionEntry>()
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-blank admin reply wins over Status. For example, reply "  " with Status "Handled"
    /// gives 対応済み, and any other status gives 受け付けました.
    /// </summary>
    public static string StatusText(QuestionEntry e) =>
        e.AdminReply.Trim().Length > 0 ? "回答あり" : e.Status == "Handled" ? "対応済み" : "受け付けました";
}
