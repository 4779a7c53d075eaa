/*
 * Turns contract kind, end date and days left into a notice line of text and colour, with separate
 * rules for administrators and staff. The line builders use no WPF state. Apply writes a line into
 * a TextBlock, mapping each level to a fixed colour, and hides the box when there is no line.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>ログイン中の契約残日数の表示行（管理者は日数もここで把握）。純粋ロジック→テスト対象。
/// 配色：期限情報なし=青・8日以上=橙・7日以内（期限切れ含む）=赤。</summary>
public static class ContractLine
{
    public sealed record Line(string Text, NoticeLevel Level);

    /// <summary>
    /// Accepts only an exact yyyy-MM-dd string and renders month/day without leading zeros followed
    /// by まで. Anything unparsable yields an empty string, which leaves an empty slot in the
    /// caller's text.
    /// </summary>
    static string Day(string end) => DateTime.TryParseExact(end, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var e) ? $"{e.Month}/{e.Day} まで" : "";

    public static Line? ForAdmin(string? kind, string? endDate, int? daysLeft)
    {
        if (kind is null) return null;
        // Any kind other than paid is labelled as a trial, not only trial itself.
        var label = kind == "paid" ? "本契約" : "お試し";
        if (daysLeft is null || endDate is null) return new Line("ご契約：" + label, NoticeLevel.Blue);
        if (daysLeft <= 0) return new Line($"ご契約：{label}（期限 {Day(endDate).Replace(" まで", "")} が過ぎました）", NoticeLevel.Red);
        // Example: daysLeft 8 gives Orange and 7 gives Red; 0 or a negative value was already
        // handled above as expired.
        return new Line($"ご契約：{label}（残り {daysLeft} 日・{Day(endDate)}）", daysLeft <= 7 ? NoticeLevel.Red : NoticeLevel.Orange);
    }

    static readonly Color LevelBlue = Color.FromRgb(0x0E, 0x31, 0x58);    // 期限注記の配色
    static readonly Color LevelOrange = Color.FromRgb(0xB4, 0x5A, 0x00);
    static readonly Color LevelRed = Color.FromRgb(0xB4, 0x23, 0x18);

    public static void Apply(TextBlock box, Line? line)
    {
        // The text is cleared as well, so a collapsed box holds no old notice.
        if (line is null) { box.Visibility = System.Windows.Visibility.Collapsed; box.Text = ""; return; }
        box.Text = line.Text;
        // Blue and any other level fall to the default arm, and each call creates a new brush.
        box.Foreground = new SolidColorBrush(line.Level switch
        {
            NoticeLevel.Red => LevelRed,
            NoticeLevel.Orange => LevelOrange,
            _ => LevelBlue,
        });
        box.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>スタッフ向けのお試し期限行：8日以上=橙/7日以内（期限切れ含む）=赤。
    /// null=非表示（お試し以外・期限情報なし）、例="お試し 残り 5 日（6/30 まで）"。</summary>
    public static Line? ForStaff(string? kind, string? endDate, int? daysLeft)
    {
        // Unlike the admin view, paid contracts and missing dates produce no staff line at all.
        if (kind != "trial" || daysLeft is null || endDate is null) return null;
        if (daysLeft <= 0) return new Line("お試しの期限が過ぎました。会社の管理者にご相談ください。", NoticeLevel.Red);
        return new Line($"お試し 残り {daysLeft} 日（{Day(endDate)}）", daysLeft <= 7 ? NoticeLevel.Red : NoticeLevel.Orange);
    }
}
