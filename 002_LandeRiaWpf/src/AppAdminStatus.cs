/*
 * Builds the rows of lamps for the admin status screen, each a StatusItem with a name, a value, a
 * colour and a detail text, from values the caller has already gathered. A nullable bool or a null
 * value means "could not be checked" and is shown as 調査中 with StatusColor.Unknown. The detail text
 * that Health writes is read again later: HealthBroken looks for its exact wording, and WithAiLine
 * adds one more line to it. IsRed checks whether any row in a list is StatusColor.Bad.
 */
namespace LandeRia.Wpf;

/// <summary>
/// IXVOFEN 管理のトップ画面に並べるランプ行を組み立てる（純粋計算）。
/// </summary>
/// <remarks>
/// ネットワークとファイルを触る組み立ては呼び出し側でしてから、値だけをここに渡す。
/// </remarks>
public static class AppAdminStatus
{
    /// <summary>理由が渡されなかったときに出す、確かめられなかった理由。</summary>
    public const string UnknownReason = "NWSサーバーにつながっていないため、確かめられませんでした。";

    /// <summary>分からない項目の表記。</summary>
    public const string 調査中 = "調査中";

    /// <summary>
    /// 期限のお知らせがないときの契約の詳細。
    /// </summary>
    public const string ContractDefaultDetail = "期限とプランの事は、ai-support@helpdesk.example へお問い合わせください。";

    /// <summary>未契約のときの知らせ。</summary>
    public const string NotContractedDetail = "このアプリのご契約が見つかりません。製品ページからお申し込みいただくか、ai-support@helpdesk.example へお問い合わせください。";

    /// <summary>
    /// バックアップ先の空きが足りないときの表示。
    /// </summary>
    public const string BackupNoSpace = "空きなし";

    /// <summary>バックアップが古いときの表示。</summary>
    public const string BackupStale = "7 日以上なし";

    /// <summary>バックアップの鮮度の閾値（日）。</summary>
    public const int BackupStaleDays = 7;

    /// <summary>動作のランプ。</summary>
    /// <remarks><c>null</c> は調査中として扱う。</remarks>
    public static StatusItem Health(
        bool? 書けるか, bool? つながるか,
        DateTime? 最後のバックアップ, string 分からない理由 = "",
        bool バックアップ設定済み = false)
    {
        // These two lines are always present, and 印 turns true, false and null into はい, いいえ and
        // 調査中. HealthBroken searches for these exact prefixes followed by いいえ, so changing this
        // wording silently breaks that check.
        var lines = new List<string>
        {
            $"① IXVOFEN フォルダーに書ける：{印(書けるか)}",
            $"② NWSサーバーにつながる：{印(つながるか)}",
        };
        // A fix-it hint is added only for a definite false; a null (unchecked) value gets no hint.
        if (書けるか == false)
        {
            lines.Add("直し方：IXVOFEN 設定で、IXVOFEN のデータを保管する場所（データの保存領域）を確かめてください。");
        }
        if (つながるか == false)
        {
            lines.Add("直し方：ネットワークを確かめて、この画面を開き直してください。");
        }
        // When either check is unknown, a blank line separates an extra section that names each
        // unknown item joined by ・. An empty 分からない理由 falls back to UnknownReason.
        if (書けるか is null || つながるか is null)
        {
            var 分からない = new List<string>();
            if (書けるか is null)
            {
                分からない.Add("① IXVOFEN フォルダーに書けるか");
            }
            if (つながるか is null)
            {
                分からない.Add("② NWSサーバーにつながるか");
            }
            lines.Add("");
            lines.Add($"調査中のもの：{string.Join("・", 分からない)}");
            lines.Add($"理由：{(分からない理由.Length > 0 ? 分からない理由 : UnknownReason)}");
            lines.Add("つながってから、この画面をもう一度開いてください。");
        }
        var detail = string.Join("\n", lines);
        // False outranks null. For example, 書けるか=false with つながるか=null gives 異常/Bad, and the
        // detail still holds both the hint and the unknown section. Only two true values reach 正常.
        if (書けるか == false || つながるか == false)
        {
            return new StatusItem("動作の状態", "異常", StatusColor.Bad, detail);
        }
        if (書けるか is null || つながるか is null)
        {
            return new StatusItem("動作の状態", 調査中, StatusColor.Unknown, detail);
        }
        return new StatusItem("動作の状態", "正常", StatusColor.Ok, detail);
    }

    /// <summary>見せるとおりの文字にする。</summary>
    private static string 印(bool? 値) => 値 is true ? "はい" : 値 is false ? "いいえ" : 調査中;

    /// <summary>この詳細の行は異常か。</summary>
    public static bool HealthBroken(string detail) =>
        detail.Contains("① IXVOFEN フォルダーに書ける：いいえ")
        || detail.Contains("② NWSサーバーにつながる：いいえ");

    /// <summary>動作のランプの詳細に AI の行を足したもの。</summary>
    /// <remarks>
    /// ③ の行があればその直後に、なければ末尾に差し込む。
    /// </remarks>
    public static StatusItem WithAiLine(StatusItem health, string aiLine)
    {
        // The split on '\n' matches the join used in Health. Health's own lines are marked only ①
        // and ②, so its output has no ③ line and the AI line is appended at the end.
        var lines = health.Detail.Split('\n').ToList();
        var 位置 = lines.FindIndex(x => x.StartsWith("③"));
        lines.Insert(位置 < 0 ? lines.Count : 位置 + 1, aiLine);
        // The with-expression returns a new record, and the passed item keeps its old Detail.
        return health with { Detail = string.Join("\n", lines) };
    }

    /// <summary>
    /// 契約のランプ。契約の有無が分からないときは調査中。
    /// </summary>
    public static StatusItem ContractOf(bool? 契約がある, string 期限の知らせ, string 分からない理由)
    {
        // The checks run in this order: not contracted, then unknown, then expiry notice, then the
        // default. A null 契約がある gives Unknown, with the reason or UnknownReason followed by a
        // contact sentence.
        if (契約がある == false)
        {
            return new("契約の状態", "未契約", StatusColor.Bad, NotContractedDetail);
        }
        if (契約がある is null)
        {
            return new(
                "契約の状態",
                調査中,
                StatusColor.Unknown,
                (分からない理由.Length > 0 ? 分からない理由 : UnknownReason) + 
                " ai-support@helpdesk.example へお問い合わせください。");
        }
        // Any non-empty notice makes the row Bad, whether it reads as expired (it contains 過ぎました)
        // or only as a warning (the value is still 契約中). A null or empty notice falls through to
        // the Ok default.
        if (期限の知らせ is { Length: > 0 })
        {
            return new("契約の状態", 期限の知らせ.Contains("過ぎました") ? "期限切れ" : "契約中", StatusColor.Bad, 期限の知らせ);
        }
        return new("契約の状態", "契約中", StatusColor.Ok, ContractDefaultDetail);
    }

    /// <summary>
    /// 会社全体の AI 使用量（今月）。使用量を引けなかった間（<c>null</c>）は調査中。
    /// </summary>
    public static StatusItem Token(TokenCompanyUsage? 今月, string 分からない理由)
    {
        // A null usage shows the given reason as it is, with no UnknownReason fallback.
        if (今月 is null)
        {
            return new StatusItem(
                "会社全体の AI 使用量（今月）", 調査中, StatusColor.Unknown, 分からない理由);
        }
        // An included amount of zero or less means no limit is set, so only the used count is
        // shown and the row is Ok.
        if (今月.IncludedPerMonth <= 0)
        {
            return new StatusItem(
                "会社全体の AI 使用量（今月）",
                $"{今月.UsedThisMonth:N0}",
                StatusColor.Ok,
                "基本料金に含まれる量は、まだ決まっていません。");
        }
        var 使った = $"{今月.UsedThisMonth:N0} ／ {今月.IncludedPerMonth:N0}";
        // Only strictly more than the included amount is Bad; usage exactly equal to the limit
        // stays Ok.
        if (今月.IncludedPerMonth > 0 && 今月.UsedThisMonth > 今月.IncludedPerMonth)
        {
            return new StatusItem(
                "会社全体の AI 使用量（今月）",
                使った,
                StatusColor.Bad,
                "基本料金に含まれる量を超えています。「AI の使用量と上限」で上限を確かめてください。");
        }
        // The 80% threshold uses integer arithmetic. With 1,000 included, a usage of 800 gives
        // 8000 >= 8000, so the warning is shown; 799 gives 7990 and no warning. The colour stays
        // Ok either way.
        var 間もなく = 今月.IncludedPerMonth > 0 && 今月.UsedThisMonth * 10 >= 今月.IncludedPerMonth * 8
            ? "もうすぐ上限です。"
            : "";
        return new StatusItem(
            "会社全体の AI 使用量（今月）", 使った, StatusColor.Ok, $"{間もなく}残り {今月.RemainingIncluded:N0}");
    }

    /// <summary>
    /// バックアップの状態。
    /// </summary>
    public static StatusItem Backup(
        DateTime? 最後にとった日時,
        bool 設定済み = false,
        long? 先の空き = null,
        DateTime? 今 = null)
    {
        // Not configured is tested first, so a row with no backup and no setting never reaches the
        // space check.
        if (最後にとった日時 is null && !設定済み)
        {
            return new StatusItem(
                "バックアップの状態", "未設定", StatusColor.Bad, "「IXVOFEN 設定」の右の「バックアップ先」で決めてください。");
        }

        // A known free-space value below 10,000,000,000 wins over freshness, so even a recent
        // backup shows 空きなし. A null free space skips this check.
        if (先の空き is { } 空 && 空 < 10_000_000_000L)
        {
            return new StatusItem(
                "バックアップの状態",
                BackupNoSpace,
                StatusColor.Bad,
                $"バックアップ先の空き容量がありません（残り {DiskWatch.GbText(空)}）。要らないファイルを移すか、ディスクを足してください。");
        }
        // Configured but never run counts as Ok, not as stale.
        if (最後にとった日時 is null)
        {
            return new StatusItem(
                "バックアップの状態",
                "設定あり",
                StatusColor.Ok,
                "まだ 1 回もとっていません。決めた曜日と時間にとります。");
        }
        // 今 lets the caller fix the clock; otherwise local DateTime.Now is used. The test is >=,
        // so a backup taken exactly 7 days before 今 already counts as stale.
        var 今日 = 今 ?? DateTime.Now;
        if (今日 - 最後にとった日時.Value >= TimeSpan.FromDays(BackupStaleDays))
        {
            return new StatusItem(
                "バックアップの状態",
                BackupStale,
                StatusColor.Bad,
                $"最後にとった日時：{最後にとった日時:yyyy-MM-dd HH:mm}。{BackupStaleDays} 日以上、バックアップが取れていません。管理者の PC でプロジェクト管理を開くと取ります。");
        }
        // A fresh backup with enough space is Ok, and its detail adds the advice sentence.
        return new StatusItem(
            "バックアップの状態",
            "設定あり",
            StatusColor.Ok,
            $"最後にとった日時：{最後にとった日時:yyyy-MM-dd HH:mm}。{BackupStrongAdvice}");
    }

    /// <summary>バックアップ先についての助言の一文。</summary>
    private const string BackupStrongAdvice = "バックアップは、運用中のデータの保存領域とは別のハードディスク（別の機器）に保存することを、強くお勧めします。";

    /// <summary>契約のランプ（種類と残り日数から）。</summary>
    /// <remarks>
    /// 残りが <c>7</c> 日以内なら注意、期限切れなら赤にする。
    /// </remarks>
    public static StatusItem Contract(string 種類, int? 残り日数)
    {
        // Only the exact text 期限切れ makes the row Bad; any other 種類 goes by the remaining days.
        if (種類 == "期限切れ")
        {
            return new StatusItem(
                "契約の状態", "期限切れ", StatusColor.Bad, "契約の期限が切れています。ai-support@helpdesk.example へお問い合わせください。");
        }
        if (残り日数 is { } 日数)
        {
            // Seven days or fewer, including zero or negative counts, is Warn with a note. For
            // example, 7 gives Warn and 8 gives Ok with an empty detail.
            return new StatusItem(
                "契約の状態",
                $"{種類}（残り {日数} 日）",
                日数 <= 7 ? StatusColor.Warn : StatusColor.Ok,
                日数 <= 7 ? "あと 7 日以内に切れます。" : "");
        }
        // With no day count, 種類 is shown as it is and the row is Ok.
        return new StatusItem("契約の状態", 種類, StatusColor.Ok, "");
    }

    /// <summary>
    /// まだアプリを割り当てていない社員がいるときの注意。いなければ <c>null</c>。
    /// </summary>
    public static StatusItem? WithoutAnyApp(int 人数)
    {
        // Zero or a negative count returns null, so the caller leaves the row out.
        if (人数 > 0)
        {
            return new StatusItem(
                "まだ使えない人", $"{人数} 人", StatusColor.Bad, "この社員は IXVOFEN には入れますが、アプリはまだ使えません。［このアプリを使う社員を選ぶ］で「使う」に印を付けてください。");
        }
        return null;
    }

    /// <summary>
    /// 赤のランプが一つでもあるか。
    /// </summary>
    public static bool IsRed(IEnumerable<StatusItem> items) => items.Any(x => x is { Color: StatusColor.Bad });
}
