/*
 * Records, per user and per screen, whether the help pages have been read, as a marker file named
 * from a hash of the user id plus the screen name. Attach waits for a listed screen's first
 * render, then at idle writes the marker and opens help once. AttachBlockingGate instead registers
 * the window in activeGates, intercepts clicks and Enter/Space through ShouldBlock, and prompts
 * until help is confirmed, then writes the marker and restores the help button. Folder, Prompt and
 * AutoOpen are settable, so callers can redirect storage or replace the dialogs.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// はじめて開く画面で［利用方法］を読んだかどうかを見る。
/// 読んだ印は利用者ごとにファイルで残す。
/// </summary>
public static class FirstHelpGate
{
    public const string OkOpensHelp = "［OK］を押すと［利用方法］が開きます。最後まで読んで、いちばん下の［確認しました］にチェックしてください。";

    public const string M05GuideHeading = "プロジェクト管理\u3000導入手順";

    public const string NoticeTitle = "はじめに［利用方法］を読んでください";

    public const string OkAutomationId = "FIRSTHELP-OK";

    private static bool clickHooked;

    /// <summary>
    /// Only the settings screen gets the heading, a note and a blank line; every other screen gets
    /// an empty prefix, so its messages start directly with OkOpensHelp.
    /// </summary>
    private static string HeadingOf(string screen)
        => screen == "BrilevioAppSettingsWindow"
            ? M05GuideHeading + "\n注：導入につきましては手順がありますのでこちらをお読みください\n\n"
            : "";

    public static string FirstOpenMessage(string screen)
        => HeadingOf(screen) + OkOpensHelp;

    public static string BlockedMessage(string screen)
        => HeadingOf(screen)
           + "先に［利用方法］をお読みください。\n" + OkOpensHelp;

    /// <summary>
    /// Returns the same instance so a static field initializer can freeze inline; a frozen brush
    /// cannot be modified and can be used from any thread.
    /// </summary>
    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    public static string DefaultFolder
        => Path.Combine(LocalUserData.Root(), "IXVOFEN", "使い方を読んだ");

    public static string MarkFile(string folder, string? person, string screen)
    {
        // Null becomes "", then the id is trimmed and lowercased before SHA-256, so " Alice " and
        // "alice" share one key; the key is the first 12 uppercase hex characters. All users
        // without a session share the key of the empty string.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((person ?? "").Trim().ToLowerInvariant()))).Substring(0, 12);
        return Path.Combine(folder, key + "_" + screen + ".txt");
    }

    /// <summary>
    /// Only the file's existence counts; the timestamp written by MarkRead is never read.
    /// </summary>
    public static bool HasRead(string folder, string? person, string screen)
        => File.Exists(MarkFile(folder, person, screen));

    public static void MarkRead(string folder, string? person, string screen)
    {
        // In rescue mode nothing is recorded, so the screen is treated as unread again next time.
        if (RescueMode.IsOn) return;
        try
        {
            Directory.CreateDirectory(folder);
            var path = MarkFile(folder, person, screen);
            // The content is informational; overwriting an existing mark just updates the time.
            File.WriteAllText(path, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Walks up from the event source: the nearest button decides, text inputs are always blocked,
    /// and anything else that reaches the root passes.
    /// </summary>
    public static bool ShouldBlock(DependencyObject? source)
    {
        for (var node = source;
             node != null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is ButtonBase b)
            {
                var id = AutomationProperties.GetAutomationId(b);
                bool exempt = id is "CTRL-QUICKHELP-OPEN" or "CTRL-QUESTION-OPEN" or "CTRL-AICHAT-OPEN";
                // Blocks every button except the three help, question and chat openers and a
                // button whose Content is exactly the string "戻る"; the walk stops here, so outer
                // containers are never checked.
                return !exempt && b.Content as string != "戻る";
            }
            if (node is TextBox or ComboBox) return true;
        }
        return false;
    }

    public static string? CurrentPerson()
    {
        // With no session the person is null, which MarkFile hashes as the empty string.
        var session = BrilevioLoginWindow.LastCentralSession;
        if (session == null) return null;
        return session.UserId.ToString();
    }

    /// <summary>
    /// True only while a blocking gate registered the window and has not been released.
    /// </summary>
    public static bool IsActive(Window w)
        => activeGates.TryGetValue(w, out _);

    /// <summary>
    /// Only screens listed here get any gate; Attach and AttachBlockingGate return at once for
    /// other names.
    /// </summary>
    public static readonly string[] Screens = { "BrilevioAdminTopWindow" };

    public static readonly Brush Red = Frozen(new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F)));

    /// <summary>
    /// The weak table keeps each window's prompt action without keeping a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Action> activeGates = new();

    /// <summary>
    /// Attach reads this once and captures it, so later changes do not affect windows already
    /// attached.
    /// </summary>
    public static string Folder { get; set; } = DefaultFolder;

    public static Func<Window, string, bool, bool> Prompt { get; set; } = (w, screen, firstOpen) =>
    {
        // Escape, the close button or any close without OK returns false here, and help is not
        // opened.
        if (!ShowNotice(w, firstOpen ? FirstOpenMessage(screen) : BlockedMessage(screen)))
            return false;
        QuickHelp.Open(w);
        return QuickHelp.LastConfirmed;
    };

    public static Action<Window> AutoOpen { get; set; } = w => QuickHelp.Open(w);

    public static event Action<Window>? Released;

    public static Window BuildNotice(Window? owner, string text, string title = NoticeTitle)
    {
        var ok = new Button
            {
                Content             = "OK",
                MinWidth            = 96,
                Padding             = new Thickness(12, 6, 12, 6),
                IsDefault           = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin              = new Thickness(0, 18, 0, 0)
            };
        // Enter activates OK through IsDefault; OK sets DialogResult, which ends ShowDialog with
        // true.
        AutomationProperties.SetAutomationId(ok, OkAutomationId);

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        var message = new TextBlock
            {
                Text         = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 14,
                LineHeight   = 24
            };
        AutomationProperties.SetAutomationId(message, "FIRSTHELP-TEXT");
        body.Children.Add(message);
        body.Children.Add(ok);

        var wd = new Window
        {
            Title                 = title,
            Content               = body,
            Width                 = 460,
            SizeToContent         = SizeToContent.Height,
            ResizeMode            = ResizeMode.NoResize,
            ShowInTaskbar         = false,
            Tag                   = "CTRL-QUESTION-OPEN",
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        // A hidden owner is not used; the notice then centers on the screen instead.
        if (owner is { IsVisible: true }) wd.Owner = owner;
        ok.Click      += (_, _) => wd.DialogResult = true;
        wd.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; wd.Close(); } };
        Theme.Apply(wd);
        Theme.Primary(ok);
        return wd;
    }

    public static bool ShowNotice(Window? owner, string text)
        => BuildNotice(owner, text, NoticeTitle).ShowDialog() == true;

    private static void HookClicks()
    {
        // Class handlers cannot be removed, so this flag keeps the single process-wide handler
        // from being registered twice.
        if (clickHooked) return;
        clickHooked = true;
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new RoutedEventHandler((sender, e) =>
                {
                    if (sender is not ButtonBase b) return;
                    if (Window.GetWindow(b) is not { } w) return;
                    if (!activeGates.TryGetValue(w, out var poke) || !ShouldBlock(b)) return;
                    // Class handlers run before instance handlers, so marking the event handled
                    // keeps the button's own Click handlers from running.
                    e.Handled = true;
                    poke();
                }));
    }

    public static void Attach(Window w, string screen, Button helpButton)
    {
        if (Array.IndexOf(Screens, screen) < 0) return;
        var folder = Folder;
        var person = CurrentPerson();
        if (HasRead(folder, person, screen)) return;
        EventHandler? onRendered = null;
        // The handler detaches itself, so the idle work runs at most once per window.
        onRendered = (_, _) =>
        {
            w.ContentRendered -= onRendered;
            w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                // Checked again because another window of the same screen may have written the
                // mark after Attach ran.
                if (HasRead(folder, person, screen)) return;
                // Marking before opening help means help opens automatically only once, even if
                // the user closes it unread.
                MarkRead(folder, person, screen);
                AutoOpen(w);
                Released?.Invoke(w);
                NextHereGuide.Refresh(w);
            });
        };
        w.ContentRendered += onRendered;
    }

    [Obsolete("門はやめた。Attach を使う。")]
    public static void AttachBlockingGate(Window w, string screen, Button helpButton)
    {
        if (Array.IndexOf(Screens, screen) < 0) return;
        var folder = Folder;
        var person = CurrentPerson();
        if (HasRead(folder, person, screen)) return;

        // Shared by every closure below; once false, all handlers stay subscribed but do nothing.
        bool active = true;
        helpButton.Background = Red;
        helpButton.Foreground = Brushes.White;
        helpButton.FontWeight = FontWeights.Bold;
        helpButton.ToolTip    = "はじめに、ここを押して読んでください";

        Action<bool> confirmed = isConfirmed =>
        {
            // A prompt that returns false leaves the gate active, so the next blocked press
            // prompts again.
            if (!active || !isConfirmed) return;
            active = false;
            MarkRead(folder, person, screen);
            activeGates.Remove(w);
            Released?.Invoke(w);
            NextHereGuide.Refresh(w);
            // ClearValue drops the local values, so the style and theme values apply again.
            helpButton.ClearValue(Control.BackgroundProperty);
            helpButton.ClearValue(Control.ForegroundProperty);
            helpButton.ClearValue(Control.FontWeightProperty);
            helpButton.ToolTip = "この画面の利用方法を出します";
        };

        Action<bool> check = firstOpen =>
        {
            if (!active) return;
            // firstOpen picks FirstOpenMessage on the first idle prompt and BlockedMessage for
            // blocked presses.
            confirmed(Prompt(w, screen, firstOpen));
        };

        Action<RoutedEventArgs> blockButton = e =>
        {
            if (!active) return;
            // Preview events arrive before the controls act; OriginalSource is the innermost
            // element hit.
            if (!ShouldBlock(e.OriginalSource as DependencyObject)) return;
            e.Handled = true;
            check(false);
        };

        // AddOrUpdate replaces any earlier action if the same window is attached twice.
        activeGates.AddOrUpdate(w, () => check(false));
        HookClicks();
        NextHereGuide.Refresh(w);
        w.PreviewMouseLeftButtonDown += (_, e) => blockButton(e);
        w.PreviewKeyDown             += (_, e) => { if (e.Key is Key.Enter or Key.Space) blockButton(e); };
        EventHandler? onRendered = null;
        onRendered = (_, _) =>
        {
            w.ContentRendered -= onRendered;
            w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => check(true));
        };
        w.ContentRendered            += onRendered;
        // Releases the gate when the help button is clicked while QuickHelp.LastConfirmed is true.
        helpButton.Click             += (_, _) => confirmed(QuickHelp.LastConfirmed);
    }
}
