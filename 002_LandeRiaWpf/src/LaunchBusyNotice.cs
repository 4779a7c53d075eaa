/*
 * Shows a brief notice when a button is pressed while another app is still opening. It floats on
 * top without taking focus and closes itself after ShowFor. At most one notice is kept in current:
 * a new Show closes the previous notice before opening its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// <summary>
/// 別のアプリを開いている間にボタンを押した人に出す短い知らせ窓（押しても無反応に見えないように）。
/// 前面に出すが焦点は奪わず、少し経つと自分で閉じる。
/// </summary>
public static class LaunchBusyNotice
{
    /// <summary>既定の返事の文</summary>
    public const string Text = "いま別のアプリを開いています。開かない時は、少し待ってから、もう一度押してください。";

    /// <summary>同じアプリを開いている間の返事の文</summary>
    public static string SameAppText(string appName) =>
        appName + "を開いています。そのままお待ちください。";

    /// <summary>返事の文の自動化 ID</summary>
    public const string AutomationId = "LAUNCH-BUSY-NOTICE";

    /// <summary>いま出ている知らせ（新しく出す時は前のを閉じる）</summary>
    static Window? current;

    /// <summary>出す</summary>
    public static void Show(Window? owner, string? body = null)
    {
        // Closing the older notice first keeps two notices from stacking on screen.
        current?.Close();
        string text = body ?? Text;
        var content = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 12, 16, 12), MaxWidth = 380, FontSize = 13
        };
        AutomationProperties.SetAutomationId(content, AutomationId);
        var notice = new Window
        {
            Title = "IXVOFEN",
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,   // 返事の文が長くても全部を見せる
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            Tag = "IXVOFEN-DIALOG",
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        // 所有者が閉じたら知らせも一緒に消える。読み込まれていない所有者なら所有者なしで出す
        if (owner is not null && owner.IsLoaded) notice.Owner = owner;
        // A one-shot timer: its first tick stops it and closes the notice, four seconds after
        // Show.
        var close = new DispatcherTimer { Interval = ShowFor };
        close.Tick += (_, _) => { close.Stop(); notice.Close(); };
        // Clears current only while it still points to this notice. A stale Closed event can never
        // wipe the reference to a newer notice.
        notice.Closed += (_, _) => { close.Stop(); if (ReferenceEquals(current, notice)) current = null; };
        current = notice;
        notice.Show();   // 前面に出すが焦点は奪わない
        // The timer starts after Show, so the full ShowFor period counts from when the notice
        // appears.
        close.Start();
    }

    /// <summary>知らせを出しておく時間</summary>
    public static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(4);
}
