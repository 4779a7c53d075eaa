/*
 * Shows a modal yes/no confirmation built entirely in code and returns true only when the yes
 * button was clicked. Show first defers to the Override hook when one is set. Otherwise it drops
 * an owner that is no longer visible and hands off to ShowImpl. ShowImpl assembles a header, the
 * body lines, an optional red note and the button row, then blocks in ShowDialog. BringToFront is
 * public and only prepares a window to be topmost and activated; it does not show it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>操作の確認ダイアログ（OKを避ける・赤い注記・ロゴ付き）。</summary>
public static class ConfirmDialog
{
    /// <summary>テスト差し替え（既定null＝実ウィンドウ。テストはWindow.Showすらしない）。</summary>
    public static Func<Window?, string, IReadOnlyList<string>, string, string, string, bool>? Override { get; set; }

    /// <summary>linesは「何が起こるのか」普通の文。redは赤。yes/noは動詞（OKは使わない）。
    /// accent＝本文行をこの色の太字で描く（消す(red)とは別）。</summary>
    public static bool Show(Window? owner, string title, IReadOnlyList<string> lines,
        string red, string yes, string no, Brush? accent = null, bool backIsDefault = false) // noはnullあり＝1ボタン確認
    {
        // When the hook is set no window is created at all, and the hook receives neither accent
        // nor backIsDefault.
        if (Override is not null) return Override(owner, title, lines, red, yes, no);
        if (owner is not null && !owner.IsVisible) owner = null;   // 変化で閉じていくオーナーへモーダルを結ばない
        return ShowImpl(owner, title, lines, red, yes, no, accent, backIsDefault);
    }
    static bool ShowImpl(Window? owner, string title, IReadOnlyList<string> lines,
        string red, string yes, string? no, Brush? accent, bool backIsDefault)
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var logo = new Image { Height = 22, VerticalAlignment = VerticalAlignment.Center, Tag = "IXVOFEN-LOGO", Source = BrilevioDialog.Logo() }; // サブアプリ確認ダイアログもブランド同一
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        AutomationProperties.SetAutomationId(logo, "CONFIRM-LOGO");
        head.Children.Add(logo);
        head.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                                          Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(head);
        foreach (var line in lines)
            panel.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 15, // 長文でも見切れないよう折り返す
                                               Foreground = accent ?? SystemColors.ControlTextBrush,
                                               FontWeight = accent is null ? FontWeights.Normal : FontWeights.Bold,
                                               Margin = new Thickness(0, 0, 0, 6) });
        // A null, empty or whitespace-only red note adds no row, so no gap is reserved for it.
        if (!string.IsNullOrWhiteSpace(red))
            panel.Children.Add(new TextBlock { Text = red, TextWrapping = TextWrapping.Wrap, FontSize = 15,
                                               FontWeight = FontWeights.Bold, Foreground = Brushes.Firebrick,
                                               Margin = new Thickness(0, 6, 0, 6) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                   Margin = new Thickness(0, 12, 0, 0) };
        // The button handlers capture this value. It stays false when the window is closed by the
        // back button, Esc or the title-bar close box, so every way out except the yes button
        // means no.
        var answer = false;
        // Without an owner the dialog centres on screen and gets its own taskbar entry. With an
        // owner it centres on the owner and stays off the taskbar.
        var w = new Window { Title = title, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight,
                             MaxWidth = 560, ResizeMode = ResizeMode.NoResize, // 1024幅でも見切れない上限
                             WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                             ShowInTaskbar = owner is null, Tag = "IXVOFEN-DIALOG" };
        // Uses the primary style when the application defines it and falls back to the plain
        // style. If Theme finds neither, the button keeps the default WPF look.
        Button answerButton = new() { Content = yes, MinWidth = 120, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0),
                                       Style = Theme("BrilevioButtonPrimary") ?? Theme("BrilevioButton") };
        AutomationProperties.SetAutomationId(answerButton, "CONFIRM-YES");
        answerButton.Click += (_, _) => { answer = true; w.Close(); };
        row.Children.Add(answerButton); // 呼応する動詞ボタン（OKは使わない）
        // When no is null only the yes button is shown, and closing the window is then the only
        // way to answer false.
        if (no is not null)
        {
            // IsCancel lets Esc close the dialog through this button. IsDefault is set only on
            // request, so Enter does not pick it otherwise.
            var back = new Button { Content = no, MinWidth = 100, Padding = new Thickness(12, 6, 12, 6), Style = Theme("BrilevioButton"), IsCancel = true, IsDefault = backIsDefault };
            AutomationProperties.SetAutomationId(back, "CONFIRM-NO"); // 選択肢の固定名
            back.Click += (_, _) => w.Close();
            row.Children.Add(back);
            if (backIsDefault) w.Loaded += (_, _) => back.Focus(); // 危険動作は「戻る」を既定に（Enter連打ミスで消さない）
        }
        panel.Children.Add(row);
        // BringToFront must run before ShowDialog, or its Loaded handler would be attached after
        // the event had fired. ShowDialog blocks until Close, and answer then holds the result.
        w.Content = panel; BringToFront(w); w.ShowDialog();
        return answer;
    }
    public static void BringToFront(Window w) // 最大化全画面の親の背後に潜って「固まったように見える」対策
    {
        // Topmost stays set for the window's whole life. Activation is deferred to Loaded so that
        // it happens once the window is on screen.
        w.Topmost = true;
        w.Loaded += (_, _) => { w.Activate(); w.Focus(); };
    }
    /// <summary>
    /// Returns null when there is no current Application, the key is missing or the resource is not
    /// a Style.
    /// </summary>
    static Style? Theme(string key) => Application.Current?.TryFindResource(key) as Style;
}
