// スタンドイン：中央サーバー（NWSサーバー）の代わり。本物のサーバーではない。
// デスクトップが使う口：ログイン・PC の承認待ち・会期の様子・報告・AIメールの札・モバイル・AI・サインインの決まり。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LandeRia;
using static CentralServer.Http;

namespace CentralServer;

public static class Desktop
{
    public static void Map(WebApplication web, Http h)
    {
        var s = h.Store;

        // ログイン。断る時は 401 と、クライアントが知っている code。
        web.MapPost("api/v3/desktop/login", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            var org = Str(b, "organizationCode");
            var e = s.Find(Str(b, "identifier"));
            if (e is null || org is { Length: > 0 } && !string.Equals(org, s.CompanyCode, StringComparison.OrdinalIgnoreCase))
                return Refuse(401, "INVALID_CREDENTIALS", "メールアドレスかパスワードが違います。");
            if (e.Locked) return Refuse(401, "ACCOUNT_LOCKED", "続けて間違えたため、止めています。決まりの時間が過ぎるか、管理者が解除すると入れます。");
            var password = Str(b, "password") ?? "";
            var typed = Str(b, "firstCode")?.Trim();
            var code = typed is { Length: > 0 } ? Match(s, e, typed) : null;
            if (e.Password is null)
            {
                // パスワードをまだ決めていない人は、初回コードで入り、そのとき送ったパスワードに決まる。
                if (code is null) return Refuse(401, typed is { Length: > 0 } ? "FIRST_CODE_INVALID" : "FIRST_CODE_REQUIRED", "初回コードを入れてください。");
                if (PasswordRule.調べる(password, e.Email, e.Admin ? UserRole.Admin : UserRole.User) is { Count: > 0 } problems)
                    return Refuse(401, "PASSWORD_RULE", string.Join(" ", problems));
            }
            else if (e.Password != password)
            {
                // 手元の決まりと同じ：決まりの回数で、決まりの分だけロック。ロックが切れた後の間違いは 1 回目から数え直す。
                var p = Policy(s);
                if (e.LockedUntilUtc is not null) (e.LockedUntilUtc, e.Failures) = (null, 0);
                if (p["maxFailedAttempts"]!.GetValue<long>() is > 0 and var most && ++e.Failures >= most)
                    e.LockedUntilUtc = DateTime.UtcNow.AddMinutes(p["lockoutMinutes"]!.GetValue<long>());
                return e.Locked ? Refuse(401, "ACCOUNT_LOCKED", "続けて間違えたため、止めました。")
                    : Refuse(401, "INVALID_CREDENTIALS", "メールアドレスかパスワードが違います。");
            }
            if (typed is { Length: > 0 } && code is null) return Refuse(401, "FIRST_CODE_INVALID", "初回コードが違うか、期限が過ぎています。");
            if (!e.Active) return Refuse(401, "ACCOUNT_STOPPED", "このアカウントは止められています。");
            (e.Failures, e.LockedUntilUtc) = (0, null);

            var facts = b.TryGetProperty("device", out var f) ? f : default;
            var (mac, windowsId) = (Str(facts, "macAddress") ?? "", Str(facts, "windowsId") ?? "");
            var d = s.Devices.FirstOrDefault(x => x.UserId == e.Id && x.WindowsId == windowsId && x.Mac == mac);
            if (d is null)
                s.Devices.Add(d = new Device { UserId = e.Id, Mac = mac, WindowsId = windowsId, UpdatedAtUtc = Store.Now });
            d.PcName = Str(b, "pcName") ?? "";
            d.Network = c.Connection.RemoteIpAddress?.ToString() ?? "";
            if (d.State == "Stopped") return Refuse(401, "DEVICE_STOPPED", "この PC は止められています。");
            if (d.State == "Pending")
            {
                if (s.DevicesFull(e.Id))
                {
                    s.Devices.Remove(d);   // 断った PC は持たない（承認待ちにも出さない）
                    return Refuse(401, "DEVICE_LIMIT_REACHED", "使える PC の台数を超えています。");
                }
                var settings = s.Settings();
                if (code is not null) s.Approve(d, "初回コード");
                else if (s.WindowOpen && settings["enrollmentMethod"]?.GetValue<string>() == "Window"
                         && (settings["windowMaxDevices"]?.GetValue<int>() is not { } cap || s.WindowJoins.Count < cap))
                {
                    s.Approve(d, "一時受付");
                    s.WindowJoins.Add(d);
                }
                else if (settings["registeredPcOnly"]?.GetValue<bool>() == false) s.Approve(d, "自動");
                else if (e.Code is { Usable: true } || s.CompanyCodes.Any(x => x.Usable && Named(x, e)))
                    return Refuse(401, "FIRST_CODE_REQUIRED", "初回コードを入れてください。");
                else
                {
                    d.WaitToken ??= Store.Hex(32);
                    return Results.Json(new { code = "DEVICE_NOT_APPROVED", waitToken = d.WaitToken }, statusCode: 401);
                }
            }
            if (d.Ownership == "Personal" && !e.PersonalPcAllowed) return Refuse(401, "PERSONAL_PC_NOT_ALLOWED", "個人の PC は使えません。");
            if (code is not null) code.State = "Used";
            if (e.Password is null) e.Password = password;
            e.LastLoginAtUtc = DateTime.UtcNow;
            e.LastPcName = d.PcName;
            e.CommonLoginVersion = Str(b, "commonLoginVersion") ?? e.CommonLoginVersion;
            return Results.Ok(h.SessionBody(s.Open(e, d, ""), e, c));
        }));

        // PC の承認待ち。承認されれば approved、止められれば denied、1 日過ぎれば expired。
        web.MapGet("api/v3/desktop/device-wait/{token}", (string token) => h.Locked(() =>
            s.Devices.FirstOrDefault(x => x.WaitToken == token) is not { } d ? Results.NotFound()
            : Results.Ok(new
            {
                status = d.State switch
                {
                    "Approved" => "approved",
                    "Stopped" => "denied",
                    _ => DateTime.UtcNow - d.CreatedAtUtc > TimeSpan.FromDays(1) ? "expired" : "pending",
                },
            })));

        // 会期の様子：消された・止められた・使える、止めている更新、再ログインの予定。
        web.MapPost("api/v3/desktop/session-state", (JsonElement b) => h.Locked(() =>
        {
            if (!s.Sessions.TryGetValue(Str(b, "handle") ?? "", out var x)) return Results.Ok(new { state = "unknown" });
            var closeAt = s.Holding && DateTime.TryParse(s.HoldAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at.AddSeconds(60).ToString("O") : null;
            var state = s.Deleted.Any(r => r.Employee.Id == x.UserId) ? "deleted"
                : s.ById(x.UserId) is { Active: false } ? "stopped"
                : s.Live(x.Handle) is null ? "expired" : "ok";
            return Results.Ok(new
            {
                state, notices = Array.Empty<object>(), updateHold = s.Holding, updateHoldCloseAtUtc = closeAt,
                reloginAtUtc = x.ReloginAtUtc?.ToString("O"),
                message = state == "deleted" ? "あなたのアカウントは、会社の管理者が消しました。" : null,
            });
        }));

        // 消された社員のメールのハッシュ（LocalUserArchive と同じ決まり）。
        web.MapPost("api/v3/desktop/deleted-employees", (JsonElement b) => h.Locked(() =>
            s.Sessions.ContainsKey(Str(b, "handle") ?? "")
                ? Results.Ok(new { emailHashes = s.Deleted.Select(r => LandeRia.Storage.LocalUserArchive.EmailHash(r.Employee.Email)).Distinct() })
                : Results.Unauthorized()));

        // PC の今の様子（snake_case）。null の値は前のまま。
        web.MapPost("api/v3/desktop/status-report", (JsonElement b) => h.Locked(() =>
        {
            if (s.Live(Str(b, "session_handle")) is not { } x) return Results.Unauthorized();
            var e = s.ById(x.UserId)!;
            x.Device.LastSeenAtUtc = DateTime.UtcNow;
            x.Device.PmOpen = Bool(b, "project_management_open") ?? x.Device.PmOpen;
            x.Device.SignedOut = Bool(b, "signed_out") ?? x.Device.SignedOut;
            x.Device.Version = Str(b, "common_login_version") ?? x.Device.Version;
            e.CommonLoginVersion = Str(b, "common_login_version") ?? e.CommonLoginVersion;
            e.PmVersion = Str(b, "project_management_version") ?? e.PmVersion;
            e.StorageNote = Str(b, "storage_note") ?? e.StorageNote;
            e.LastUpdateResult = Str(b, "update_result") ?? e.LastUpdateResult;
            e.OldPm = Str(b, "old_project_management") ?? e.OldPm;
            return Results.Ok(new { received = true });
        }));

        // 使わないままの再ログイン：60 秒後に閉じる予定を書く／消す。
        web.MapPost("api/v3/desktop/relogin-schedule", (HttpContext c) => h.Me(c, (x, _) =>
            Results.Ok(new { reloginAtUtc = (x.ReloginAtUtc = DateTime.UtcNow.AddSeconds(60))?.ToString("O") })));
        web.MapPost("api/v3/desktop/relogin-cancel", (HttpContext c, JsonElement b) => h.Me(c, (x, _) =>
        {
            x.ReloginAtUtc = null;
            return Results.Ok(new { cancelled = true, reason = Str(b, "reason") });
        }));

        // AIメールの札。札はこの PC と本人に結び付き、本人が AIメールを使える間だけ通る。
        web.MapPost("api/v3/desktop/mail-allowance/issue", (HttpContext c) => h.Me(c, (x, e) =>
        {
            if (!e.AppCodes.Contains("customer-mail-ai")) return Refuse(403, "NOT_GRANTED", "AIメールは許されていません。");
            var t = new MailTicket(Store.Hex(32), x.Proof, e.Id, x.Device, DateTime.UtcNow.AddDays(7), s.Tickets.Count + 1);
            s.Tickets.Add(t);
            return Results.Ok(new { ticket = t.Value, expiresAtUtc = t.ExpiresAtUtc, generation = t.Generation });
        }));
        MailTicket? Ticket(JsonElement b) => s.Tickets.FirstOrDefault(t => t.Value == Str(b, "ticket") && t.Proof == Str(b, "deviceProof"));
        string? Denied(MailTicket? t) =>
            t is null ? "NO_TICKET" : DateTime.UtcNow >= t.ExpiresAtUtc ? "TICKET_EXPIRED"
            : s.ById(t.UserId) is not { Active: true } e ? "ACCOUNT_STOPPED" : t.Device.State != "Approved" ? "DEVICE_STOPPED"
            : !e.AppCodes.Contains("customer-mail-ai") ? "NOT_GRANTED" : null;
        web.MapPost("api/v3/desktop/mail-allowance/check", (JsonElement b) => h.Locked(() =>
            Denied(Ticket(b)) is { } why ? Results.Ok(new { state = "denied", code = why }) : Results.Ok(new { state = "allowed", code = "OK" })));
        web.MapPost("api/v3/desktop/mail-allowance/session", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            var t = Ticket(b);
            if (Denied(t) is { } why) return Refuse(403, why, "AIメールの札が使えません。");
            var x = s.Open(s.ById(t!.UserId)!, t.Device, "customer-mail-ai");
            x.Ticket = t.Value;
            return Results.Ok(h.SessionBody(x, s.ById(t.UserId)!, c));
        }));
        web.MapPost("api/v3/desktop/mail-allowance/session/revoke", (JsonElement b) => h.Locked(() =>
        {
            if (Ticket(b) is not { } t) return Refuse(403, "NO_TICKET", "札がありません。");
            var n = 0;
            foreach (var x in s.Sessions.Values.Where(x => x.Ticket == t.Value && !x.Revoked)) { x.Revoked = true; n++; }
            return Results.Ok(new { revoked = n });
        }));

        // モバイル：社員の一覧。電話はここに無いので、変更の流れは入った物だけ（今は空）。
        web.MapGet("api/v3/apps/project-management/people", (HttpContext c) => h.Me(c, (_, _) => Results.Ok(new
        {
            tenantId = s.TenantId,
            people = s.Employees.Select(e => new { userId = e.Id, email = e.Email, displayName = e.Name, stopped = !e.Active, deleted = false })
                .Concat(s.Deleted.Select(r => new { userId = r.Employee.Id, email = r.Employee.Email, displayName = r.Employee.Name, stopped = false, deleted = true })),
        })));
        web.MapPost("api/v3/apps/project-management/mobile-changes", (HttpContext c) => h.Me(c, (_, _) =>
            Results.Ok(new { changes = Array.Empty<object>() })));
        web.MapPost("api/v3/apps/project-management/mobile-changes/ack", (HttpContext c, JsonElement b) => h.Me(c, (_, _) =>
        {
            var pc = Str(b, "pcId") ?? "";
            s.MobileAcks[pc] = Math.Max(s.MobileAcks.GetValueOrDefault(pc), Long(b, "seq") ?? 0);
            return Results.Ok(new { seq = s.MobileAcks[pc] });
        }));

        // AI の札：会期に結び付く。AIチャットは loginId、ディスクの報告は user で送るので、どちらも受ける。
        web.MapPost("api/v1/auth/token", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            var x = s.Live(Str(b, "session") ?? Bearer(c));
            if (x is null || Str(b, "loginId") is null && Str(b, "user") is null) return Results.Unauthorized();
            var token = Store.Hex(32);
            s.AiTokens[token] = x.Handle;
            return Results.Ok(new { token });
        }));
        Session? ByToken(HttpContext c) =>
            s.AiTokens.TryGetValue(c.Request.Headers["X-BRILEVIO-Token"].ToString(), out var handle) ? s.Live(handle) : null;
        string? Limit(Employee e, string app)
        {
            var g = e.App(app);
            var now = DateTime.UtcNow;
            return g.Daily is { } dl && s.TokensOf(e.Id, app, now.Date) >= dl
                   || g.Monthly is { } ml && s.TokensOf(e.Id, app, new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc)) >= ml
                   || g.Total is { } tl && s.TokensOf(e.Id, app, DateTime.MinValue) >= tl ? g.OnLimit : null;
        }

        // AI への質問。スタンドインの AI は、問いをそのまま返して、本物の AI ではないと書く。
        web.MapPost("api/v1/ai/ask", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            if (ByToken(c) is not { } x) return Results.Unauthorized();
            var e = s.ById(x.UserId)!;
            var app = Str(b, "appCode") ?? "";
            if (Limit(e, app) == "stop") return Results.Json(new { ok = false, reason = "LIMIT", text = "" }, statusCode: 429);
            var rules = s.Doc("company/resident-ai-prompt")["prompt"]?.GetValue<string>();
            var used = s.SkillsEnabled ? s.Skills.Where(k => !k.Retired).ToList() : [];
            used.ForEach(k => k.UsedCount++);
            var text = new StringBuilder("これはスタンドインの NWSサーバーの答えです。本物の AI にはつないでいません。\n")
                .Append("受け取った指示：").AppendLine(Str(b, "instruction") ?? "")
                .Append("受け取った問い：").AppendLine(Str(b, "body") ?? "");
            if (!string.IsNullOrWhiteSpace(rules)) text.Append("会社の決まり：").AppendLine(rules);
            if (!string.IsNullOrWhiteSpace(e.Prompt)) text.Append("あなたの決まり：").AppendLine(e.Prompt);
            foreach (var k in used) text.Append("覚えている事：").AppendLine(k.Text);
            var answer = text.ToString();
            // トークンの数え方を持たないので、問いと答えの文字数を使った量として記録する。
            s.Usage.Add(new UsageLine(e.Id, app, DateTime.UtcNow, (Str(b, "instruction") ?? "").Length + (Str(b, "body") ?? "").Length + answer.Length));
            return Results.Ok(new { ok = true, text = answer, reason = (string?)null });
        }));

        // AI の用意：札が使えれば ready、上限に来ていれば limited。
        web.MapPost("api/v1/ai/ready", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            if (ByToken(c) is not { } x) return Results.Unauthorized();
            var limited = Limit(s.ById(x.UserId)!, Str(b, "appCode") ?? "") is not null;
            return Results.Ok(new { ready = !limited, limited, ok = true, text = limited ? "上限に来ています。" : "スタンドインの AI が答えます。" });
        }));

        // ディスクの報告：受けた物は管理者の「健康」に出る。
        web.MapPost("api/v1/disk/report", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            var e = ByToken(c) is { } x ? s.ById(x.UserId) : null;
            s.DiskNotes.Add(new DiskNote(Str(b, "pc") ?? "", e?.Email ?? "", DateTime.UtcNow, Str(b, "kind") ?? "", Str(b, "target") ?? "",
                Long(b, "freeMb") ?? 0, Str(b, "level") ?? ""));
            return Results.Ok(new { received = true });
        }));

        // サインインの決まり（中央）：管理者の会期に受取証を出し、版つきの決まりを読み書きする。
        web.MapPost("api/v3/desktop/settings-manage-receipt", (JsonElement b) => h.Locked(() =>
        {
            var x = s.Live(Str(b, "sessionHandle"));
            if (x is null || x.Proof != Str(b, "deviceProof") || Long(b, "sessionGeneration") != x.Generation
                || Long(b, "deviceGeneration") != x.Device.Generation || !s.ById(x.UserId)!.Admin)
                return Refuse(403, "SETTINGS_MANAGE_DENIED", "設定を変える権限がありません。");
            var (until, nonce) = (DateTimeOffset.UtcNow.AddMinutes(10), Id(b, "nonce") ?? Guid.NewGuid());
            var r = new JsonObject
            {
                ["tenantId"] = s.TenantId, ["userId"] = x.UserId, ["deviceId"] = x.Device.Id,
                ["sessionGeneration"] = x.Generation, ["deviceGeneration"] = x.Device.Generation,
                ["capability"] = "Settings.Manage", ["allowed"] = true, ["decisionCode"] = "ALLOWED",
                ["issuedAtUtc"] = DateTimeOffset.UtcNow.AddSeconds(-1), ["expiresAtUtc"] = until,
                ["authorityVersion"] = "1", ["requestId"] = Id(b, "operationId") ?? Guid.NewGuid(), ["nonce"] = nonce,
                ["targetAppKey"] = Str(b, "clientKind") ?? "", ["targetBinarySha256"] = Str(b, "binaryHash") ?? "",
                ["windowsSidFingerprint"] = Str(b, "sidFingerprint") ?? "",
            };
            r["signature"] = Sign(s, s.TenantId, x.UserId, x.Device.Id, x.Generation, x.Device.Generation, until, nonce);
            return Results.Ok(r);
        }));
        web.MapPost("api/v3/desktop/authentication-policy/read", (JsonElement b) => h.Locked(() =>
        {
            if (!Receipt(s, b)) return Refuse(403, "SETTINGS_MANAGE_DENIED", "受取証が使えません。");
            var p = Policy(s);
            return Results.Ok(new { requireMfa = p["requireMfa"], maxFailedAttempts = p["maxFailedAttempts"], lockoutMinutes = p["lockoutMinutes"], version = p["version"] });
        }));
        web.MapPost("api/v3/desktop/authentication-policy/save", (JsonElement b) => h.Locked(() =>
        {
            if (!Receipt(s, b)) return Refuse(403, "SETTINGS_MANAGE_DENIED", "受取証が使えません。");
            var p = Policy(s);
            var op = Str(b, "operationId") ?? "";
            object Reply(bool replayed, bool conflict, string code) => new
            {
                succeeded = !conflict, replayed, conflict, code,
                setting = new
                {
                    value = new JsonObject { ["requireMfa"] = p["requireMfa"]?.DeepClone(), ["maxFailedAttempts"] = p["maxFailedAttempts"]?.DeepClone(), ["lockoutMinutes"] = p["lockoutMinutes"]?.DeepClone() }.ToJsonString(),
                    version = p["version"]!.GetValue<long>(),
                },
            };
            if (op.Length > 0 && p["operationId"]?.GetValue<string>() == op) return Results.Ok(Reply(true, false, "REPLAY"));
            if (Long(b, "expectedVersion") != p["version"]!.GetValue<long>()) return Results.Json(Reply(false, true, "VERSION_CONFLICT"), statusCode: 409);
            p["requireMfa"] = Bool(b, "requireMfa") ?? false;
            p["maxFailedAttempts"] = Long(b, "maxFailedAttempts") ?? 0;
            p["lockoutMinutes"] = Long(b, "lockoutMinutes") ?? 0;
            p["version"] = p["version"]!.GetValue<long>() + 1;
            p["operationId"] = op;
            s.Save("auth-policy", p);
            return Results.Ok(Reply(false, false, "SAVED"));
        }));
    }

    /// <summary>その人だけのコード、または会社のコード（使える物）。</summary>
    static FirstCode? Match(Store s, Employee e, string typed) =>
        (e.Code is { Usable: true } own && own.Value == typed.ToUpperInvariant() ? own : null)
        ?? s.CompanyCodes.FirstOrDefault(x => x.Usable && x.Value == typed.ToUpperInvariant());

    static bool Named(FirstCode x, Employee e) =>
        string.Equals(x.GivenTo.Trim(), e.Email, StringComparison.OrdinalIgnoreCase) || x.GivenTo.Trim() == e.Name;

    /// <summary>まだ一度も保存していない決まりは版 0（クライアントは 0 を「保存前」として送る）。初めの値は手元の LoginPolicy と同じ 5 回・30 分。</summary>
    static JsonObject Policy(Store s)
    {
        var p = s.Doc("auth-policy");
        p["requireMfa"] ??= false;
        p["maxFailedAttempts"] ??= 5L;
        p["lockoutMinutes"] ??= 30L;
        p["version"] ??= 0L;
        return p;
    }

    static string Sign(Store s, Guid tenant, Guid? user, Guid? device, long? generation, long? deviceGeneration, DateTimeOffset until, Guid? nonce) =>
        Convert.ToHexString(HMACSHA256.HashData(s.ReceiptKey,
            Encoding.UTF8.GetBytes($"{tenant:D}|{user:D}|{device:D}|{generation}|{deviceGeneration}|{until.UtcTicks}|{nonce:D}")));

    /// <summary>受取証は、出した時の署名が合い、期限内で、その会期が今も使える時だけ通る。</summary>
    static bool Receipt(Store s, JsonElement b)
    {
        if (!b.TryGetProperty("receipt", out var r) || r.ValueKind != JsonValueKind.Object
            || !r.TryGetProperty("expiresAtUtc", out var exp) || !exp.TryGetDateTimeOffset(out var until) || DateTimeOffset.UtcNow >= until) return false;
        var expected = Sign(s, s.TenantId, Id(r, "userId"), Id(r, "deviceId"), Long(r, "sessionGeneration"), Long(r, "deviceGeneration"), until, Id(r, "nonce"));
        return Id(r, "tenantId") == s.TenantId && Str(r, "signature") is { Length: 64 } sig
               && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(expected))
               && s.Sessions.Values.Any(x => s.Live(x.Handle) is not null && x.UserId == Id(r, "userId") && x.Device.Id == Id(r, "deviceId")
                                             && x.Generation == Long(r, "sessionGeneration") && x.Device.Generation == Long(r, "deviceGeneration"));
    }
}
