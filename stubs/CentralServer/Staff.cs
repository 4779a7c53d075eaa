// スタンドイン：中央サーバー（NWSサーバー）の代わり。本物のサーバーではない。
// 社員本人の口（api/v3/me/*）と、質問・不具合の受け付け（api/v3/improvements）。
using System.Text.Json;
using LandeRia;
using static CentralServer.Http;

namespace CentralServer;

public static class Staff
{
    public static void Map(WebApplication web, Http h)
    {
        var s = h.Store;

        // 自分の AI の使用量（AI への問いで記録した量）。
        web.MapGet("api/v3/me/token-usage", (HttpContext c) => h.Me(c, (_, e) =>
        {
            var now = DateTime.UtcNow;
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return Results.Ok(new
            {
                today = s.TokensOf(e.Id, null, now.Date), thisMonth = s.TokensOf(e.Id, null, month), total = s.TokensOf(e.Id, null, DateTime.MinValue),
                apps = e.AppCodes.Select(a => new
                {
                    appCode = a, today = s.TokensOf(e.Id, a, now.Date), thisMonth = s.TokensOf(e.Id, a, month), total = s.TokensOf(e.Id, a, DateTime.MinValue),
                    dailyLimit = e.App(a).Daily, monthlyLimit = e.App(a).Monthly,
                }),
            });
        }));

        // 自分の AI への決まり。管理者が書き換えたら adminEdited に本人への案内（本人が保存すると無くなる）。
        web.MapGet("api/v3/me/ai-prompt", (HttpContext c) => h.Me(c, (_, e) => Results.Ok(new { prompt = e.Prompt, adminEdited = e.PromptNote })));
        web.MapPost("api/v3/me/ai-prompt", (HttpContext c, JsonElement b) => h.Me(c, (_, e) =>
        {
            (e.Prompt, e.PromptNote) = (Str(b, "prompt") ?? "", null);
            return Done("保存しました。");
        }));

        // 自分に効く覚えた事（会社の覚えた事は、採用した AI への要望から）。
        web.MapGet("api/v3/me/skills", (HttpContext c) => h.Me(c, (_, _) => Results.Ok(new
        {
            enabled = s.SkillsEnabled,
            items = s.Skills.Where(k => !k.Retired).Select(k => new { text = k.Text, approvedAtUtc = k.ApprovedAtUtc.ToString("O"), usedCount = k.UsedCount }),
        })));

        // AI に勉強してほしい事。同じ op は一度だけ。
        web.MapGet("api/v3/me/ai-requests", (HttpContext c) => h.Me(c, (_, e) =>
            Results.Ok(new { items = s.AiRequests.Where(r => r.UserId == e.Id).Select(Admin.Item) })));
        web.MapPost("api/v3/me/ai-requests", (HttpContext c, JsonElement b) => h.Me(c, (_, e) =>
        {
            var line = (Str(b, "line") ?? "").Trim();
            if (line.Length == 0) return Refuse(400, "EMPTY", "書いてから出してください。");
            var op = Str(b, "op") ?? "";
            if (op.Length == 0 || !s.AiRequests.Any(r => r.Op == op))
                s.AiRequests.Add(new AiRequest { UserId = e.Id, Line = line, RequestedBy = e.Email, Op = op });
            return Done("出しました。管理者が採用すると、AI が覚えます。");
        }));

        // 自分のパスワードを変える。今のパスワードが違う時と、PasswordRule に合わない時は断る。
        web.MapPost("api/v3/me/password", (HttpContext c, JsonElement b) => h.Me(c, (_, e) =>
        {
            if (e.Password != Str(b, "currentPassword")) return Refuse(400, "CURRENT_PASSWORD_WRONG", "今のパスワードが違います。");
            var fresh = Str(b, "newPassword") ?? "";
            if (PasswordRule.調べる(fresh, e.Email, e.Admin ? UserRole.Admin : UserRole.User) is { Count: > 0 } problems)
                return Refuse(400, "PASSWORD_RULE", string.Join("\n", problems));
            e.Password = fresh;
            return Done("パスワードを変えました。");
        }));

        // 質問・不具合。デスクトップも PC 診断も同じ形（bodyText…、本文の sessionHandle）で送る。
        // どちらのクライアントも読める答え（200 と message、allowed・code）を返す。
        web.MapPost("api/v3/improvements", (HttpContext c, JsonElement b) => h.Locked(() =>
        {
            var x = s.Live(Str(b, "sessionHandle") ?? Bearer(c));
            if (x is null || Id(b, "userId") is { } u && u != x.UserId)
                return Refuse(403, "SESSION_DENIED", "ログインを確かめられませんでした。");
            var text = (Str(b, "bodyText") ?? "").Trim();
            if (text.Length is 0 or > 4000) return Refuse(400, "INVALID_REQUEST", "内容が空か、長すぎます。");
            var op = Str(b, "operationId") ?? "";
            var row = s.Questions.FirstOrDefault(q => op.Length > 0 && q.OperationId == op && q.UserId == x.UserId);
            if (row is null)
                s.Questions.Add(row = new QuestionRow(Guid.NewGuid(), x.UserId, Str(b, "productId") ?? "",
                    Str(b, "windowCaption") ?? "", Str(b, "brilevioStatus") ?? "",
                    DateTime.TryParse(Str(b, "userOccurredAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at.ToUniversalTime() : DateTime.UtcNow,
                    Str(b, "category") ?? "質問", text, op));
            return Results.Ok(new { allowed = true, code = "ACCEPTED", improvementId = row.Id, message = "受け付けました（スタンドインの NWSサーバーが控えました）。" });
        }));

        // 自分が出した質問と返事。
        web.MapPost("api/v3/improvements/own/search", (HttpContext c, JsonElement b) => h.Me(c, (_, e) => Results.Ok(
            s.Questions.Where(q => q.UserId == e.Id && (Str(b, "productId") is not { } p || q.Product == p)).OrderByDescending(q => q.AtUtc)
                .Select(q => new
                {
                    improvementId = q.Id, screenName = q.ScreenName, screenId = q.ScreenId, occurredAtUtc = q.AtUtc,
                    category = q.Category, body = q.Body, status = "Received", adminReply = "",
                }))));
    }
}
