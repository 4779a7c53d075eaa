/*
 * Puts a "質問" button, a "利用方法" button and a logo onto windows as they load, and opens one question
 * window at a time. Install registers a class-level Loaded handler for every Window that calls
 * TryAttach. TryAttach uses ShouldAttach, ShouldAttachHelp and ShouldAttachLogo to choose what to
 * add. It then either hands the buttons to a BrilevioAdminBar found in the content, or wraps the
 * content in a Grid with a bar along the top. The static current field holds the open question
 * window, so Open and OpenWithBody bring it to the front instead of stacking a second one.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandeRia.Wpf.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// 画面に「質問」ボタン・「利用方法」ボタンと問い合わせロゴを載せ、押されたら開く。
///
/// 配線は <see cref="Install"/> でアプリ全体に Loaded フックを敷く。すべて
/// の Window を一か所で覆うので、新しい画面を足しても配線を忘れない。
/// 自動で載ってはならない窓（<see cref="NoQuestionTypes"/>）はここで判定する。
/// </summary>
public static class QuestionButton
{
    public const string AutomationId = "CTRL-QUESTION-OPEN";
    public const string HelpAutomationId = "CTRL-QUICKHELP-OPEN";
    public const string DialogTag = "IXVOFEN-DIALOG";
    public const string LogoAutomationId = "CTRL-IXVOFEN-LOGO";
    public const string ReportLabel = "当社に知らせる";
    /// <summary>
    /// Set by the first Install call; later calls return at once, so EscClose and the class handler
    /// are registered only once.
    /// </summary>
    static bool installed;

    /// <summary>
    /// 自動で配線しない窓型（派生型も含めて判定する）。
    /// </summary>
    public static readonly IReadOnlySet<Type> NoQuestionTypes = new HashSet<Type>
    {
        typeof(BrilevioLoginWindow),
        typeof(BrilevioQuestionWindow),
        typeof(ServerEmployeeNoticeAuthWindow),
        typeof(BrilevioDialogWindow),
    };

    /// <summary>
    /// Only windows that load after this call are covered, because the class handler sees nothing
    /// that loaded earlier. Loaded can fire again for the same window; the Tag mark set in
    /// TryAttach keeps those later calls from adding a second bar.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        EscClose.Install();
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { if (s is Window w) TryAttach(w); }));
    }

    /// <summary>自動配線の判定 — 配線元（TryAttach）と確認動線が同じ条件を通る入口。</summary>
    public static bool ShouldAttach(Window w) => AppliesTo(w.GetType(), w.Tag as string);

    /// <summary>
    /// 質問ボタンを自動で載せる窓かの判定（<see cref="ShouldAttach"/> の素地）。
    /// 窓オブジェクトなしで引くための形でもある。
    /// </summary>
    public static bool AppliesTo(Type windowType, string? tag)
        => !NoQuestionTypes.Any(t => t.IsAssignableFrom(windowType))
           && tag is not (AutomationId or DialogTag);

    /// <summary>
    /// 「利用方法」を載せる窓かの判定（QuickHelp のある窓。配線済みの窓と
    /// ServerEmployeeNoticeAuthWindow は除く）。
    /// </summary>
    public static bool ShouldAttachHelp(Window w) => w is not ServerEmployeeNoticeAuthWindow
        && w.Tag as string != AutomationId && QuickHelp.HasHelp(w);

    /// <summary>
    /// The Tag checks in ShouldAttach, ShouldAttachHelp and the logo test make this return early
    /// for a window it has already marked. That guards against repeated Loaded events.
    /// </summary>
    public static void TryAttach(Window w)
    {
        // The question window itself never gets buttons, whatever the other checks would say.
        if (w is BrilevioQuestionWindow) return;
        var addQ = ShouldAttach(w);
        var addH = ShouldAttachHelp(w);
        // 下部バーも画面自身のロゴもない窓にだけロゴを載せる。
        var logoFit = w.Content is DependencyObject { } probe
            && (w.Tag as string) != AutomationId && ShouldAttachLogo(probe);
        // Content that is null or not a UIElement, such as a plain string, leaves the window
        // untouched even when a button would apply.
        if (!(addQ || addH || logoFit) || w.Content is not UIElement old) return;
        // The window is marked before any change, so every later Loaded on it is skipped by the
        // Tag checks.
        w.Tag = AutomationId;
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 6, 12, 4),
        };
        if (addH)
        {
            var help = new Button
            {
                Content = "利用方法", MinWidth = 86,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "この画面の利用方法を出します",
            };
            help.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
            AutomationProperties.SetAutomationId(help, HelpAutomationId);
            // The click opens the screen's QuickHelp and also shows the onboarding panel when the
            // window implements IOnboardingHost.
            help.Click += (_, _) =>
            {
                QuickHelp.Open(w);
                (w as IOnboardingHost)?.ShowOnboardingPanel();
            };
            FirstHelpGate.Attach(w, QuickHelp.KeyOf(w), help);
            // When the content already has an admin bar, the help button goes into it and the top
            // bar stays without it.
            var brilevioBar = FindAdminBar(old);
            if (brilevioBar is not null) brilevioBar.ShowHelpButton(help);   // 下部バー形のバーへ委ねる
            else bar.Children.Add(help);
        }
        // 実存の下部バーへ委ねる時の余白上書き・見た目（窓ごとの差を消す）と
        // 実存バー探索は、質問判定より先に通す。
        var brilevioBarLive = FindAdminBar(old);
        // Whichever button the bar reports as HelpButton is made compact, so help buttons look the
        // same in every window.
        if (brilevioBarLive?.HelpButton is Button hb)
        {
            hb.Margin = new Thickness(0);
            hb.Padding = new Thickness(10, 2, 10, 2);
            hb.MinWidth = 0;
            hb.FontSize = 11;
        }
        // Without an admin bar, the top bar is still wrapped in, even when it holds only the help
        // button or only the logo. With an admin bar, logoFit is already false, so nothing is left
        // to show.
        if (!addQ)
        {
            // 質問対象外でバーの委譲先がある（下部バー形）なら、余っている先頭バーを残さない
            if (brilevioBarLive is null) Wrap(w, old, Top(bar, logoFit));
            return;
        }
        var ask = new Button
        {
            Content = "質問", MinWidth = 72,
            Padding = new Thickness(10, 4, 10, 4),
            ToolTip = "この画面について、分からないこと・困ったことを当社へ送ります",
        };
        ask.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
        AutomationProperties.SetAutomationId(ask, AutomationId);
        // The captured old element is the original content, not the wrapping Grid, so the
        // screenshot leaves out this bar.
        ask.Click += (_, _) => Open(w, old);
        // Sized like the compacted help button (MinWidth 0, font 11) so the two sit evenly in the
        // admin bar.
        if (brilevioBarLive is not null)
        {
            // 下部バー形（BrilevioAdminBar）は質問ボタン用の領域を持つ —
            // 利用方法ボタンと同じ小型（MinWidth 解除）に倣う
            ask.MinWidth = 0;
            ask.Padding = new Thickness(10, 2, 10, 2);
            ask.FontSize = 11;
            brilevioBarLive.ShowQuestionButton(ask);
        }
        else
        {
            bar.Children.Add(ask);
            Wrap(w, old, Top(bar, logoFit));
        }
    }

    /// <summary>
    /// ロゴを自動で載せる内容かの判定。下部バーがある内容、または画面自身の
    /// ロゴがある内容には載せない。
    /// </summary>
    public static bool ShouldAttachLogo(DependencyObject content)
        => FindAdminBar(content) is null      // 画面下部バー（BrilevioAdminBar）があればそこにロゴ
           && !HasLogo(content);              // 画面自身のロゴがあれば載せない
    /// <summary>
    /// Searches the logical tree depth-first. An Image counts if its Name contains "Logo", its Tag
    /// is "IXVOFEN-LOGO", or its Source text contains "logo", all ignoring case. The Tag set in Top
    /// lets a logo added here be recognised.
    /// </summary>
    public static bool HasLogo(DependencyObject root)
    {
        if (root is Image img
            && (img.Name.Contains("Logo", StringComparison.OrdinalIgnoreCase)
                || img.Tag as string == "IXVOFEN-LOGO"
                || (img.Source?.ToString() ?? "").Contains("logo", StringComparison.OrdinalIgnoreCase)))
            return true;
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d && HasLogo(d)) return true;
        return false;
    }

    /// <summary>
    /// With a logo, it returns a DockPanel: the logo is docked left and the bar fills the rest,
    /// with its buttons aligned right.
    /// </summary>
    static UIElement Top(StackPanel bar, bool logo)
    {
        if (!logo) return bar;
        // BrilevioDialog.Logo と同じロゴ。目印であり、ボタンの機能は持たない
        var row = new DockPanel { LastChildFill = true };
        var brand = new Image
        {
            Height = 22, Margin = new Thickness(14, 8, 0, 4),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Tag = "IXVOFEN-LOGO",               // ロゴ付与の検出を飛ばす印
        };
        RenderOptions.SetBitmapScalingMode(brand, BitmapScalingMode.HighQuality);
        brand.Source = BrilevioDialog.Logo();
        AutomationProperties.SetAutomationId(brand, LogoAutomationId);
        DockPanel.SetDock(brand, Dock.Left);
        row.Children.Add(brand);
        row.Children.Add(bar);
        return row;
    }

    /// <summary>
    /// 下部バー（BrilevioAdminBar）の探索。見つからなければ null。
    /// </summary>
    public static BrilevioAdminBar? FindAdminBar(DependencyObject root)
    {
        // Visual children are searched depth-first and take priority. A root that is neither
        // Visual nor Visual3D returns null without its logical children being checked.
        if (root is BrilevioAdminBar self) return self;
        // 可視ツリーの探索を先に通す — 可視でない根は辿らない。
        if (!(root is Visual || root is System.Windows.Media.Media3D.Visual3D)) return null;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is BrilevioAdminBar d) return d;
            if (FindAdminBar(c) is { } r) return r;
        }
        // The logical tree fills in when visual children are missing, for example before the
        // content is laid out (count == 0). It is also used when a logical child is itself the
        // bar.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            // 可視ツリーを済ませた根では、子が下部バーのときか
            // 可視の子がないときだけ論理ツリーを辿る。
            if (child is DependencyObject d && (d is BrilevioAdminBar || count == 0)
                                           && FindAdminBar(d) is { } r) return r;
        return null;
    }

    /// <summary>内容を Grid へ包み、上端にバーを置く。</summary>
    static void Wrap(Window w, UIElement old, UIElement bar)
    {
        // The content is cleared first so old no longer belongs to the window; WPF throws if an
        // element that still has a logical parent is added to another panel.
        w.Content = null;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(bar, 0);
        Grid.SetRow(old, 1);
        grid.Children.Add(old);
        // Added after old, so the bar is drawn above the content where the two overlap.
        grid.Children.Add(bar);
        w.Content = grid;
    }

    static BrilevioQuestionWindow? current;

    /// <summary>
    /// 問い合わせの本文をあらかじめ持って開く口。
    /// いま開いている問い合わせがあれば重ねず前へ出す（Open と同じ抑止の条件）。
    /// </summary>
    public static void OpenWithBody(Window owner, string screenId, string screenName, string body)
    {
        // Blocks a second question window, as Open does, by bringing the existing one to the
        // front.
        if (OpenWindow() is { } existing) { existing.Activate(); return; }
        var win = new BrilevioQuestionWindow(QuestionClient.FromEnvironment, screenId, screenName,
            null, body);
        // An owner that is hidden is not used; the window opens centred on the screen instead.
        if (owner is { IsVisible: true }) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        current = win;
        // current is cleared only if it still points at this window, so a newer window stays
        // recorded.
        win.Closed += (_, _) => { if (current == win) current = null; };
        // ShowDialog is modal and returns only when the question window closes.
        win.ShowDialog();
    }

    /// <summary>
    /// Does nothing when the owner's content is not a UIElement.
    /// </summary>
    public static void OpenFor(Window owner)
    {
        if (owner.Content is UIElement content) Open(owner, content);
    }

    static void Open(Window owner, UIElement content)
    {
        // いま開いている問い合わせがあれば重ねず前へ出す。
        if (OpenWindow() is { } existing) { existing.Activate(); return; }
        // The window title is passed as the screen name. BrilevioUserEditWindow gets no screenshot
        // and is passed null instead.
        var win = new BrilevioQuestionWindow(QuestionClient.FromEnvironment, ScreenIdOf(owner), owner.Title,
            owner is BrilevioUserEditWindow ? null : Shot(content), null) { Owner = owner };
        current = win;
        win.Closed += (_, _) => { if (current == win) current = null; };
        win.ShowDialog();
    }

    /// <summary>いま開いている問い合わせ窓（抑止の判定用。なければ null）。</summary>
    public static BrilevioQuestionWindow? OpenWindow() => current;

    /// <summary>メニュー画面と素の Window は "L-10"、ほかは型名を ScreenId にする。</summary>
    public static string ScreenIdOf(Window w) => w is BrilevioMenuWindow || w.GetType() == typeof(Window)
        ? "L-10" : w.GetType().Name;

    /// <summary>
    /// 画面内容の表示そのもの。描画できないときは null（本文に印だけ残して
    /// 添付なしで送る — 送信を添付の成否で止めない）。
    /// 失敗の記録はしない。
    /// </summary>
    public static BitmapSource? Shot(UIElement content)
    {
        try
        {
            var size = content.RenderSize;
            // RenderSize is zero before layout, so a window that has not been measured yet gets no
            // attachment.
            if (size.Width < 1 || size.Height < 1) return null;
            // Rendered at 96 DPI, one pixel per device-independent unit, so a size of 800.4 by 600
            // becomes an 801 by 600 bitmap.
            var bmp = new RenderTargetBitmap(
                (int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height),
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // RTB の既定背景は透明なので、白地を先に描く。
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(size));
                // The VisualBrush paints the content's current appearance over the white
                // background.
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(content), null, new Rect(size));
            }
            bmp.Render(dv);
            // Freezing makes the bitmap unchangeable, and WPF then allows it to be used from other
            // threads.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OutOfMemoryException)
        { return null; }
    }
}
