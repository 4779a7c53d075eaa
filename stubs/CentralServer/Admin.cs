// スタンドイン：中央サーバー（NWSサーバー）の代わり。本物のサーバーではない。
// 管理者の画面が使う口（api/v3/admin/*）と、登録メールの控え（api/v3/employee/login-notices）。
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using static CentralServer.Http;

namespace CentralServer;

public static class Admin
{
    public static object Item(AiRequest r) => new
    {
        id = r.Id, line = r.Line, status = r.Status, requestedBy = r.RequestedBy, createdAtUtc = r.CreatedAtUtc.ToString("O"), decidedAtUtc = r.DecidedAtUtc,
    };

    public static void Map(WebApplication web, Http h)
    {
        var s = h.Store;
        const string EmployeeRoutes = "api/v3/admin/employees";
        IResult Missing() => Refuse(404, "NOT_FOUND", "その社員は登録されていません。");
        IResult WithEmployee(HttpContext c, string? email, Func<Employee, Employee, IResult> f) =>
            h.Admin(c, me => s.Find(email) is { } e ? f(me, e) : Missing());
        IResult Changed() => Refuse(409, "CHANGED_BY_OTHER", "ほかの管理者が先に変えました。開き直してください。");
        object Connection(Employee e) => new
        {
            email = e.Email, inviteSent = e.InviteSent, passwordSet = e.Password is not null, lastLoginAtUtc = e.LastLoginAtUtc, lastPcName = e.LastPcName,
            pendingPcs = s.Devices.Count(d => d.UserId == e.Id && d.State == "Pending"), commonLoginVersion = e.CommonLoginVersion,
            projectManagementVersion = e.PmVersion, storageConnected = (bool?)null, storageProblem = e.StorageNote,
            lastUpdateResult = e.LastUpdateResult, oldProjectManagement = e.OldPm,
        };

        // ── 社員 ──
        // 登録。同じ operationId は同じ答え、役割が違えば OPERATION_CONFLICT。メールは送らない。
        web.MapPost(EmployeeRoutes, (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            var email = (Str(b, "email") ?? "").Trim();
            var role = Str(b, "role") == "Admin" ? "Admin" : "User";
            var op = Str(b, "operationId") ?? "";
            if (!email.Contains('@')) return Refuse(400, "EMAIL_INVALID", "メールアドレスを確かめてください。");
            var e = s.Find(email);
            if (e is not null && (e.RegistrationOp != op || op.Length == 0))
                return Refuse(409, "ALREADY_REGISTERED", "このメールアドレスは、もう登録されています。");
            if (e is not null && e.Role != role) return Refuse(409, "OPERATION_CONFLICT", "前の登録と役割が違います。");
            if (e is null && role == "Admin" && s.NoRoomForAdmin(null)) return Refuse(409, "TRIAL_USER_LIMIT", Store.TrialUsersText);
            if (e is null)
            {
                var until = DateTime.TryParse(Str(b, "expiresAtUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var x) ? x.ToUniversalTime() : DateTime.UtcNow.AddHours(72);
                s.Employees.Add(e = new Employee
                {
                    Email = email, Name = Str(b, "displayName") is { Length: > 0 } n ? n : email, Role = role, RegistrationOp = op, InviteSent = false,
                    Code = new FirstCode { GivenTo = email, ExpiresAtUtc = until },
                });
            }
            return Results.Ok(new
            {
                userId = e.Id, code = "REGISTERED", status = e.LastLoginAtUtc is null ? "Invited" : "Active", invitationSent = false,
                firstCode = e.Code is { Usable: true } fc ? fc.Value : null,
                firstCodeHours = e.Code is { } k ? Math.Max(1, (int)Math.Round((k.ExpiresAtUtc - DateTime.UtcNow).TotalHours)) : 72, invitationKind = (string?)null,
            });
        }));
        web.MapPost(EmployeeRoutes + "/resend-invite", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, _) =>
            Done("スタンドインの NWSサーバーはメールを送りません。初回コードを本人に伝えてください。")));
        web.MapGet(EmployeeRoutes + "/ai-prompt", (HttpContext c, string email) => WithEmployee(c, email, (_, e) => Results.Ok(new { prompt = e.Prompt })));
        web.MapPut(EmployeeRoutes + "/ai-prompt", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (me, e) =>
        {
            (e.Prompt, e.PromptNote) = (Str(b, "prompt") ?? "", $"管理者（{me.Name}）が {DateTime.UtcNow.AddHours(9):M 月 d 日}に直しました。");
            return Done("保存しました。");
        }));
        web.MapPost(EmployeeRoutes + "/unlock", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            (e.LockedUntilUtc, e.Failures) = (null, 0);
            return Done("ロックを解きました。");
        }));
        web.MapGet(EmployeeRoutes + "/stopped", (HttpContext c) => h.Admin(c, _ => Results.Ok(new { emails = s.Employees.Where(e => !e.Active).Select(e => e.Email) })));
        web.MapGet(EmployeeRoutes + "/locked", (HttpContext c) => h.Admin(c, _ => Results.Ok(new { emails = s.Employees.Where(e => e.Locked).Select(e => e.Email) })));
        web.MapGet(EmployeeRoutes + "/row", (HttpContext c, string email) => h.Admin(c, _ => s.Find(email) is not { } e
            ? Results.Ok(new { exists = false, role = "", active = false, displayName = (string?)null, inviteSentAtUtc = (DateTime?)null, locked = false, connection = (object?)null })
            : Results.Ok(new { exists = true, role = e.Role, active = e.Active, displayName = e.Name, inviteSentAtUtc = (DateTime?)null, locked = e.Locked, connection = Connection(e) })));
        web.MapGet(EmployeeRoutes + "/connections", (HttpContext c) => h.Admin(c, _ => Results.Ok(new { employees = s.Employees.Select(Connection) })));
        web.MapPost(EmployeeRoutes + "/status", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            if (Bool(b, "expectedActive") is { } was && was != e.Active) return Changed();
            e.Active = Bool(b, "active") ?? e.Active;
            return Done(e.Active ? "使えるように戻しました。" : "止めました。");
        }));
        web.MapPost(EmployeeRoutes + "/role", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            if (Bool(b, "expectedAdmin") is { } was && was != e.Admin) return Changed();
            if (Bool(b, "admin") == true && s.NoRoomForAdmin(e)) return Refuse(409, "TRIAL_USER_LIMIT", Store.TrialUsersText);
            if (Bool(b, "admin") is { } admin) e.Role = admin ? "Admin" : "User";
            return Done("役割を変えました。");
        }));
        web.MapGet(EmployeeRoutes + "/features", (HttpContext c) => h.Admin(c, _ => Results.Ok(new { expectedChecks = true })));
        web.MapPost(EmployeeRoutes + "/name", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            if (Str(b, "expectedDisplayName") is { } was && was != e.Name) return Changed();
            e.Name = Str(b, "displayName") ?? e.Name;
            return Done("名前を変えました。");
        }));
        // 登録の取り消し：まだ一度も入っていない登録だけ。
        web.MapPost(EmployeeRoutes + "/cancel", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            var op = Str(b, "operationId") ?? "";
            if (op.Length > 0 && s.CancelOps.Contains(op)) return Results.Ok(new { code = "REPLAY", message = "登録を取り消しました。" });
            var e = s.Find(Str(b, "email"));
            if (e is not null && e.RegistrationOp != Str(b, "registrationOperationId")) return Refuse(409, "OTHER_REGISTRATION", "別の登録です。取り消していません。");
            if (e?.LastLoginAtUtc is not null) return Refuse(409, "ALREADY_USED", "もうログインしているため、取り消せません。［消す］を使ってください。");
            if (e is not null)
            {
                s.Employees.Remove(e);
                s.Devices.RemoveAll(d => d.UserId == e.Id);
            }
            s.CancelOps.Add(op);
            return Results.Ok(new { code = "CANCELLED", message = e is null ? "登録はありませんでした。" : "登録を取り消しました。" });
        }));
        // 消す・消した社員・戻す。
        web.MapPost(EmployeeRoutes + "/delete", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            if (s.Find(Str(b, "email")) is not { } e)
                return s.Deleted.LastOrDefault(r => string.Equals(r.Employee.Email, Str(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } gone
                    ? Results.Ok(new { deletionId = gone.DeletionId, message = "消しました。" }) : Missing();
            if (e == me) return Refuse(409, "SELF", "自分は消せません。");
            var row = new DeletedRow(Guid.NewGuid(), e, DateTime.UtcNow, me.Email);
            s.Employees.Remove(e);
            s.Deleted.Add(row);
            foreach (var x in s.Sessions.Values.Where(x => x.UserId == e.Id)) x.Revoked = true;
            return Results.Ok(new { deletionId = row.DeletionId, message = "消しました。" });
        }));
        web.MapGet(EmployeeRoutes + "/deleted", (HttpContext c) => h.Admin(c, _ => Results.Ok(new
        {
            items = s.Deleted.Select(r => new
            {
                deletionId = r.DeletionId, email = r.Employee.Email, displayName = r.Employee.Name, role = r.Employee.Role,
                usedProjectManagement = r.Employee.Uses("project-management"),
                deletedAtUtc = r.AtUtc.ToString("O"), deletedBy = r.By,
            }),
        })));
        web.MapPost(EmployeeRoutes + "/restore", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            if (s.Deleted.FirstOrDefault(r => r.DeletionId == Id(b, "deletionId")) is not { } row)
                return Refuse(404, "NOT_FOUND", "消した記録がありません。");
            if (s.Find(row.Employee.Email) is not null) return Refuse(409, "EMAIL_IN_USE", "同じメールアドレスの社員がいます。");
            if (row.Employee.Admin && s.NoRoomForAdmin(null)) return Refuse(409, "TRIAL_USER_LIMIT", Store.TrialUsersText);
            foreach (var a in row.Employee.AppCodes.Where(s.AppFull).ToList()) row.Employee.App(a).Uses = false;   // お試しの人数に来たアプリは戻さない
            s.Deleted.Remove(row);
            s.Employees.Add(row.Employee);
            return Done("戻しました。");
        }));
        // その人だけの初回コード。
        web.MapPost(EmployeeRoutes + "/first-code", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            e.Code = new FirstCode { GivenTo = e.Email };
            return Results.Ok(new { code = e.Code.Value, message = "初回コードを出しました。", expiresAtUtc = e.Code.ExpiresAtUtc });
        }));
        web.MapPost(EmployeeRoutes + "/first-code/revoke", (HttpContext c, JsonElement b) => WithEmployee(c, Str(b, "email"), (_, e) =>
        {
            if (e.Code is { } k) k.State = "Revoked";
            return Done("初回コードを止めました。");
        }));

        // ── モバイル ──
        web.MapGet("api/v3/admin/mobile", (HttpContext c) => h.Admin(c, _ => Results.Ok(new
        {
            companyEnabled = s.MobileEnabled, users = s.Employees.Select(e => new { userId = e.Id, email = e.Email, enabled = e.Mobile }),
        })));
        web.MapPut("api/v3/admin/mobile/company", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            s.MobileEnabled = Bool(b, "enabled") ?? s.MobileEnabled;
            return Done("保存しました。");
        }));
        web.MapPut("api/v3/admin/mobile/users", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            if (s.ById(Id(b, "userId") ?? Guid.Empty) is not { } e) return Missing();
            e.Mobile = Bool(b, "enabled") ?? e.Mobile;
            return Done("保存しました。");
        }));

        // ── アプリごと（権限・使う人・バックアップ・オプション・AI の使用量）──
        IResult ForApp(HttpContext c, string app, Func<Employee, IResult> f) =>
            Store.AppCodes.Contains(app) ? h.Admin(c, f) : Refuse(404, "UNKNOWN_APP", "このアプリは、この画面ではまだ設定できません。");
        const string AppRoutes = "api/v3/admin/apps/{app}/";
        // このスタンドインは細かい権限の一覧を持たない：どのアプリも「使う・使わない」だけ（granted は受けた物を持つ）。
        web.MapGet(AppRoutes + "permissions", (HttpContext c, string app) => ForApp(c, app, _ => Results.Ok(new
        {
            appCode = app, permissions = Array.Empty<object>(), useCode = (string?)null,
            users = s.Employees.Select(e => new
            {
                userId = e.Id, email = e.Email, role = e.Role, uses = e.Uses(app), granted = e.App(app).Granted, displayName = e.Name, inviteSentAtUtc = (DateTime?)null,
            }),
            userCount = s.Employees.Count(e => e.Uses(app)), withoutAnyApp = s.Employees.Count(e => e.NoWorkApp), showInPermissionScreen = true,
        })));
        web.MapPost(AppRoutes + "permissions", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            if (s.ById(Id(b, "userId") ?? Guid.Empty) is not { } e) return Missing();
            e.App(app).Granted = Strings(b, "granted");
            return Done("保存しました。");
        }));
        web.MapPost(AppRoutes + "uses", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            if (s.ById(Id(b, "userId") ?? Guid.Empty) is not { } e) return Missing();
            if (Bool(b, "uses") == true && !e.Uses(app) && s.AppFull(app)) return Refuse(409, "TRIAL_USER_LIMIT", Store.TrialUsersText);
            e.App(app).Uses = Bool(b, "uses") ?? e.App(app).Uses;
            return Done("保存しました。");
        }));
        web.MapPost(AppRoutes + "permissions/batch", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            List<JsonElement> users = b.TryGetProperty("users", out var list) && list.ValueKind == JsonValueKind.Array ? [.. list.EnumerateArray()] : [];
            var results = new object[users.Count];
            // 外す人を先に書く（入れ替えがお試しの人数に当たらないように）。答えは送られた順。
            foreach (var i in Enumerable.Range(0, users.Count).OrderBy(i => Bool(users[i], "uses") == true))
            {
                var u = users[i];
                var e = s.ById(Id(u, "userId") ?? Guid.Empty);
                var full = e is not null && Bool(u, "uses") == true && !e.Uses(app) && s.AppFull(app);
                if (e is not null && !full)
                {
                    e.App(app).Uses = Bool(u, "uses") ?? e.App(app).Uses;
                    e.App(app).Granted = Strings(u, "granted");
                }
                results[i] = new
                {
                    userId = Id(u, "userId"), succeeded = e is not null && !full, code = e is null ? "NOT_FOUND" : full ? "TRIAL_USER_LIMIT" : "SAVED",
                    message = e is null ? "その社員は登録されていません。" : full ? Store.TrialUsersText : null,
                    uses = e?.Uses(app) ?? false, granted = e?.App(app).Granted ?? [],
                };
            }
            return Results.Ok(new { results, userCount = s.Employees.Count(e => e.Uses(app)), withoutAnyApp = s.Employees.Count(e => e.NoWorkApp) });
        }));
        web.MapGet(AppRoutes + "backup", (HttpContext c, string app) => ForApp(c, app, _ =>
        {
            var d = s.Doc($"apps/{app}/backup");
            return Results.Ok(new { enabled = d["enabled"] ?? false, slots = d["slots"] ?? new JsonArray(), destination = d["destination"], lastRunAtUtc = (string?)null, lastRunResult = (string?)null });
        }));
        web.MapPost(AppRoutes + "backup", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            s.Save($"apps/{app}/backup", JsonNode.Parse(b.GetRawText())!.AsObject());
            return Done("保存しました。");
        }));
        web.MapGet(AppRoutes + "options", (HttpContext c, string app) => ForApp(c, app, _ =>
        {
            var d = s.Doc($"apps/{app}/options");
            return Results.Ok(new { useNotebookLm = d["useNotebookLm"] ?? false, noteCount = (int?)null, noteLimit = 0, saveTargets = d["saveTargets"] ?? new JsonArray(), useAiWorkspace = d["useAiWorkspace"] ?? false });
        }));
        web.MapPost(AppRoutes + "options", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            var d = JsonNode.Parse(b.GetRawText())!.AsObject();
            foreach (var t in (d["saveTargets"] as JsonArray ?? []).OfType<JsonObject>()) t["name"] ??= t["code"]?.DeepClone();
            s.Save($"apps/{app}/options", d);
            return Done("保存しました。");
        }));
        web.MapGet(AppRoutes + "token-usage", (HttpContext c, string app) => ForApp(c, app, _ =>
        {
            var now = DateTime.UtcNow;
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return Results.Ok(new
            {
                company = new
                {
                    includedPerMonth = 0, usedThisMonth = s.Usage.Where(u => u.App == app && u.AtUtc >= month).Sum(u => u.Tokens),
                    overageCap = s.Doc($"apps/{app}/token-company")["overageCap"], estimatedOverageYen = (decimal?)null,
                },
                users = s.Employees.Select(e => new
                {
                    userId = e.Id, email = e.Email, role = e.Role, today = s.TokensOf(e.Id, app, now.Date), thisMonth = s.TokensOf(e.Id, app, month),
                    total = s.TokensOf(e.Id, app, DateTime.MinValue), dailyLimit = e.App(app).Daily, monthlyLimit = e.App(app).Monthly,
                    totalLimit = e.App(app).Total, onLimit = e.App(app).OnLimit,
                }),
                usageAvailable = true,
            });
        }));
        web.MapPost(AppRoutes + "token-limits", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            if (s.ById(Id(b, "userId") ?? Guid.Empty) is not { } e) return Missing();
            var g = e.App(app);
            (g.Daily, g.Monthly, g.Total, g.OnLimit) = (Long(b, "dailyLimit"), Long(b, "monthlyLimit"), Long(b, "totalLimit"), Str(b, "onLimit") ?? g.OnLimit);
            return Done("保存しました。");
        }));
        web.MapPost(AppRoutes + "token-company", (HttpContext c, string app, JsonElement b) => ForApp(c, app, _ =>
        {
            s.Save($"apps/{app}/token-company", new JsonObject { ["overageCap"] = Long(b, "overageCap") });
            return Done("保存しました。");
        }));

        // ── AI：会社の決まり・覚えた事・要望 ──
        web.MapGet("api/v3/admin/company/resident-ai-prompt", (HttpContext c) => h.Admin(c, _ =>
        {
            var d = s.Doc("company/resident-ai-prompt");
            return Results.Ok(new { prompt = d["prompt"] ?? "", aiProvider = d["aiProvider"], updatedAtUtc = d["updatedAtUtc"], updatedBy = d["updatedBy"], prohibitions = d["prohibitions"] ?? new JsonArray() });
        }));
        web.MapPost("api/v3/admin/company/resident-ai-prompt", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            var d = JsonNode.Parse(b.GetRawText())!.AsObject();
            (d["updatedAtUtc"], d["updatedBy"]) = (Store.Now, me.Email);
            s.Save("company/resident-ai-prompt", d);
            return Done("保存しました。");
        }));
        web.MapGet("api/v3/admin/skills", (HttpContext c) => h.Admin(c, _ => Results.Ok(new
        {
            enabled = s.SkillsEnabled,
            items = s.Skills.Where(k => !k.Retired).Select(k => new { id = k.Id, scope = "company", text = k.Text, approvedBy = k.ApprovedBy, approvedAtUtc = k.ApprovedAtUtc.ToString("O"), usedCount = k.UsedCount }),
            companyCount = s.Skills.Count(k => !k.Retired), personalMax = 0,
        })));
        IResult WithSkill(HttpContext c, Guid id, Action<Skill> f) =>
            h.Admin(c, _ => s.Skills.FirstOrDefault(k => k.Id == id) is { } k ? Run(() => f(k)) : Refuse(404, "NOT_FOUND", "その覚えた事はありません。"));
        web.MapPost("api/v3/admin/skills/{id:guid}/retire", (HttpContext c, Guid id) => WithSkill(c, id, k => k.Retired = true));
        web.MapPost("api/v3/admin/skills/{id:guid}/edit", (HttpContext c, Guid id, JsonElement b) => WithSkill(c, id, k => k.Text = Str(b, "text") ?? k.Text));
        web.MapPost("api/v3/admin/skills/enabled", (HttpContext c, JsonElement b) => h.Admin(c, _ => Run(() => s.SkillsEnabled = Bool(b, "enabled") ?? s.SkillsEnabled)));
        web.MapGet("api/v3/admin/company/ai-requests", (HttpContext c) => h.Admin(c, _ => Results.Ok(new { items = s.AiRequests.Select(Item) })));
        // 採用すると会社の覚えた事になる。
        web.MapPost("api/v3/admin/company/ai-requests/{id}/{act:regex(^(adopt|decline)$)}", (HttpContext c, string id, string act) => h.Admin(c, me =>
        {
            if (s.AiRequests.FirstOrDefault(r => r.Id == id) is not { } r) return Refuse(404, "NOT_FOUND", "その要望はありません。");
            if (r.Status != "pending") return Refuse(409, "DECIDED", "もう返事をしています。");
            (r.Status, r.DecidedAtUtc) = (act == "adopt" ? "adopted" : "declined", Store.Now);
            if (act == "adopt") s.Skills.Add(new Skill { Text = r.Line, ApprovedBy = me.Email });
            return Done(act == "adopt" ? "採用しました。AI が覚えます。" : "見送りました。");
        }));

        // ── PC ──
        object Page(IEnumerable<Device> devices) => new
        {
            devices = devices.Where(d => s.ById(d.UserId) is not null).Select(d => new
            {
                deviceKey = d.Key, pcName = d.PcName, macAddress = d.Mac, windowsId = d.WindowsId, network = d.Network, userId = d.UserId, email = s.EmailOf(d.UserId),
                ownership = d.Ownership, usage = d.Usage, state = d.State, lastUserId = d.UserId, lastUserEmail = s.EmailOf(d.UserId),
                lastSeenAtUtc = d.LastSeenAtUtc?.ToString("O"), outside = s.Outside(IPAddress.TryParse(d.Network, out var ip) ? ip : null),
                updatedBy = d.UpdatedBy, updatedAtUtc = d.UpdatedAtUtc, approvedBy = d.ApprovedBy, approvedAtUtc = d.ApprovedAtUtc,
                presenceState = d.LastSeenAtUtc is null ? null : d.SignedOut ? "signedOut" : "online",
                minutesSinceContact = d.LastSeenAtUtc is { } seen ? (int?)(DateTime.UtcNow - seen).TotalMinutes : null, pmOpen = d.PmOpen, presenceVersion = d.Version,
            }),
            policies = s.Employees.Select(e => new { userId = e.Id, email = e.Email, maxDevices = e.MaxDevices, personalPcAllowed = e.PersonalPcAllowed }),
            defaultLimit = (int?)null, approvalRequired = s.Settings()["registeredPcOnly"]?.GetValue<bool>() != false,
        };
        web.MapGet("api/v3/admin/devices", (HttpContext c) => h.Admin(c, _ => Results.Ok(Page(s.Devices))));
        web.MapGet("api/v3/admin/devices/rows", (HttpContext c) => h.Admin(c, _ =>
            Results.Ok(Page(s.Devices.Where(d => c.Request.Query["key"].Contains(d.Key))))));
        web.MapPost("api/v3/admin/devices/approve", (HttpContext c, JsonElement b) => h.Admin(c, me => Results.Ok(new
        {
            results = Strings(b, "deviceKeys").Select(key => s.DeviceOf(key) is not { } d
                ? new { deviceKey = key, pcName = "", approved = false, code = "NOT_FOUND", message = "その PC はありません。" }
                : d.State != "Approved" && s.DevicesFull(d.UserId)
                ? new { deviceKey = key, pcName = d.PcName, approved = false, code = "DEVICE_LIMIT_REACHED", message = "この社員が使える PC の台数に来ています。" }
                : Run(() => s.Approve(d, me.Email), new { deviceKey = key, pcName = d.PcName, approved = true, code = "APPROVED", message = "承認しました。" })).ToList(),
        })));
        IResult WithDevice(HttpContext c, string key, Action<Device, Employee> f) => h.Admin(c, me => s.DeviceOf(key) is { } d
            ? Run(() => { f(d, me); (d.UpdatedBy, d.UpdatedAtUtc) = (me.Email, Store.Now); })
            : Refuse(404, "NOT_FOUND", "その PC はありません。"));
        web.MapPost("api/v3/admin/devices/{key}/stop", (HttpContext c, string key) => WithDevice(c, key, (d, _) => (d.State, d.Generation) = ("Stopped", d.Generation + 1)));
        web.MapPost("api/v3/admin/devices/{key}/kind", (HttpContext c, string key, JsonElement b) => WithDevice(c, key, (d, _) =>
            (d.Ownership, d.Usage) = (Str(b, "ownership") == "Personal" ? "Personal" : "Company", Str(b, "usage") == "Shared" ? "Shared" : "Dedicated")));
        web.MapPost("api/v3/admin/devices/policy", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            if (s.ById(Id(b, "userId") ?? Guid.Empty) is not { } e) return Missing();
            (e.MaxDevices, e.PersonalPcAllowed) = ((int?)Long(b, "maxDevices"), Bool(b, "personalPcAllowed") ?? e.PersonalPcAllowed);
            return Done("保存しました。");
        }));

        // ── 会社の設定 ──
        const string CompanyRoutes = "api/v3/admin/company/";
        web.MapGet(CompanyRoutes + "settings", (HttpContext c) => h.Admin(c, _ => Results.Ok(new
        {
            settings = s.Settings(),
            networks = s.Networks.Select(n => new { cidr = n.Cidr, active = true, updatedBy = n.By, updatedAtUtc = n.AtUtc }),
            personalPcUsers = s.Employees.Where(e => e.PersonalPcAllowed).Select(e => new { email = e.Email }),
            firstCodes = s.CompanyCodes.Select(k => new { codeId = k.Id, givenTo = k.GivenTo, state = k.Usable ? "Active" : k.State == "Active" ? "Expired" : k.State, expiresAtUtc = k.ExpiresAtUtc.ToString("O") }),
            windowOpen = s.WindowOpen,
        })));
        web.MapPost(CompanyRoutes + "settings", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            var d = JsonNode.Parse(b.GetRawText())!.AsObject();
            (d["updatedBy"], d["updatedAtUtc"]) = (me.Email, Store.Now);
            s.Save("company/settings", d);
            return Done("保存しました。");
        }));
        web.MapPost(CompanyRoutes + "networks", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            if (!IPNetwork.TryParse(Str(b, "cidr") ?? "", out var net)) return Refuse(400, "CIDR_INVALID", "回線の番号の書き方を確かめてください（例 192.0.2.0/24）。");
            s.Networks.RemoveAll(n => n.Cidr == net.ToString());
            if (Bool(b, "remove") != true) s.Networks.Add((net.ToString(), me.Email, Store.Now));
            return Done("保存しました。");
        }));
        web.MapGet(CompanyRoutes + "my-address", (HttpContext c) => h.Admin(c, _ =>
        {
            var ip = c.Connection.RemoteIpAddress is { IsIPv4MappedToIPv6: true } m ? m.MapToIPv4() : c.Connection.RemoteIpAddress;
            return Results.Ok(new { address = ip is null ? "" : $"{ip}/{(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128)}", outer = s.Outside(ip) == true });
        }));
        web.MapPost(CompanyRoutes + "first-code", (HttpContext c, JsonElement b) => h.Admin(c, _ =>
        {
            var k = new FirstCode { GivenTo = Str(b, "givenTo") ?? "" };
            s.CompanyCodes.Add(k);
            return Results.Ok(new { code = k.Value, codeId = k.Id, message = $"初回コードを出しました（{k.ExpiresAtUtc:yyyy-MM-dd HH:mm} UTC まで、1 回だけ使えます）。" });
        }));
        web.MapPost(CompanyRoutes + "first-code/{codeId}/revoke", (HttpContext c, string codeId) => h.Admin(c, _ =>
            s.CompanyCodes.FirstOrDefault(k => k.Id == codeId) is { } k ? Run(() => k.State = "Revoked") : Refuse(404, "NOT_FOUND", "そのコードはありません。")));
        web.MapPost(CompanyRoutes + "window/open", (HttpContext c) => h.Admin(c, _ =>
        {
            s.WindowOpenedAtUtc = DateTime.UtcNow;
            s.WindowUntilUtc = DateTime.UtcNow.AddMinutes(s.Settings()["windowMinutes"]?.GetValue<int>() ?? 30);
            s.WindowJoins.Clear();
            return Done("受付を開けました。");
        }));
        web.MapPost(CompanyRoutes + "window/close", (HttpContext c) => h.Admin(c, _ =>
        {
            s.WindowUntilUtc = null;
            return Results.Ok(new { devices = s.WindowJoins.Select(d => new { pcName = d.PcName, email = s.EmailOf(d.UserId) }) });
        }));

        // ── 自社情報 ──
        web.MapGet(CompanyRoutes + "profile", (HttpContext c) => h.Admin(c, _ =>
        {
            var p = s.Doc("company/profile");
            p["companyName"] ??= s.CompanyName;
            p["version"] ??= 0;
            p["updatedBy"] ??= "";
            p["updatedAtUtc"] ??= "";
            p["fromSignup"] = false;
            p["hasLogo"] = s.Docs.ContainsKey("company/logo");
            p["logoContentType"] = s.Doc("company/logo")["type"]?.DeepClone();
            var (memory, expertise) = (p["memory"]?.DeepClone() ?? new JsonArray(), p["expertise"]?.DeepClone() ?? new JsonArray());
            foreach (var k in new[] { "logo", "memory", "expertise" }) p.Remove(k);
            return Results.Ok(new { profile = p, industries = p["industry"] is { } i ? [i.ToString()] : Array.Empty<string>(), canEdit = true, memory, expertise });
        }));
        web.MapGet(CompanyRoutes + "profile/logo", (HttpContext c) => h.Admin(c, _ =>
        {
            var l = s.Doc("company/logo");
            return l["data"] is { } data ? Results.Bytes(Convert.FromBase64String(data.GetValue<string>()), l["type"]?.GetValue<string>() ?? "image/png") : Results.NotFound();
        }));
        web.MapPost(CompanyRoutes + "profile", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            if (string.IsNullOrWhiteSpace(Str(b, "companyName"))) return Refuse(400, "NAME_REQUIRED", "会社名を入れてください。");
            var p = JsonNode.Parse(b.GetRawText())!.AsObject();
            if (Str(b, "logo") is { Length: > 0 } logo)
            {
                try { Convert.FromBase64String(logo); }
                catch (FormatException) { return Refuse(400, "LOGO_INVALID", "ロゴの画像を読めませんでした。"); }
                s.Save("company/logo", new JsonObject { ["data"] = logo, ["type"] = Str(b, "logoContentType") ?? "image/png" });
            }
            (p["version"], p["updatedBy"], p["updatedAtUtc"]) = ((s.Doc("company/profile")["version"]?.GetValue<int>() ?? 0) + 1, me.Email, Store.Now);
            s.Save("company/profile", p);
            return Done("保存しました。");
        }));

        // PC の健康：ディスクの報告（api/v1/disk/report）から作る。ほかの出どころはここに無い。
        web.MapGet(CompanyRoutes + "health", (HttpContext c) => h.Admin(c, _ => Results.Ok(new
        {
            devices = s.DiskNotes.GroupBy(n => (n.Pc, n.Email)).Select(g => new
            {
                pcName = g.Key.Pc, email = g.Key.Email, receivedJst = g.Last().AtUtc.AddHours(9).ToString("yyyy/MM/dd HH:mm"),
                level = g.Last().Level, levelText = g.Last().Kind == "recovered" ? "空きが戻りました" : "ディスクの空きが少ない",
                problems = g.GroupBy(n => n.Target).Select(t => new { product = "disk", text = $"{t.Key} の空き {t.Last().FreeMb} MB（{t.Last().Kind}）", count = t.Count() }),
                weakIdentity = false, fromServer = true,
            }),
            noIdentityCheckText = (string?)null, weakIdentityText = (string?)null,
        })));

        // ── 更新の止め ──
        object Hold() => new { holding = s.Holding, generation = s.HoldGeneration, changedBy = s.HoldBy, changedAtUtc = s.HoldAtUtc, minimumClientReason = s.MinimumClientReason };
        object Check()
        {
            var version = s.File("ixvofen-project-management-setup.exe.version.txt") is { Length: > 0 } f && File.Exists(f) ? File.ReadLines(f).FirstOrDefault()?.Trim() : null;
            var live = s.Devices.Where(d => d.State == "Approved" && s.ById(d.UserId) is not null && !d.SignedOut && d.LastSeenAtUtc is not null).ToList();
            var open = live.Where(d => d.PmOpen == true && DateTime.UtcNow - d.LastSeenAtUtc < TimeSpan.FromMinutes(5)).ToList();
            return new
            {
                canUpdate = version is not null, reason = version is null ? "download フォルダーに新しい版がありません。" : null, releaseVersion = version, holding = s.Holding,
                summary = new
                {
                    pmOpenCount = open.Count, uncountableCount = live.Count(d => DateTime.UtcNow - d.LastSeenAtUtc >= TimeSpan.FromMinutes(5)),
                    unconfirmedPcs = open.Select(d => new { email = s.EmailOf(d.UserId), pcName = d.PcName, stateText = "プロジェクト管理を開いています", deviceKey = d.Key }),
                },
            };
        }
        web.MapGet(CompanyRoutes + "update-hold", (HttpContext c) => h.Admin(c, _ => Results.Ok(Hold())));
        web.MapGet(CompanyRoutes + "update-check", (HttpContext c) => h.Admin(c, _ => Results.Ok(Check())));
        web.MapPost(CompanyRoutes + "update-hold/stop", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            var check = JsonSerializer.SerializeToElement(Check(), JsonSerializerOptions.Web);
            if (!check.GetProperty("canUpdate").GetBoolean())
                return Results.Json(new { code = "UPDATE_NOT_AVAILABLE", reason = check.GetProperty("reason").GetString() }, statusCode: 409);
            if (Bool(b, "proceed") != true && check.GetProperty("summary").GetProperty("pmOpenCount").GetInt32() > 0) return Results.Json(check, statusCode: 409);
            (s.Holding, s.HoldGeneration, s.HoldBy, s.HoldAtUtc, s.MinimumClientReason) = (true, s.HoldGeneration + 1, me.Email, Store.Now, null);
            return Results.Ok(Hold());
        }));
        web.MapPost(CompanyRoutes + "update-hold/complete", (HttpContext c, JsonElement b) => h.Admin(c, me =>
        {
            (s.Holding, s.HoldGeneration, s.HoldBy, s.HoldAtUtc) = (false, s.HoldGeneration + 1, me.Email, Store.Now);
            s.MinimumClientReason = Bool(b, "keepMinimum") == true ? "いまの最低の版をそのまま保ちます。" : null;
            return Results.Ok(Hold());
        }));

        // 登録メール：管理者の会社コード・ID・パスワードで確かめ、控えるだけ。メールは送らない。
        Employee? Sender(JsonElement b) =>
            string.Equals(Str(b, "organizationCode"), s.CompanyCode, StringComparison.OrdinalIgnoreCase) && s.Find(Str(b, "adminIdentifier")) is { Admin: true, Active: true } a
            && a.Password == Str(b, "adminPassword") ? a : null;
        web.MapPost("api/v3/employee/login-notices", (JsonElement b) => h.Locked(() =>
        {
            if (Sender(b) is null) return Results.Json(new { allowed = false, code = "ADMIN_DENIED" }, statusCode: 401);
            if (s.Find(Str(b, "recipientEmail")) is null) return Results.Json(new { allowed = false, code = "RECIPIENT_UNKNOWN" }, statusCode: 404);
            var op = Str(b, "operationId") ?? "";
            if (!s.Notices.Any(n => n.OperationId == op))
                s.Notices.Add(new Notice(op, Str(b, "recipientEmail")!, Str(b, "recipientDisplayName") ?? "", Str(b, "bodySha256") ?? "", DateTime.UtcNow));
            return Results.Ok(new { allowed = true, code = "QUEUED" });
        }));
        web.MapPost("api/v3/employee/login-notices/{operationId}/send", (string operationId, JsonElement b) => h.Locked(() =>
        {
            if (Sender(b) is null) return Results.Json(new { allowed = false, code = "ADMIN_DENIED" }, statusCode: 401);
            if (s.Notices.FirstOrDefault(n => n.OperationId == operationId) is not { } n) return Results.Json(new { allowed = false, code = "NOT_QUEUED" }, statusCode: 404);
            n.RecordedAtUtc ??= DateTime.UtcNow;
            return Results.Ok(new { allowed = true, code = "RECORDED_NOT_SENT" });
        }));
    }

    static IResult Run(Action a) { a(); return Done("保存しました。"); }
    static T Run<T>(Action a, T result) { a(); return result; }
}
