/*
 * Wraps the server's admin HTTP API for the desktop app. Each public method sends one request
 * through the shared HttpClient with web-style JSON options. It turns the reply into an
 * AppPermissionResult, a nullable value, a ConditionalChange or a BatchSaveOutcome rather than
 * letting an exception through. Status handling goes through Translate, which returns null only
 * for 200 so the caller goes on to read the body; for any other status it returns a failure kind
 * with the server's text or a fallback text. ReadMessageAsync, FieldOf and the other field readers
 * pull a message, code or id out of reply bodies. Network, cancellation and JSON errors are caught
 * by the Unreachable filter and reported as Offline or as null.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using static LandeRia.Wpf.DesktopStatus;

namespace LandeRia.Wpf;

/// <summary>
/// Holds no state besides the injected HttpClient, so one instance can serve many calls. Every
/// route here is a relative path, so the client must carry a base address for the requests to
/// resolve.
/// </summary>
public sealed class AppPermissionClient
{
    /// <summary>
    /// One user's entry in a batch save. A null Uses is written as JSON null rather than left out,
    /// and Granted is copied to an array when the request body is built.
    /// </summary>
    public sealed record BatchSaveItem(
        Guid UserId,
        bool? Uses,
        IReadOnlyCollection<string> Granted);

    /// <summary>
    /// Per-user result row read from the batch reply. SaveBatchAsync accepts a reply only when
    /// these rows line up one for one with the items that were sent, by position and by UserId.
    /// </summary>
    public sealed record BatchSaveRow(
        Guid UserId,
        bool Succeeded,
        string? Code,
        string? Message,
        bool Uses,
        IReadOnlyList<string> Granted);

    /// <summary>
    /// Whole batch reply as deserialized with the web JSON options, so camelCase names such as
    /// results and userCount bind to these properties.
    /// </summary>
    public sealed record BatchSaveReply(
        IReadOnlyList<BatchSaveRow> Results,
        int UserCount,
        int WithoutAnyApp);

    public enum BatchSaveStatus
    {
        /// <summary>全員分が保存できた。</summary>
        Ok,

        /// <summary>サーバーがこの機能を知らない（古い版）。何も変えていない。</summary>
        OldServer,

        /// <summary>送る前に拒否された（件数・形）。何も変えていない。</summary>
        Refused,

        /// <summary>送ったが返事が取れなかった。全員一致に確かめ直す必要がある。</summary>
        Unknown
    }

    /// <summary>
    /// Result of SaveBatchAsync. Reply is set only with Ok, and Message carries the text for the
    /// other statuses.
    /// </summary>
    public sealed record BatchSaveOutcome(
        BatchSaveStatus Status,
        BatchSaveReply? Reply,
        string? Message);

    /// <summary>
    /// Upper limit checked by the Debug.Assert in SaveBatchAsync, so callers must split larger
    /// lists into chunks of at most 100. The assertion runs only in debug builds, so a release
    /// build sends whatever list it is given.
    /// </summary>
    public const int BatchSize = 100;

    /// <summary>
    /// The web defaults give camelCase names on write and case-insensitive matching on read. The
    /// instance is static and shared, so every request and reply in the class uses the same
    /// settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The only per-instance state. Nothing in the class disposes it, so its lifetime belongs to
    /// whoever passed it in.
    /// </summary>
    private readonly HttpClient http;

    public AppPermissionClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// ネットワーク呼び出しを伴わないので async にしない。
    /// </summary>
    public static AppPermissionClient? FromEnvironment()
    {
        // An InvalidOperationException from ServerHttp.Create becomes null, so callers get no
        // client instead of an exception. Any other exception type still propagates.
        try
        {
            return new AppPermissionClient(ServerHttp.Create());
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a relative route under the app's admin path. EscapeDataString keeps the app code
    /// inside one segment, for example "a/b" becomes "a%2Fb". The tail is inserted as is, so
    /// "permissions/batch" keeps its slash.
    /// </summary>
    private static string Path(string appCode, string tail)
        => $"api/v3/admin/apps/{Uri.EscapeDataString(appCode)}/{tail}";

    /// <summary>
    /// Used for every Unknown outcome of SaveBatchAsync, where the request may or may not have
    /// reached the server.
    /// </summary>
    public const string UnknownResultText =
        "NWSサーバーから返事がなく、送れたか分かりません。";

    /// <summary>
    /// Replaces the server's message when a registration gets a 409 whose code is
    /// OPERATION_CONFLICT.
    /// </summary>
    public const string ResendDifferentText =
        "前に送った登録と、役割（管理者・利用者）が違います。前と同じ役割で［登録］するか、社員の一覧の［取り消す］で取り消してから、もう一度登録してください。";

    /// <summary>
    /// Shown when a cancel request gets a 200 that carries neither CANCELLED nor REPLAY as its
    /// code.
    /// </summary>
    public const string CancelUnconfirmedText =
        "NWSサーバーで取り消せたか確かめられませんでした。社員一覧を開き直して、その社員が残っていないか見てください。";

    /// <summary>
    /// Used for the OldServer outcome, which comes from the batch route answering 404.
    /// </summary>
    public const string ServerTooOldText =
        "サーバーを先に新しい版にしてください。（今の NWSサーバーは、ほかの管理者の変更を確かめられないため、役割と状態は変えていません）";

    /// <summary>
    /// Offline text shared by the app, mobile, backup, options, skills, resident prompt and
    /// per-employee prompt calls; most other employee calls have their own wording.
    /// </summary>
    public const string OfflineMessage =
        "NWSサーバーにつながっていないため、利用者と権限は変えられません。つながってから、もう一度開いてください。";

    /// <summary>
    /// Fetches one app's permission page; Translate decides every status other than 200.
    /// </summary>
    public async Task<AppPermissionResult<AppPermissionPage>> LoadAsync(
        string appCode, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(Path(appCode, "permissions"), cancellationToken);
            var translated = Translate<AppPermissionPage>(response);
            if (translated is not null) { return translated; }

            // A 200 whose body is JSON null gives Refused. A malformed body throws JsonException,
            // which the Unreachable filter turns into the Offline result.
            var page = await response.Content.ReadFromJsonAsync<AppPermissionPage>(Json, cancellationToken);
            return page is null
                ? AppPermissionResult<AppPermissionPage>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<AppPermissionPage>.Ok(page);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<AppPermissionPage>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Sends up to BatchSize users in one POST and never guesses per-user results from an
    /// incomplete exchange. A failure before any response, or an unreadable or mismatched reply,
    /// gives Unknown. A 404 gives OldServer, any other non-200 status gives Refused, and only a 200
    /// whose rows match the request gives Ok.
    /// </summary>
    public async Task<BatchSaveOutcome> SaveBatchAsync(
        string appCode,
        IReadOnlyList<BatchSaveItem> items,
        CancellationToken cancellationToken)
    {
        // Precondition: at least one item and no more than BatchSize.
        Debug.Assert(items.Count is > 0 and <= BatchSize);

        HttpResponseMessage response;
        try
        {
            // Body shape is {"users":[{"userId":…,"uses":…,"granted":[…]}]}. The Select is
            // enumerated while the body is being serialized.
            response = await http.PostAsJsonAsync(
                Path(appCode, "permissions/batch"),
                new { users = items.Select(i => new
                {
                    userId = i.UserId,
                    uses = i.Uses,
                    granted = i.Granted.ToArray()
                }) },
                Json,
                cancellationToken);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            // 送ったかどうかが分からない — 全員の成否を決め打ちしない。
            return new BatchSaveOutcome(BatchSaveStatus.Unknown, null, UnknownResultText);
        }

        // The using block disposes the response on every return below, including the early returns
        // on status.
        using (response)
        {
            // Only exactly 200 goes on to parsing. Any other 2xx, such as 204, falls to default
            // and is reported as Refused.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;

                // この機能の前の版はルート自体がない（404）。
                case HttpStatusCode.NotFound:
                    return new BatchSaveOutcome(BatchSaveStatus.OldServer, null, ServerTooOldText);

                default:
                    // The status is not 200 here, so Translate always returns a failure. Its
                    // Message supplies either the 401/403 text or the server's or generic refusal
                    // text.
                    return new BatchSaveOutcome(
                        BatchSaveStatus.Refused, null, Translate<BatchSaveReply>(response)?.Message);
            }

            BatchSaveReply? parsed;
            try
            {
                // A JsonException or a cancellation while reading the body ends in the catch
                // below, so a half-read reply also counts as Unknown.
                parsed = await response.Content.ReadFromJsonAsync<BatchSaveReply>(Json, cancellationToken);
            }
            catch (Exception ex) when (Unreachable(ex))
            {
                return new BatchSaveOutcome(BatchSaveStatus.Unknown, null, UnknownResultText);
            }

            // 返事の件数や並びが送ったものと合わない = サーバーの返事を正しく読めていない。
            if (parsed?.Results is null ||
                parsed.Results.Count != items.Count ||
                parsed.Results.Where((r, i) => r.UserId != items[i].UserId).Any())
            {
                return new BatchSaveOutcome(BatchSaveStatus.Unknown, null, UnknownResultText);
            }

            return new BatchSaveOutcome(BatchSaveStatus.Ok, parsed, null);
        }
    }

    /// <summary>
    /// Posts {"userId","uses"} to the app's uses route. On success it gives Ok with empty text,
    /// because PostAsync does not read the reply body.
    /// </summary>
    public Task<AppPermissionResult<string>> SaveUsesAsync(
        string appCode,
        Guid userId,
        bool uses,
        CancellationToken cancellationToken = default)
        => PostAsync(appCode, "uses", new { userId, uses }, cancellationToken);

    /// <summary>
    /// Posts {"userId","granted"} to the app's permissions route, with the same result handling as
    /// SaveUsesAsync.
    /// </summary>
    public Task<AppPermissionResult<string>> SavePermissionsAsync(
        string appCode,
        Guid userId,
        IReadOnlyCollection<string> granted,
        CancellationToken cancellationToken = default)
        => PostAsync(appCode, "permissions", new { userId, granted }, cancellationToken);

    /// <summary>
    /// Registers an employee for an app, with operationId sent along with the request. On 200 the
    /// body must deserialize to RegisteredEmployee. Otherwise the failure message is chosen in this
    /// order: the fixed resend text for OPERATION_CONFLICT, then the server's message, then
    /// Translate's own text.
    /// </summary>
    public async Task<AppPermissionResult<RegisteredEmployee>> RegisterEmployeeAsync(
        string email,
        string appCode,
        DateTime startsAtUtc,
        DateTime expiresAtUtc,
        string operationId,
        CancellationToken cancellationToken,
        string? displayName = null,
        bool admin = false)
    {
        try
        {
            // The two UTC times are DateTime values, which System.Text.Json writes in ISO 8601
            // form. A Kind of Utc adds a Z suffix, Local adds an offset and Unspecified adds
            // neither.
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees",
                new
                {
                    email,
                    appCode,
                    startsAtUtc,
                    expiresAtUtc,
                    operationId,
                    displayName,
                    // API の role は名前（Admin / User）で送る。
                    role = admin ? "Admin" : "User"
                },
                Json,
                cancellationToken);

            // Only exactly 200 is treated as registered; a body of JSON null is reported as
            // Refused.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var employee = await response.Content.ReadFromJsonAsync<RegisteredEmployee>(Json, cancellationToken);
                return employee is null
                    ? AppPermissionResult<RegisteredEmployee>.Fail(
                        AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                    : AppPermissionResult<RegisteredEmployee>.Ok(employee);
            }

            // The body is read into a string once, so CodeOf and MessageOf both parse the same
            // text.
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var message = MessageOf(json);

            // 同じ key で、前と違う内容が送られると、サーバーは「違う依頼です」と断る
            // （code は OPERATION_CONFLICT）。画面の文言へ直す。
            if (response.StatusCode == HttpStatusCode.Conflict
                && CodeOf(json) == "OPERATION_CONFLICT")
            {
                message = ResendDifferentText;
            }

            // The status is not 200 here, so Translate returns a failure. The with expression
            // replaces only Message and keeps the failure kind. For example, a 403 stays
            // NotAllowed but shows the server's message when one was found.
            var translated = Translate<RegisteredEmployee>(response);
            if (translated is not null)
            {
                return message is null ? translated : translated with { Message = message };
            }

            return AppPermissionResult<RegisteredEmployee>.Fail(
                AppPermissionFailure.Refused, message ?? "登録できませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<RegisteredEmployee>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、社員を登録できません。つながってから、もう一度お試しください。");
        }
    }

    private static string? CodeOf(string json) => FieldOf(json, "code");

    private static string? MessageOf(string json) => FieldOf(json, "message");

    /// <summary>
    /// Returns the named property only when the body is a JSON object and that property is a JSON
    /// string. A number value, an array root, a missing property or text that is not JSON all give
    /// null, so callers fall back to their own text.
    /// </summary>
    private static string? FieldOf(string json, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resends the invitation email to one address.
    /// </summary>
    public async Task<AppPermissionResult<string>> ResendInviteAsync(
        string email, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees/resend-invite",
                new { email },
                Json,
                cancellationToken);

            // The message is read before the status is checked, so a server message replaces the
            // default text on success as well as on failure.
            var message = await ReadMessageAsync(response, cancellationToken);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return AppPermissionResult<string>.Ok(
                    message ?? "パスワードを決める案内のメールを送り直しました。新しいリンクは 72 時間有効です。");
            }

            // Translate always returns a failure here because the status is not 200. A server
            // message, when present, replaces its text.
            var translated = Translate<string>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "送り直せませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、ご案内を送り直せません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>
    /// その社員に付ける AI への注を取る。取れない時は null。
    /// </summary>
    public async Task<string?> EmployeeAiPromptAsync(string email, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/ai-prompt?email=" + Uri.EscapeDataString(email),
                cancellationToken);
            // Any status other than 200 returns null, the same as a network or JSON failure. So
            // null means the prompt could not be fetched, while an empty string means the reply
            // held no prompt.
            if (response.StatusCode != HttpStatusCode.OK) { return null; }
            using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
            // For example, {"prompt":null} gives "" through the ?? operator, and {} gives ""
            // through the missing-property branch.
            return doc.RootElement.TryGetProperty("prompt", out var p) ? p.GetString() ?? "" : "";
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// Saves one employee's prompt with PUT. On 200 the fixed text is used without reading the
    /// body; only a failure reads the server's message to replace Translate's text.
    /// </summary>
    public async Task<AppPermissionResult<string>> SaveEmployeeAiPromptAsync(
        string email, string prompt, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PutAsJsonAsync(
                "api/v3/admin/employees/ai-prompt",
                new { email, prompt },
                Json,
                cancellationToken);

            var translated = Translate<string>(response);
            if (translated is null)
            {
                return AppPermissionResult<string>.Ok("保存しました。この社員が次に AI を使うときから効きます。");
            }

            var message = await ReadMessageAsync(response, cancellationToken);
            return message is null ? translated : translated with { Message = message };
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Unlocks one employee and follows the same pattern as ResendInviteAsync. A server message
    /// wins over the default text for both success and failure.
    /// </summary>
    public async Task<AppPermissionResult<string>> UnlockAsync(
        string email, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees/unlock",
                new { email },
                Json,
                cancellationToken);

            var message = await ReadMessageAsync(response, cancellationToken);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return AppPermissionResult<string>.Ok(message ?? "ロックを解除しました。");
            }

            var translated = Translate<string>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "ロックを解除できませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、ロックを解除できません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>
    /// Returns null when the list could not be fetched and an empty list when the server sent none,
    /// so callers can tell unknown apart from nobody. Unlike Translate, any 2xx status is accepted
    /// here.
    /// </summary>
    public async Task<IReadOnlyList<string>?> LoadStoppedEmployeesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/stopped", cancellationToken);
            if (!response.IsSuccessStatusCode) { return null; }

            var body = await response.Content.ReadFromJsonAsync<StoppedWire>(Json, cancellationToken);
            // A body of JSON null and a body without an emails array both become an empty list.
            return body?.Emails ?? [];
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// Null covers three cases that callers cannot tell apart: a non-2xx status, a network or JSON
    /// error, and a body that is JSON null.
    /// </summary>
    public async Task<EmployeeRowReply?> LoadEmployeeRowAsync(
        string email, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/row?email=" + Uri.EscapeDataString(email),
                cancellationToken);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<EmployeeRowReply>(Json, cancellationToken)
                : null;
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// Uses the same null-versus-empty rule as LoadStoppedEmployeesAsync, read from an employees
    /// array.
    /// </summary>
    public async Task<IReadOnlyList<Connection>?> LoadConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/connections", cancellationToken);
            if (!response.IsSuccessStatusCode) { return null; }
            var body = await response.Content.ReadFromJsonAsync<ConnectionsWire>(Json, cancellationToken);
            return body?.Employees ?? [];
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// Reuses StoppedWire because the locked list has the same shape, an emails array of strings.
    /// </summary>
    public async Task<IReadOnlyList<string>?> LoadLockedEmployeesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/locked", cancellationToken);
            if (!response.IsSuccessStatusCode) { return null; }

            var body = await response.Content.ReadFromJsonAsync<StoppedWire>(Json, cancellationToken);
            return body?.Emails ?? [];
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// 止める / 使えるようにする — 一人ずつ設定する。
    /// </summary>
    public Task<AppPermissionResult<string>> SetEmployeeActiveAsync(
        string email, bool active, CancellationToken cancellationToken = default)
        => PostEmployeeAsync("api/v3/admin/employees/status",
            new { email, active },
            active ? "使えるように戻しました。" : "止めました。",
            cancellationToken);

    /// <summary>
    /// Cancels a registration identified by registrationOperationId, and sends its own operationId
    /// along with it. The body is read as text once and then checked by status: 200, 409, and the
    /// rest through Translate.
    /// </summary>
    public async Task<AppPermissionResult<string>> CancelEmployeeAsync(
        string email, string operationId, string registrationOperationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees/cancel",
                new { email, operationId, registrationOperationId },
                Json,
                cancellationToken);

            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            var message = MessageField(text);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // 200 でも、取り消した旨の code（CANCELLED / REPLAY）がなければ取り消せたとは言わない。
                var code = CodeField(text);
                // For example, a 200 whose body is {} or is not JSON gives a null code and so a
                // Refused result with CancelUnconfirmedText.
                return code is "CANCELLED" or "REPLAY"
                    ? AppPermissionResult<string>.Ok(message ?? "登録を取り消しました。")
                    : AppPermissionResult<string>.Fail(AppPermissionFailure.Refused, CancelUnconfirmedText);
            }

            // The 409 check runs before Translate, so a conflict falls back to this method's own
            // text rather than Translate's generic one.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "取り消せませんでした。");
            }

            var translated = Translate<string>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "取り消せませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、取り消せません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>返事の識別子（code）。取り消したかそうでないかの差はこの名前から取る。</summary>
    private static string? CodeField(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Null unless the root is an object whose code property is a string; text that is not
            // JSON is caught below and also gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("code", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes an employee and returns the server's deletion id, the kind of value
    /// RestoreEmployeeAsync posts as deletionId. Success needs both a 200 and a deletionId string
    /// that parses as a Guid.
    /// </summary>
    public async Task<AppPermissionResult<Guid>> DeleteEmployeeAsync(
        string email, string operationId,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees/delete",
                new { email, operationId },
                Json,
                cancellationToken);

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Example: a 200 with {"deletionId":"x"} fails Guid.TryParse and drops to the next
            // check, giving Refused with the server's message or the fallback text.
            if (response.StatusCode == HttpStatusCode.OK
                && GuidField(body, "deletionId") is { } deletion)
            {
                return AppPermissionResult<Guid>.Ok(deletion);
            }

            var message = MessageField(body);
            // A 200 without a usable id is treated the same as a 409: Refused, with no Translate
            // mapping.
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Conflict)
            {
                return AppPermissionResult<Guid>.Fail(AppPermissionFailure.Refused, message ?? "消せませんでした。");
            }

            var translated = Translate<Guid>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<Guid>.Fail(AppPermissionFailure.Refused, message ?? "消せませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<Guid>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、消せません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>
    /// Same null-versus-empty rule as the other list loads, read from an items array.
    /// </summary>
    public async Task<IReadOnlyList<DeletedEmployee>?> LoadDeletedEmployeesAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/deleted", cancellationToken);
            if (!response.IsSuccessStatusCode) { return null; }

            var wire = await response.Content.ReadFromJsonAsync<DeletedWire>(Json, cancellationToken);
            return wire?.Items ?? Array.Empty<DeletedEmployee>();
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException) { return null; }
    }

    /// <summary>
    /// Restores through PostEmployeeAsync using the deletion id and a new operationId.
    /// </summary>
    public Task<AppPermissionResult<string>> RestoreEmployeeAsync(
        Guid deletionId, string operationId, CancellationToken cancellationToken)
        => PostEmployeeAsync("api/v3/admin/employees/restore",
            new { deletionId, operationId }, "戻しました。", cancellationToken);

    /// <summary>
    /// Parses the named property only when it is a JSON string. A GUID sent as any other JSON type
    /// gives null, as does any text Guid.TryParse rejects.
    /// </summary>
    private static Guid? GuidField(string json, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                   && Guid.TryParse(value.GetString(), out var id)
                ? id
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? MessageField(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Same rule as FieldOf for the message property.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("message", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the expected current role along with the new one, so the server can refuse when the
    /// role no longer matches. The outcome is a ConditionalChange rather than a message.
    /// </summary>
    public async Task<ConditionalChange> SetEmployeeAdminIfAsync(
        string email, bool admin, bool expectedAdmin, CancellationToken cancellationToken = default)
        => await PostConditionalAsync("api/v3/admin/employees/role",
            new { email, admin, expectedAdmin }, cancellationToken);

    /// <summary>
    /// Same route as SetEmployeeActiveAsync, with expectedActive added so that a stale view is
    /// reported as ChangedByOther.
    /// </summary>
    public async Task<ConditionalChange> SetEmployeeActiveIfAsync(
        string email, bool active, bool expectedActive, CancellationToken cancellationToken = default)
        => await PostConditionalAsync("api/v3/admin/employees/status",
            new { email, active, expectedActive }, cancellationToken);

    /// <summary>
    /// Maps a reply to three outcomes. A 200 is Changed, and a 409 whose code is CHANGED_BY_OTHER
    /// is ChangedByOther. Everything else is Failed, including other 409 codes, other statuses and
    /// network errors.
    /// </summary>
    private async Task<ConditionalChange> PostConditionalAsync(
        string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, Json, cancellationToken);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return ConditionalChange.Changed;
            }
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                try
                {
                    using var document = JsonDocument.Parse(text);
                    if (document.RootElement.TryGetProperty("code", out var code)
                        && code.GetString() == "CHANGED_BY_OTHER")
                    {
                        return ConditionalChange.ChangedByOther;
                    }
                }
                catch (JsonException) { }
            }
            return ConditionalChange.Failed;
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return ConditionalChange.Failed;
        }
    }

    /// <summary>
    /// このサーバーが、確かめた上で切り替える仕組みを持つか。分からない時は null。
    /// </summary>
    public async Task<bool?> SupportsExpectedChecksAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/employees/features", cancellationToken);
            // A 404 means the features route itself is absent, which is read as a definite no. Any
            // other non-2xx status gives null, meaning unknown.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only a JSON true counts. For example, {"expectedChecks":"true"} or a missing field
            // gives false.
            return FieldTrue(text, "expectedChecks");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Malformed JSON gives false rather than null, so a 2xx reply with a broken body reports not
    /// supported instead of unknown.
    /// </summary>
    private static bool FieldTrue(string json, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>社員一覧の「名前」欄だけ直す。使用権・権限・日付・役割には触れない。</summary>
    public Task<AppPermissionResult<string>> SetEmployeeNameAsync(
        string email, string? displayName, CancellationToken cancellationToken = default,
        string? expectedDisplayName = null)
        => expectedDisplayName is null
            ? PostEmployeeAsync("api/v3/admin/employees/name",
                new { email, displayName }, "名前を直しました。", cancellationToken)
            : PostEmployeeAsync("api/v3/admin/employees/name",
                new { email, displayName, expectedDisplayName }, "名前を直しました。", cancellationToken);

    /// <summary>管理者にする / 利用者に戻す。使用権・権限・日付には触れない。</summary>
    public Task<AppPermissionResult<string>> SetEmployeeAdminAsync(
        string email, bool admin, CancellationToken cancellationToken)
        => PostEmployeeAsync("api/v3/admin/employees/role",
            new { email, admin }, admin ? "管理者にしました。" : "利用者にしました。", cancellationToken);

    /// <summary>
    /// Reissues the first-use code. On 200 the code string from the reply is returned as the Ok
    /// value itself, not as a display message. A missing, non-string or empty code gives Refused.
    /// </summary>
    public async Task<AppPermissionResult<string>> ReissueFirstCodeAsync(
        string email, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/v3/admin/employees/first-code",
                new { email },
                Json,
                cancellationToken);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                // A 200 body that is not JSON throws JsonException here; the catch below handles
                // it with the offline text.
                using var document = JsonDocument.Parse(text);
                var code = document.RootElement.TryGetProperty("code", out var value)
                           && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";
                return code.Length > 0
                    ? AppPermissionResult<string>.Ok(code)
                    : AppPermissionResult<string>.Fail(
                        AppPermissionFailure.Refused, "初回コードを出せませんでした。もう一度お試しください。");
            }

            // For statuses other than 200, the server's message and Translate's failure kind are
            // combined as in the other employee calls.
            var message = await ReadMessageAsync(response, cancellationToken);
            var translated = Translate<string>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "初回コードを出せませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex) || ex is JsonException)
        {
            return AppPermissionResult<string>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、初回コードを出せません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>
    /// 使い始める時だけ配る一度きりのコードを止める（紙に残ったコードが時間を過ぎた後に
    /// 使われるのを防ぐ）。証明や端末の登録には触れない。
    /// </summary>
    public Task<AppPermissionResult<string>> RevokeEmployeeFirstCodeAsync(
        string email, CancellationToken cancellationToken = default)
        => PostEmployeeAsync("api/v3/admin/employees/first-code/revoke",
            new { email }, "この社員の初回コードを使えなくしました。", cancellationToken);

    /// <summary>
    /// Shared POST for employee routes. On 200 the server's message is used, otherwise okText. On
    /// 409 it is the server's message or a fixed text. Other statuses keep Translate's kind, with
    /// the server's message replacing its text when present. Example: a 200 with {"message":"done"}
    /// shows "done", and a 200 with an empty body shows okText.
    /// </summary>
    private async Task<AppPermissionResult<string>> PostEmployeeAsync(
        string path, object body, string okText, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, Json, cancellationToken);

            var message = await ReadMessageAsync(response, cancellationToken);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return AppPermissionResult<string>.Ok(message ?? okText);
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "変えられませんでした。");
            }

            var translated = Translate<string>(response);
            return translated is not null
                ? (message is null ? translated : translated with { Message = message })
                : AppPermissionResult<string>.Fail(
                    AppPermissionFailure.Refused, message ?? "変えられませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(
                AppPermissionFailure.Offline, "NWSサーバーにつながっていないため、変えられません。つながってから、もう一度お試しください。");
        }
    }

    /// <summary>
    /// Parses the body as JSON and returns its message property. An empty or non-JSON body, a read
    /// failure or a cancellation all give null, so callers fall back to their own text.
    /// </summary>
    private static async Task<string?> ReadMessageAsync(
        HttpResponseMessage response, CancellationToken token)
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

    /// <summary>
    /// Used for routes under the app path. On success it returns Ok with empty text. On failure it
    /// returns Translate's result without reading the body, so no server message replaces it.
    /// </summary>
    private async Task<AppPermissionResult<string>> PostAsync(
        string appCode,
        string tail,
        object body,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(
                Path(appCode, tail), body, Json, cancellationToken);
            return Translate<string>(response) ?? AppPermissionResult<string>.Ok("");
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Returns null only for 200, which tells the caller to go on and read the body; every other
    /// status, other 2xx codes included, becomes a failure. 401 and 403 are NotAllowed with a fixed
    /// text. 404 is NotReady and the rest are Refused; both prefer the message from
    /// ServerReply.MessageOf.
    /// </summary>
    private static AppPermissionResult<T>? Translate<T>(HttpResponseMessage response)
    {
        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                return null;

            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                return AppPermissionResult<T>.Fail(
                    AppPermissionFailure.NotAllowed,
                    "この操作は管理者だけが行えます。管理者のメールアドレスでログインし直してください。");

            case HttpStatusCode.NotFound:
                // ルート自体がない = この版より前の NWSサーバー。
                return AppPermissionResult<T>.Fail(
                    AppPermissionFailure.NotReady,
                    ServerReply.MessageOf(response) ?? "このアプリは、この画面ではまだ設定できません。");

            default:
                return AppPermissionResult<T>.Fail(
                    AppPermissionFailure.Refused,
                    ServerReply.MessageOf(response) ?? "NWSサーバーが受け付けませんでした。入力を確認して、もう一度お試しください。");
        }
    }

    /// <summary>
    /// Chooses a text from the status alone, checking in this order: any 5xx first, then 401/403,
    /// then 429. Anything else gets a text that includes the number, so a 422 shows 422.
    /// </summary>
    public static string RefusedText(HttpStatusCode code)
    {
        if ((int)code >= 500)
        {
            return "NWSサーバーが一時的に応えられません。しばらくしてから、もう一度［保存］を押してください。";
        }

        if (code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return "NWSサーバーに断られました。ログインし直してから、もう一度お試しください。";
        }

        if (code == HttpStatusCode.TooManyRequests)
        {
            return "NWSサーバーが混み合っています。しばらくしてから、もう一度［保存］を押してください。";
        }

        return $"NWSサーバーが受け付けませんでした（答え {(int)code}）。入力を確認して、もう一度お試しください。";
    }

    /// <summary>
    /// Used as the exception filter throughout the class. TaskCanceledException covers both a
    /// caller's cancellation and an HttpClient timeout, and JsonException covers unreadable bodies.
    /// All of these become Offline results or null; any other exception type still propagates.
    /// </summary>
    private static bool Unreachable(Exception ex) => ex is HttpRequestException
        or TaskCanceledException or JsonException;

    /// <summary>
    /// RoundtripKind keeps the zone marker, so text ending in Z is read as UTC and converted to
    /// local time. Text without zone information has Kind Unspecified, which ToLocalTime also
    /// treats as UTC. Null or unparsable text gives null.
    /// </summary>
    private static DateTime? Local(string? utc)
        => DateTime.TryParse(utc, null, DateTimeStyles.RoundtripKind, out var value)
            ? value.ToLocalTime()
            : null;

    /// <summary>
    /// Loads the company switch and the per-user mobile list. A missing users array becomes an
    /// empty list, so Users is never null on success.
    /// </summary>
    public async Task<AppPermissionResult<MobileSwitches>> LoadMobileAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync("api/v3/admin/mobile", cancellationToken);
            var translated = Translate<MobileSwitches>(response);
            if (translated is not null) { return translated; }

            var wire = await response.Content.ReadFromJsonAsync<MobileWire>(Json, cancellationToken);
            return wire is null
                ? AppPermissionResult<MobileSwitches>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<MobileSwitches>.Ok(new MobileSwitches(
                    wire.CompanyEnabled, wire.Users ?? new List<MobileUser>()));
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<MobileSwitches>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Sends {"enabled":…} with PUT; the success text depends on the new value.
    /// </summary>
    public Task<AppPermissionResult<string>> SetMobileCompanyAsync(
        bool enabled, CancellationToken cancellationToken)
        => PutMobileAsync("api/v3/admin/mobile/company", new { enabled },
            enabled
                ? "会社としてスマホを使えるようにしました。使う社員は、一人ずつ「スマホを使う」をオンにしてください。"
                : "会社としてスマホを使わないようにしました。次の操作から、どのスマホも使えません。",
            cancellationToken);

    /// <summary>
    /// Sends {"userId","enabled"} with PUT for one user.
    /// </summary>
    public Task<AppPermissionResult<string>> SetMobileUserAsync(
        Guid userId, bool enabled, CancellationToken cancellationToken = default)
        => PutMobileAsync("api/v3/admin/mobile/users", new { userId, enabled },
            enabled ? "この社員はスマホを使えるようになりました。" : "この社員はスマホを使えなくなりました。次の操作から使えません。",
            cancellationToken);

    /// <summary>
    /// Uses PUT. On 200 it returns the caller's fixed text; on failure it keeps Translate's text
    /// without reading the body.
    /// </summary>
    private async Task<AppPermissionResult<string>> PutMobileAsync(
        string path, object body, string okMessage, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PutAsJsonAsync(path, body, Json, cancellationToken);
            var translated = Translate<string>(response);
            return translated is not null ? translated : AppPermissionResult<string>.Ok(okMessage);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Fills gaps in the reply. A missing slots array becomes empty, and the last-run time is
    /// converted to local time, or null when it is absent or unparsable.
    /// </summary>
    public async Task<AppPermissionResult<BackupSettings>> LoadBackupAsync(
        string appCode, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(Path(appCode, "backup"), cancellationToken);
            var translated = Translate<BackupSettings>(response);
            if (translated is not null) { return translated; }

            var wire = await response.Content.ReadFromJsonAsync<BackupWire>(Json, cancellationToken);
            return wire is null
                ? AppPermissionResult<BackupSettings>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<BackupSettings>.Ok(new BackupSettings(
                    wire.Enabled,
                    wire.Slots ?? Array.Empty<BackupSlot>(),
                    wire.Destination,
                    Local(wire.LastRunAtUtc),
                    wire.LastRunResult));
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<BackupSettings>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Slots are sent as day/hour pairs, and a null destination is sent as an empty string. The
    /// request goes through PostAsync, so success returns empty text.
    /// </summary>
    public Task<AppPermissionResult<string>> SaveBackupAsync(
        string appCode, bool enabled, IReadOnlyCollection<BackupSlot> slots,
        string destination, CancellationToken cancellationToken)
        => PostAsync(appCode, "backup", new
        {
            enabled,
            slots = slots.Select(s => new { day = s.Day, hour = s.Hour }),
            destination = destination ?? ""
        }, cancellationToken);

    /// <summary>
    /// Missing save targets become an empty array, and NoteCount stays nullable.
    /// </summary>
    public async Task<AppPermissionResult<AppOptions>> LoadOptionsAsync(
        string appCode, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(Path(appCode, "options"), cancellationToken);
            var translated = Translate<AppOptions>(response);
            if (translated is not null) { return translated; }

            var wire = await response.Content.ReadFromJsonAsync<OptionsWire>(Json, cancellationToken);
            return wire is null
                ? AppPermissionResult<AppOptions>.Fail(AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<AppOptions>.Ok(new AppOptions(
                    wire.UseNotebookLm, wire.NoteCount, wire.NoteLimit,
                    wire.SaveTargets ?? Array.Empty<SaveTarget>(),
                    // 項目のない古いサーバー版では「使う」とみなす。
                    wire.UseAiWorkspace ?? true));
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<AppOptions>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// useAiWorkspace defaults to null and is then written as JSON null, not omitted, since the web
    /// defaults do not skip nulls. Targets are sent as code/allowPersonalSave pairs.
    /// </summary>
    public Task<AppPermissionResult<string>> SaveOptionsAsync(
        string appCode, bool useNotebookLm, IReadOnlyList<SaveTarget> targets,
        CancellationToken cancellationToken = default, bool? useAiWorkspace = null)
        => PostAsync(appCode, "options", new
        {
            useNotebookLm,
            saveTargets = targets.Select(t => new { code = t.Code, allowPersonalSave = t.AllowPersonalSave }),
            useAiWorkspace
        }, cancellationToken);

    public async Task<AppPermissionResult<ResidentAiPrompt>> LoadResidentAiPromptAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(
                "api/v3/admin/company/resident-ai-prompt", cancellationToken);
            var translated = Translate<ResidentAiPrompt>(response);
            if (translated is not null) { return translated; }

            // The reply binds straight to ResidentAiPrompt with no wire type in between; a body of
            // JSON null gives Refused.
            var wire = await response.Content.ReadFromJsonAsync<ResidentAiPrompt>(Json, cancellationToken);
            return wire is null
                ? AppPermissionResult<ResidentAiPrompt>.Fail(
                    AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<ResidentAiPrompt>.Ok(wire);
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<ResidentAiPrompt>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// A null prohibitions list is sent as JSON null. PostAbsoluteAsync lets a failure show the
    /// server's message.
    /// </summary>
    public Task<AppPermissionResult<string>> SaveResidentAiPromptAsync(
        string prompt, string aiProvider, CancellationToken cancellationToken,
        IReadOnlyList<string>? prohibitions = null)
        => PostAbsoluteAsync("api/v3/admin/company/resident-ai-prompt",
            new { prompt, aiProvider, prohibitions }, cancellationToken);

    /// <summary>
    /// Loads the skills page. A missing items array gives an empty list, and each approval time
    /// goes through Local, with DateTime.MinValue standing in when it is absent or unparsable.
    /// </summary>
    public async Task<AppPermissionResult<SkillPage>> LoadSkillsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync("api/v3/admin/skills", cancellationToken);
            var translated = Translate<SkillPage>(response);
            if (translated is not null) { return translated; }

            var wire = await response.Content.ReadFromJsonAsync<SkillsWire>(Json, cancellationToken);
            return wire is null
                ? AppPermissionResult<SkillPage>.Fail(
                    AppPermissionFailure.Refused, "NWSサーバーの返事を読めませんでした。もう一度お試しください。")
                : AppPermissionResult<SkillPage>.Ok(new SkillPage(
                    wire.Enabled,
                    [.. (wire.Items ?? []).Select(i => new SkillItem(
                        i.Id, i.Scope, i.Text, i.ApprovedBy, Local(i.ApprovedAtUtc) ?? DateTime.MinValue,
                        i.UsedCount))],
                    wire.CompanyCount, wire.PersonalMax));
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<SkillPage>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// The D format writes the id as 32 hex digits with hyphens, which needs no escaping inside the
    /// route.
    /// </summary>
    public Task<AppPermissionResult<string>> RetireSkillAsync(Guid skillId, CancellationToken cancellationToken = default)
        => PostAbsoluteAsync($"api/v3/admin/skills/{skillId:D}/retire", new { }, cancellationToken);

    public Task<AppPermissionResult<string>> EditSkillAsync(
        Guid skillId, string text, CancellationToken cancellationToken = default)
        => PostAbsoluteAsync($"api/v3/admin/skills/{skillId:D}/edit", new { text }, cancellationToken);

    public Task<AppPermissionResult<string>> SetSkillsEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
        => PostAbsoluteAsync("api/v3/admin/skills/enabled", new { enabled }, cancellationToken);

    /// <summary>
    /// Like PostAsync, but takes a path from the API root and, on failure, replaces Translate's
    /// text with the server's message when the body has one.
    /// </summary>
    private async Task<AppPermissionResult<string>> PostAbsoluteAsync(
        string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, Json, cancellationToken);
            var translated = Translate<string>(response);
            if (translated is null)
            {
                return AppPermissionResult<string>.Ok("");
            }

            var message = await ReadMessageAsync(response, cancellationToken);
            return message is null ? translated : translated with { Message = message };
        }
        catch (Exception ex) when (Unreachable(ex))
        {
            return AppPermissionResult<string>.Fail(AppPermissionFailure.Offline, OfflineMessage);
        }
    }

    /// <summary>
    /// Shape shared by the stopped and locked lists: {"emails":[…]}.
    /// </summary>
    private sealed record StoppedWire(
        IReadOnlyList<string> Emails
    );

    /// <summary>
    /// Public because LoadEmployeeRowAsync returns it directly; InviteSentAtUtc binds from ISO 8601
    /// text.
    /// </summary>
    public sealed record EmployeeRowReply(
        bool Exists,
        string Role,
        bool Active,
        string? DisplayName,
        DateTime? InviteSentAtUtc,
        bool Locked,
        Connection Connection
    );

    private sealed record ConnectionsWire(List<Connection> Employees);

    private sealed record DeletedWire(IReadOnlyList<DeletedEmployee> Items);

    /// <summary>
    /// LastRunAtUtc is read as a string and converted by Local, so an unparsable value gives null
    /// instead of a JsonException that would fail the whole load.
    /// </summary>
    private sealed record BackupWire(
        bool Enabled,
        IReadOnlyList<BackupSlot> Slots,
        string? Destination,
        string? LastRunAtUtc,
        string? LastRunResult
    );

    /// <summary>
    /// UseAiWorkspace is null when the field is absent, which LoadOptionsAsync turns into true.
    /// </summary>
    private sealed record OptionsWire(
        bool UseNotebookLm,
        int? NoteCount,
        int NoteLimit,
        IReadOnlyList<SaveTarget> SaveTargets,
        bool? UseAiWorkspace = null);

    /// <summary>
    /// ApprovedAtUtc is read as a string for the same reason as in BackupWire; LoadSkillsAsync
    /// converts it.
    /// </summary>
    private sealed record SkillWire(
        Guid Id, string Scope, string Text, string ApprovedBy, string ApprovedAtUtc, int UsedCount);

    private sealed record SkillsWire(
        bool Enabled, IReadOnlyList<SkillWire> Items, int CompanyCount, int PersonalMax);

    public sealed record MobileUser(Guid UserId, string Email, bool Enabled);
    public sealed record MobileSwitches(bool CompanyEnabled, IReadOnlyList<MobileUser> Users);
    /// <summary>
    /// Users may be absent from the reply; LoadMobileAsync replaces a null with an empty list.
    /// </summary>
    private sealed record MobileWire(bool CompanyEnabled, List<MobileUser> Users);


    /// <summary>
    /// Result of the expected-value role and status changes. Failed covers every outcome other than
    /// a 200 or a CHANGED_BY_OTHER conflict.
    /// </summary>
    public enum ConditionalChange
    {
        Changed,
        ChangedByOther,
        Failed,
    }
}
