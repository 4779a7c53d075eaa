/*
 * Turns the server's company-bulk update check into a gray, orange or blue button state with fixed
 * Japanese text, and sends the stop signal when the user proceeds anyway. LoadAsync fetches the
 * check and hands the JSON to Parse, and Decide, SecondLines and CanProceed then read the
 * resulting Check. StopAsync posts the proceed flag and the acknowledged PCs. On a 409 it reuses
 * Parse for the server's re-derived state; on success it builds a HoldState from the body.
 * Network, cancellation and JSON failures become null results instead of exceptions, so callers
 * treat them as unknown.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// company-bulk の更新導線の意思決定。
/// <para>
/// 車線は画面に作らせず、 server の <c>/admin/company/update-check</c>
/// が「全ユーザーの最悪状態」だけを見て決めた値を受け取る。 色と文言はここに置く。
/// canUpdate=false は押せない、 canUpdate=true で未確認あり = オレンジ（要確認）、
/// 未確認なし = 青（全員ログアウト済み）。 2 段目の警告は文言を固定して作る。
/// </para>
/// </summary>
public static class UpdateDecision
{
    /// <summary>server の導出値を受けた、 上の段の見え方。</summary>
    public enum Color
    {
        /// <summary>押せない（状態を確かめられない / 更新できない状態）。</summary>
        Gray,
        /// <summary>押せる・要確認（未確認の PC がある）。</summary>
        Orange,
        /// <summary>押せる・全員がログアウト済み。</summary>
        Blue,
    }

    /// <summary>2 段目が名指しする、 まだログアウトを確かめられていない 1 台。</summary>
    public sealed record Unconfirmed(string Email, string PcName, string StateText, string DeviceKey = "");

    /// <summary>server が返す値のぜんぶ。</summary>
    public sealed record Check(
        bool CanUpdate,
        string? Reason,
        string? ReleaseVersion,
        int PmOpenCount,
        int UncountableCount,
        IReadOnlyList<Unconfirmed> UnconfirmedPcs,
        bool Holding);

    /// <summary>
    /// 止める合図の答え。
    /// <paramref name="Blocked"/> は 409 で <c>UPDATE_NOT_AVAILABLE</c> 以外の答え = server がもう一度導出した、 その時の状態。
    /// <paramref name="NotAvailableReason"/> は 409 <c>UPDATE_NOT_AVAILABLE</c> = 今は更新できない状態の理由。
    /// どれも届かない時は <c>State</c> も <c>Blocked</c> も null で、 「止まらなかったかも知れない」
    /// として扱う。 呼び出し側はこれを見てゲートを作り・畳む。
    /// </summary>
    public sealed record StopReply(UpdateHoldGate.HoldState? State, Check? Blocked, string? NotAvailableReason);

    /// <summary>
    /// 状態が確かめられなかった時の文言（unknown は押せない灰色）。
    /// 権限でもオフラインとも書かない。
    /// </summary>
    public const string UnknownNote = "NWSサーバーに今の様子を確かめられませんでした。つながってから、もう一度開いてください（確かめられない時は進めません）。";

    /// <summary>2 段目の題と本文（固定文面）。</summary>
    public const string SecondTitle = "まだログアウトを確かめられていない PC があります";
    /// <summary>
    /// Together with SecondTitle, these strings make up the fixed second-stage dialog: the warning,
    /// the proceed button and the cancel button.
    /// </summary>
    public const string LossWarning = "このまま更新すると、その PC で保存していない入力が失われることがあります。";
    public const string ProceedLabel = "それでも更新する";
    public const string CancelLabel = "やめる";

    /// <summary>server へ更新できるかを聞く経路。</summary>
    public const string CheckPath = "api/v3/admin/company/update-check";

    /// <summary>今は更新できない状態を表す答えの名。</summary>
    public const string NotAvailableCode = "UPDATE_NOT_AVAILABLE";

    /// <summary>ログアウトを確かめられていない状態を表す答えの名。</summary>
    public const string UnconfirmedCode = "UPDATE_UNCONFIRMED";

    /// <summary>
    /// server の答えを色・文言へ落とす。 答えが無い時は灰色、 canUpdate=false は server の reason を出す（無ければ既定文）。
    /// 未確認の PC が無ければ青、 あればオレンジ。
    /// </summary>
    public static (Color Color, string Text) Decide(Check? check)
    {
        // A null check is what LoadAsync returns on any failure, so an unreadable server state is
        // never shown as pressable.
        if (check is null)
        {
            return (Color.Gray, UnknownNote);
        }

        if (!check.CanUpdate)
        {
            // CanUpdate=false wins even when unconfirmed PCs are listed; a null or empty reason
            // falls back to the default sentence.
            return (Color.Gray, string.IsNullOrEmpty(check.Reason) ? "今は更新できません。" : check.Reason!);
        }

        // Blue needs both server permission and an empty list. A response with no unconfirmedPcs
        // array also parses to an empty list and lands here.
        if (check.UnconfirmedPcs.Count == 0)
        {
            return (Color.Blue, AllClearNote);
        }

        // The counts come from separate summary fields and are not derived from the list, so they
        // need not add up. For example, 3 PCs, pmOpenCount 2 and uncountableCount 1 appear exactly
        // as sent.
        return (Color.Orange, $"まだログアウトを確かめられていない PC が {check.UnconfirmedPcs.Count} 台あります（プロジェクト管理を開いている人 {check.PmOpenCount} 人・数えられない（古い版） {check.UncountableCount} 台）。押すと一覧を見てから進めます。");
    }

    /// <summary>青の時の文言（社員のプロジェクト管理を止める・だから更新できる）。</summary>
    public const string AllClearNote = "全員がログアウトしています。社員のプロジェクト管理を止めて、アップデートに進めます。";

    /// <summary>2 段目にいま並ぶ、 まだログアウトを確かめられていない PC（メールアドレス（PC 名）：状態文）。</summary>
    public static IReadOnlyList<string> SecondLines(Check check) => [.. check.UnconfirmedPcs
        .Select(u => $"{u.Email}（{u.PcName}）：{u.StateText}")];

    /// <summary>
    /// 2 段目で更新に進めるか（server が更新できると答え、 未確認の PC が 1 台以上ある時だけ）。
    /// </summary>
    public static bool CanProceed(Check? check) =>
        check is { CanUpdate: true, UnconfirmedPcs.Count: > 0 };

    /// <summary>server へ状態を聞く（サインイン済みの HttpClient）。 返らない時は null。</summary>
    public static async Task<Check?> LoadAsync(HttpClient http, CancellationToken cancellationToken)
    {
        try
        {
            // The path is relative, so the caller's HttpClient must carry a BaseAddress.
            using var response = await http.GetAsync(CheckPath, cancellationToken)
                .ConfigureAwait(false);
            // Only 200 is accepted; any other status, including other 2xx codes, is treated as
            // unknown.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            // A malformed body throws JsonException, which the filter below catches and turns into
            // null.
            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return Parse(doc.RootElement);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException)
        {
            // 読めなかった時は null（unknown）で返す。 権限では潰さない。
            return null;
        }
    }

    /// <summary>
    /// check レスポンス本体（StopAsync の 409 が同じ形で返すものも含む）
    /// <c>{ canUpdate, reason, releaseVersion, holding, summary: { pmOpenCount, uncountableCount, unconfirmedPcs[] } }</c>
    /// を読む。 summary が無い時は本体から読み、 canUpdate が無い時は更新可として読む。
    /// </summary>
    public static Check Parse(JsonElement root)
    {
        // Accepts both shapes: summary fields nested under "summary", or flat on the root.
        var summary = root.TryGetProperty("summary", out var s) ? s : root;
        var pcs = new List<Unconfirmed>();
        // A missing or non-array value leaves the list empty instead of failing.
        if (summary.TryGetProperty("unconfirmedPcs", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in arr.EnumerateArray())
            {
                // deviceKey は同じ人のもう 1 台を区別する鍵。 無い返事は空。
                pcs.Add(new Unconfirmed(
                    Str(p, "email"),
                    Str(p, "pcName"),
                    Str(p, "stateText"),
                    Str(p, "deviceKey")));
            }
        }

        // CanUpdate is false only for a literal JSON false. A missing value, null, a string or a
        // number all read as true.
        return new Check(
            CanUpdate: !(root.TryGetProperty("canUpdate", out var cu) && cu.ValueKind == JsonValueKind.False),
            Reason: root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null,
            ReleaseVersion: root.TryGetProperty("releaseVersion", out var rv) && rv.ValueKind == JsonValueKind.String ? rv.GetString() : null,
            PmOpenCount: Int(summary, "pmOpenCount"),
            UncountableCount: Int(summary, "uncountableCount"),
            UnconfirmedPcs: pcs,
            Holding: root.TryGetProperty("holding", out var holding) && holding.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// A missing, null or non-string value becomes "", so the record fields are never null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A missing, non-numeric or out-of-range value becomes 0. For example, 3000000000 fails
    /// TryGetInt32 and reads as 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// Web defaults give camelCase property naming for the anonymous request body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 「それでも更新する」の押下時に server へ止め合図を出す。 止められない状態（409 UPDATE_NOT_AVAILABLE）は
    /// 返事で分かる。 答えが怪しい時は <c>State</c> / <c>Blocked</c> が null で返す
    /// （= ゲートを作らない = 止まらなかったかも知れない）。 <paramref name="http"/> は呼び出し側のを使う。
    /// <para>
    /// <paramref name="acknowledged"/> は 2 段目で確かめた一覧（無ければ空）。
    /// </para>
    /// </summary>
    public static async Task<StopReply> StopAsync(
        HttpClient http, bool proceed, IReadOnlyList<Unconfirmed> acknowledged, CancellationToken cancellationToken)
    {
        try
        {
            // A null acknowledged list is sent as an empty array. deviceKey is included so the
            // server can tell one person's two PCs apart.
            var body = new
            {
                proceed,
                acknowledged = (acknowledged ?? []).Select(a => new
                {
                    email = a.Email,
                    pcName = a.PcName,
                    deviceKey = a.DeviceKey,
                }).ToList()
            };
            // The body is typed as object, so the serializer writes the anonymous type's runtime
            // members.
            using var response = await http.PostAsJsonAsync<object>("api/v3/admin/company/update-hold/stop", body, Json, cancellationToken)
                .ConfigureAwait(false);
            // The body is read before the status check because both the 409 branch and the success
            // branch parse it.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                using var doc = JsonDocument.Parse(text);
                // If "code" is present but not a string, GetString throws
                // InvalidOperationException, which the catch turns into an all-null reply.
                var code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                if (code == NotAvailableCode)
                {
                    var reason = doc.RootElement.TryGetProperty("reason", out var rsn)
                        ? rsn.GetString() ?? "今は更新できません。" : "今は更新できません。";
                    // Neither State nor Blocked is set, so the caller builds no gate and shows
                    // this reason.
                    return new StopReply(null, null, reason);
                }

                // Any other 409 code, such as UPDATE_UNCONFIRMED, carries a check-shaped body that
                // goes through Parse into Blocked.
                return new StopReply(null, Parse(doc.RootElement), null);
            }

            if (!response.IsSuccessStatusCode)
            {
                // Other failure statuses give an all-null reply, meaning the stop may not have
                // taken effect.
                return new StopReply(null, null, null);
            }

            using var ok = JsonDocument.Parse(text);
            var o = ok.RootElement;
            // A missing or non-integer generation becomes 0. A non-string changedBy or
            // changedAtUtc throws and ends in the all-null reply. The last HoldState argument is
            // always null here.
            var state = new UpdateHoldGate.HoldState(
                o.TryGetProperty("holding", out var h) && h.ValueKind == JsonValueKind.True,
                o.TryGetProperty("generation", out var gen) && gen.TryGetInt64(out var g) ? g : 0,
                o.TryGetProperty("changedBy", out var by) ? by.GetString() : null,
                o.TryGetProperty("changedAtUtc", out var at) ? at.GetString() : null,
                null);
            return new StopReply(state, null, null);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException)
        {
            // Failures are swallowed into the same all-null reply, so the caller never gets an
            // exception from this method.
            return new StopReply(null, null, null);
        }
    }
}
