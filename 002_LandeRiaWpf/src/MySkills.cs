/*
 * Shows the user a read-only list of the skills the AI has learned for them, fetched from
 * api/v3/me/skills. LoadAsync deserializes the response into a MySkillsPage, or returns null on a
 * handled HTTP, cancellation or JSON failure. Summary turns that result into the heading sentence,
 * separating four cases: an unreachable server, a disabled feature, an empty list, and a count.
 * Build creates a scrolling window and fills it only when Loaded fires, adding one card per skill.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>本人が「今覚えているスキル」を見る。</summary>
/// <remarks>
/// 設計文書 §3 次「記憶・スキルの操作権は本人に持たせる」のうち、見る側。
/// 消す・直すは別の仕事（PIN・本人確認・監査が要る）。いまは見るだけ。
/// </remarks>
public sealed record MySkill(string Text, string ApprovedAtUtc, int UsedCount);

/// <summary>
/// Items can still come back null from JSON despite its type; both Summary and Build guard against
/// that. Build lists Items even when Enabled is false.
/// </summary>
public sealed record MySkillsPage(bool Enabled, IReadOnlyList<MySkill> Items);

/// <summary>覚えたスキルを画面に出す中身。</summary>
public static class MySkills
{
    /// <summary>
    /// Web defaults match camelCase JSON names such as approvedAtUtc and usedCount,
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>自分の分だけ。</summary>
    public static async Task<MySkillsPage?> LoadAsync(CancellationToken cancel)
    {
        try
        {
            using var http = ServerHttp.Create();
            using var response = await http.GetAsync("api/v3/me/skills", cancel);
            // A non-success status gives null, which Summary reports the same way as an
            // unreachable server.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<MySkillsPage>(Json, cancel)
                : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                                       or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>画面の上に出す文。</summary>
    public static string Summary(MySkillsPage? page)
    {
        // The checks run in order: null page, then Enabled, then empty or null Items, so a
        // disabled company gets the disabled sentence even if items came back.
        if (page is null) return "NWSサーバーにつながらないため、覚えたスキルを読めませんでした。つながってから、もう一度開いてください。";
        if (!page.Enabled) return "この会社では、AI がスキルを覚える機能を止めています。";
        if (page.Items is not { Count: > 0 }) return "まだ覚えたスキルはありません。AI の質問に「はい」と答えると、ここに並びます。";
        // For example, three items produce "あなたの分が 3 件あります。…".
        return $"あなたの分が {page.Items.Count} 件あります。消す・直す時は、会社の管理者にご依頼ください。";
    }

    public static void Open(Window owner) => Build(owner).ShowDialog();

    public static Window Build(Window owner)
    {
        var list = new StackPanel();
        // Holds a reading placeholder until Loaded replaces it with Summary's text.
        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = "読んでいます…"
        };

        var close = new Button
        {
            Content = "閉じる",
            MinWidth = 90,
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(new TextBlock
        {
            Text = "覚えたスキル", FontSize = 20, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        body.Children.Add(summary);
        body.Children.Add(list);
        body.Children.Add(close);

        // The window has a fixed 520 by 520 size, and the ScrollViewer lets a long list scroll
        // inside it.
        var w = new Window
        {
            Title = "覚えたスキル",
            Width = 520,
            Height = 520,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };

        close.Click += (_, _) => w.Close();
        Theme.Apply(w);
        Theme.Normal(close);

        // Loading starts after the window appears, so the dialog opens at once with the
        // placeholder.
        w.Loaded += async (_, _) =>
        {
            var page = await LoadAsync(CancellationToken.None);
            summary.Text = Summary(page);
            // A null page or null Items falls back to an empty array, so nothing is added on
            // failure.
            foreach (var s in page?.Items ?? Array.Empty<MySkill>())
            {
                // RoundtripKind keeps a trailing Z as UTC, so ToLocalTime converts correctly; a
                // string that fails to parse leaves the date blank instead of breaking the list.
                var date = DateTime.TryParse(s.ApprovedAtUtc, null,
                               DateTimeStyles.RoundtripKind, out var d)
                    ? d.ToLocalTime().ToString("yyyy-MM-dd") : "";
                // Each skill becomes a card holding its text and a grey line with the date and use
                // count.
                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                card.Children.Add(new TextBlock { Text = s.Text, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock
                {
                    Text = $"覚えた日 {date}　使われた回数 {s.UsedCount}",
                    FontSize = 11, Foreground = Brushes.DimGray
                });
                list.Children.Add(card);
            }
        };
        return w;
    }
}
