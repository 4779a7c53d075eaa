/*
 * Builds and shows the help window for a given window. KeyOf maps the window to a lookup key, and
 * QuickHelpText.ByScreen decides whether help exists. Build picks one of three layouts: a
 * structured guide from QuickHelpGuide, an external Markdown body from QuickHelpExternal, or
 * built-in text. Open shows help modally, except for the admin top window, which gets a modeless
 * help window placed beside it. A weak table maps each owner to its open modeless help window, so
 * asking again activates that window instead of opening a second one, and the entry is removed
 * when it closes.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>利用方法（案内）の窓を組み立てて開く。</summary>
public static class QuickHelp
{
    public const string NoHelp = "";
    public static bool LastConfirmed { get; private set; } = true;

    /// <summary>
    /// Used by FitGuide: a 1040-pixel-high work area caps the guide at floor(936) = 936.
    /// </summary>
    public const double GuideHeightShare = 0.9;

    /// <summary>持ち主の窓ごとに、開いている案内。</summary>
    private static readonly ConditionalWeakTable<Window, Window> openFor = new();

    /// <summary>
    /// Menu windows get a fixed key. Edit windows use their title only for the two listed titles;
    /// otherwise they fall through to their type name. A plain Window uses its title if listed,
    /// else "", the same value as NoHelp. Any other window uses its class name.
    /// </summary>
    public static string KeyOf(Window w) => w switch
    {
        BrilevioMenuWindow => "L-10",
        // 編集窓と素の Window は、窓の名札で選ぶ。
        BrilevioUserEditWindow { Title: "社員を直す" or "パスワードを作り直す" } => w.Title,
        _ when w.GetType() == typeof(Window) => w.Title is "覚えたスキル" or "スキルを直す" or "パスワードを変える" or "台数の上限を変える" or "AI への自分の指示" or "初回コードを入れてください" or "共有フォルダーのユーザー名とパスワード" or "消した社員を戻す" ? w.Title : "",
        _ => w.GetType().Name
    };

    /// <summary>その窓に利用方法があるか。</summary>
    public static bool HasHelp(Window w) => QuickHelpText.ByScreen.ContainsKey(KeyOf(w));

    /// <summary>案内を開く。管理の窓からはモードレスで横に並べ、それ以外はモーダルで開く。</summary>
    public static void Open(Window owner)
    {
        // Modeless windows are built from the same key as modal ones; only the way they are shown
        // differs.
        if (Modeless(owner))
        {
            OpenModeless(owner, KeyOf(owner));
            return;
        }
        Window? win = Build(KeyOf(owner), owner);
        if (win is not null)
        {
            win.ShowDialog();
        }
    }

    /// <summary>案内をモードレスで開く窓かどうか。</summary>
    public static bool Modeless(Window owner) => owner is BrilevioAdminTopWindow;

    /// <summary>
    /// Returns the existing help window if it is still visible. Returns null when the key has no
    /// help.
    /// </summary>
    public static Window? OpenModeless(Window owner, string key)
    {
        // An entry whose window is no longer visible is replaced by a new window below.
        if (openFor.TryGetValue(owner, out Window? open) && open.IsVisible)
        {
            open.Activate();
            return open;
        }
        var win = Build(key, owner);
        if (win is null) return null;

        win.ShowInTaskbar = false;
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        (double left, double top) = PlaceBeside(owner, double.IsNaN(win.Width) ? 520 : win.Width, SystemParameters.WorkArea,
            double.IsInfinity(win.MaxHeight) ? 0 : win.MaxHeight);
        win.Left = left;
        win.Top = top;
        // The entry is removed on close, so the next call builds afresh instead of activating a
        // closed window.
        win.Closed += (_, _) => openFor.Remove(owner);
        openFor.AddOrUpdate(owner, win);
        win.Show();
        return win;
    }

    /// <summary>案内の幅を画面に合わせ、高さは内容に合わせて画面の高さの一定割合（<see cref="GuideHeightShare"/>）までにする。</summary>
    public static void FitGuide(Window w, Rect area)
    {
        // For example, a 1920-wide work area gives 970, and an 800-wide one gives 760.
        w.Width = Math.Min(970, area.Width - 40);
        w.SizeToContent = SizeToContent.Height;
        w.MaxHeight = Math.Floor(area.Height * GuideHeightShare);
    }

    /// <summary>
    /// Returns null when the key is absent from QuickHelpText.ByScreen. When a guide exists,
    /// external Markdown is never loaded.
    /// </summary>
    public static Window? Build(string key, Window? owner)
    {
        if (!QuickHelpText.ByScreen.TryGetValue(key, out var help)) return null;

        var guide = QuickHelpGuide.ByScreen.TryGetValue(key, out QuickHelpGuide.Guide g) ? g : null;
        var panel = new StackPanel { Margin = new Thickness(guide is null ? 22 : 0) };
        if (guide is null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "利用方法：" + help.Title,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // 案内がない時は外部ファイルの本文を優先し、なければ組み込みの本文を出す。
        string? source = null;
        // source is filled by LoadMarkdown and passed to Render along with the body.
        string? body = guide is not null ? null : QuickHelpExternal.LoadMarkdown(key, out source);
        if (guide is not null)
        {
            panel.Children.Add(QuickHelpGuide.Build(guide, null));
        }
        else if (body is not null)
        {
            foreach (UIElement element in QuickHelpExternal.Render(body, source))
            {
                panel.Children.Add(element);
            }
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = QuickHelpText.BodyOf(key, help),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24,
                FontSize = 14,
            });
        }
        var bottom = new DockPanel
        {
            LastChildFill = false,
            Margin = guide is null ? new Thickness(22, 10, 22, 14) : new Thickness(28, 14, 28, 16),
        };
        AutomationProperties.SetAutomationId(bottom, "QUICKHELP-BOTTOM");
        Button close = guide is null
            ? new Button { Content = "閉じる", MinWidth = 90, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(12, 0, 0, 0) }
            : new Button
            {
                Content = "閉じる",
                MinWidth = 0,
                Padding = new Thickness(28, 9, 28, 9),
                Margin = new Thickness(12, 0, 0, 0),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
            };
        AutomationProperties.SetAutomationId(close, "QUICKHELP-CLOSE");
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);

        // The star row holds the scrolling content and the auto row holds the button bar, so the
        // close button stays visible while the content scrolls.
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rim = guide is null
            ? new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = bottom,
            }
            : new Border
            {
                BorderBrush = QuickHelpGuide.EdgeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = Brushes.White,
                Child = bottom,
            };
        Grid.SetRow(scroll, 0);
        Grid.SetRow(rim, 1);
        grid.Children.Add(scroll);
        grid.Children.Add(rim);

        // Without an owner, the window appears in the taskbar and centres on the screen; with one,
        // it centres on its owner.
        var win = new Window
        {
            Title = "利用方法",
            Owner = owner,
            Tag = "CTRL-QUESTION-OPEN",
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = grid,
        };
        if (guide is not null)
        {
            FitGuide(win, SystemParameters.WorkArea);
        }
        else if (body is not null)
        {
            win.Width = 720;
            // For example, a 1040-high work area gives min(760, max(480, 980)) = 760, and a
            // 500-high one gives 480.
            win.Height = Math.Min(760, Math.Max(480, SystemParameters.WorkArea.Height - 60));
        }
        else
        {
            // Built-in text sizes the window to its content, up to 720 high.
            win.Width = 520;
            win.SizeToContent = SizeToContent.Height;
            win.MaxHeight = 720;
        }
        close.Click += (_, _) => win.Close();
        // LastConfirmed becomes true whenever any help window built here closes.
        win.Closed += (_, _) => LastConfirmed = true;

        Theme.Apply(win);
        if (guide is not null)
        {
            // The colour assignments come after Theme.Primary, so these values are the last ones
            // set on the button.
            Theme.Primary(close);
            close.Background = QuickHelpGuide.BlueBrush;
            close.BorderBrush = QuickHelpGuide.BlueBrush;
            close.Foreground = Brushes.White;
            win.Background = QuickHelpGuide.PageBackground;
        }
        else
        {
            Theme.Normal(close);
        }
        return win;
    }

    /// <summary>持ち主の窓の右隣の位置。画面の右端をはみ出すなら右端に寄せ、下端をはみ出すなら上へずらす。</summary>
    public static (double left, double top) PlaceBeside(Window owner, double width, Rect area, double height = 0)
    {
        // Uses the laid-out width if there is one, else the Width set on the owner, else 0.
        double ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : double.IsNaN(owner.Width) ? 0 : owner.Width;
        double left = owner.Left + ownerWidth;
        // For example, with the area at 0–1920 by 0–1040 and an owner at Left 1000, Top 700, 800
        // wide, left becomes 1800. A width of 520 would overflow, so it becomes max(0, 1400) =
        // 1400. A height of 936 gives max(0, min(700, 104)) = 104. With height 0, top stays 700.
        return (
            left + width <= area.Right ? left : Math.Max(area.Left, area.Right - width),
            Math.Max(area.Top, Math.Min(owner.Top, area.Bottom - height)));
    }
}
