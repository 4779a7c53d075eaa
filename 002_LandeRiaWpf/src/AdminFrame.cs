/*
 * Wraps known admin windows in a shared frame: an optional breadcrumb bar across the top, the
 * window's original content on the left, and a column on the right holding a guide card and an AI
 * chat panel. Apply finds the window's type name in Screens and can swap the crumb, title and
 * greeting for the label of a pressed button. It hooks the placement and duplicate-window
 * handlers, then rebuilds w.Content and tags the new root so later calls return early. Fit clamps
 * size and position to the work area, and Count walks the logical tree to tally bars and chat
 * panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LandeRia.Wpf.Controls;

namespace LandeRia.Wpf;

public static class AdminFrame
{
    /// <summary>
    /// Crumb is the bar's breadcrumb text and Title goes to the chat panel. Greeting is the chat
    /// panel's opening text. When Bar is false, no admin bar is added and the chat panel is built
    /// with forStaff set to true.
    /// </summary>
    public sealed record Screen(string Crumb, string Title, string Greeting, bool Bar = true);

    // 「この画面でできること」と「押すところ」
    public sealed record Guide(string Doing, string Press);

    /// <summary>
    /// Keys are window type names, matched ordinally and case-sensitively; Apply leaves a window
    /// whose type name is missing here completely untouched.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Screen> Screens =
        new Dictionary<string, Screen>(StringComparer.Ordinal)
    {
        ["BrilevioUsersWindow"] = new Screen("管理者トップ ＞ 社員一覧・新規登録", "社員一覧・新規登録",
            "AI：社員の登録のことを聞けます。例：『社員を追加するには？』『止めた社員をもう一度使えるようにしたい』"),
        ["BrilevioUserEditWindow"] = new Screen("管理者トップ ＞ 社員一覧・新規登録 ＞ 社員を追加", "社員を追加",
            "AI：社員の追加のことを聞けます。例：『メールアドレスは何を入れる？』『案内のメールはいつ届く？』"),
        ["BrilevioUserDetailWindow"] = new Screen("管理者トップ ＞ 社員一覧・新規登録 ＞ 社員の詳細", "社員の詳細",
            "AI：この社員の設定のことを聞けます。例：『個人の PC を使わせたい』『この社員を止めたい』"),
        ["BrilevioDevicesWindow"] = new Screen("管理者トップ ＞ 端末の一覧と承認", "端末の一覧と承認",
            "AI：社員の PC の承認のことを聞けます。例：『承認待ちとは？』『社外利用中と出るのはなぜ？』"),
        ["BrilevioBackupSettingsWindow"] = new Screen("", "バックアップの設定",
            "AI：バックアップのことを聞けます。例：『何曜日に取ればいい？』『どこに保存される？』"),
        ["BrilevioAppUsersWindow"] = new Screen("", "使う社員を選ぶ",
            "AI：使う社員と、できる事の選び方を聞けます。例：『使う社員を選ぶには？』『経費を見せたくない』"),
        ["BrilevioAppPermissionsWindow"] = new Screen("", "社員ごとにできる事を決める",
            "AI：社員ごとにできる事の決め方を聞けます。例：『経費を見せたくない』『重要な権限とは？』"),
        ["BrilevioAppOptionsWindow"] = new Screen(
            "管理者トップ ＞ プロジェクト管理 ＞ アプリのオプション", "アプリのオプション",
            "AI：オプションのことを聞けます。例：『NotebookLM とは？』"),
        ["BrilevioTokenUsageWindow"] = new Screen(
            "管理者トップ ＞ プロジェクト管理 ＞ AI の使用量と上限", "AI の使用量と上限",
            "AI：AI の使用量と上限のことを聞けます。例：『上限を決めるには？』『上限に達したらどうなる？』"),
        ["BrilevioResidentAiPromptWindow"] = new Screen(
            "管理者トップ ＞ プロジェクト管理 ＞ AI への指示", "AI への指示",
            "AI：AI への指示の書き方を聞けます。例：『会社の決まりを AI に守らせたい』"),
        ["BrilevioSkillsWindow"] = new Screen(
            "管理者トップ ＞ プロジェクト管理 ＞ 覚えたスキル", "覚えたスキル",
            "AI：覚えたスキルのことを聞けます。例：『スキルとは？』『使わないスキルを止めたい』"),
        ["BrilevioCompanyProfileWindow"] = new Screen("", "自社情報",
            "AI：自社情報のことを聞けます。例：『業種は後で変えられる？』『HP アドレスは何を入れる？』"),
        // 利用者用なので、管理者の帯は見せない
        ["BrilevioMenuWindow"] = new Screen("", "IXVOFEN メニュー",
            "AI：IXVOFEN の使い方を聞けます。例：『プロジェクト管理を開くには？』『パスワードを変えたい』", Bar: false),
    };

    /// <summary>
    /// Uses the same keys as Screens; a type with no entry here, such as the menu window, gets a
    /// chat panel but no guide card.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Guide> Guides =
        new Dictionary<string, Guide>(StringComparer.Ordinal)
    {
        ["BrilevioUsersWindow"] = new Guide("会社の社員を登録・確認します。", "［＋ 社員を追加］で 1 人ずつ登録します。表で選ぶと、下のボタンで直す・止めるができます。"),
        ["BrilevioUserEditWindow"] = new Guide("社員を 1 人登録します。", "メールアドレスと名前を入れて［登録］を押します。"),
        ["BrilevioUserDetailWindow"] = new Guide("社員 1 人分の設定を見て、変えます。", "変えたら［保存］ボタンを押します。"),
        ["BrilevioDevicesWindow"] = new Guide("社員のパソコンを確かめて、承認します。", "表で選んで［承認］を押します。"),
        ["BrilevioBackupSettingsWindow"] = new Guide("このアプリの控えを取る曜日と時間を決めます。", "曜日と時間を選んで［保存］ボタンを押します。"),
        ["BrilevioAppUsersWindow"] = new Guide("このアプリを使う社員を選びます。", "「使う」と、できる事に印を付けて、［保存］ボタンを押します。"),
        ["BrilevioAppPermissionsWindow"] = new Guide("社員ごとに、アプリでできることを決めます。", "☑ を付けて［保存］ボタンを押します。"),
        ["BrilevioAppOptionsWindow"] = new Guide("アプリの追加の働きを、使うか決めます。", "「使う」か「使わない」を選んで［保存］ボタンを押します。"),
        ["BrilevioTokenUsageWindow"] = new Guide("AI を使った量を見て、上限を決めます。", "上限を入れて［保存］ボタンを押します。空のままなら制限なしです。"),
        ["BrilevioResidentAiPromptWindow"] = new Guide("AI にいつも守ってほしいことを書きます。", "書いたら［保存］ボタンを押します。"),
        ["BrilevioSkillsWindow"] = new Guide("AI が覚えた仕事のやり方を確かめます。", "表で選んで［直す］か［消す］を押します。スキルを使うのをやめる時は［止める］を押します。"),
        ["BrilevioCompanyProfileWindow"] = new Guide("会社の名前・業種・住所・HP アドレス・代表者・ロゴを登録します。", "業種は一覧から選び、直したら［保存］ボタンを押します。"),
    };

    // 押したボタンの名前で引く案内と挨拶
    public static readonly IReadOnlyDictionary<string, (Guide Guide, string Greeting)> ByLast =
        new Dictionary<string, (Guide, string)>(StringComparer.Ordinal)
        {
            // The key must equal Apply's last argument exactly; only then do this guide and
            // greeting replace the per-window ones.
            ["社員を直す"] = (new("社員の情報を直します。", "直したら［保存］ボタンを押します。"),
                "AI：社員の情報の直し方を聞けます。例：『役割を変えたい』"),
        };

    /// <summary>
    /// Shared width of the guide card and the chat panel; Apply's extra window width of 320 is this
    /// plus the panel's 4 and 16 side margins.
    /// </summary>
    public const double ChatWidth = 300;
    /// <summary>
    /// Set as the Tag of the root grid Apply builds, and checked there to detect a window that is
    /// already framed.
    /// </summary>
    public const string AppliedTag = "AdminFrame";
    /// <summary>
    /// Its value is passed to the chat panel as the help key.
    /// </summary>
    public static string HelpKeyOf(Window w) => QuickHelp.KeyOf(w);

    // 案内標示（この画面でできること と 押すところ）
    public static Border BuildGuide(Guide g)
    {
        // Stacks a fixed bold heading, then Doing, then Press; the two guide texts wrap to the
        // card's width.
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = "この画面ですること",
            FontWeight = FontWeights.Bold,
            FontSize = 13,
        });
        sp.Children.Add(new TextBlock
        {
            Text = g.Doing,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new(0, 6, 0, 0),
        });
        sp.Children.Add(new TextBlock
        {
            Text = g.Press,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new(0, 6, 0, 0),
        });
        var border = new Border
        {
            Child = sp,
            Padding = new(12, 10, 12, 10),
            CornerRadius = new(8),
            BorderThickness = new(1),
        };
        // These resource references follow later changes to the CardBg and Line resources, instead
        // of copying a brush once.
        border.SetResourceReference(Border.BackgroundProperty, "CardBg");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        AutomationProperties.SetAutomationId(border, "ADMINFRAME-GUIDE");
        return border;
    }

    public static void Apply(Window w, string appCode = null, string last = null)
    {
        // An unknown window type returns before any placement or single-window handler is
        // attached.
        if (!Screens.TryGetValue(w.GetType().Name, out var info)) return;
        // Content that is null or not a UIElement, such as a plain string, is left alone.
        if (w.Content is not UIElement current) return;
        KeepOnScreen(w);
        OneAndOwned(w);
        if (!string.IsNullOrEmpty(last))
        {
            // The crumb keeps everything up to and including its last ＞ and puts last after it. "A
            // ＞ B ＞ C" with last "D" becomes "A ＞ B ＞ D", and a crumb with no ＞, including an
            // empty one, becomes just "D".
            var i = info.Crumb.LastIndexOf('＞');
            info = info with
            {
                Crumb = (i < 0 ? "" : info.Crumb[..(i + 1)] + " ") + last,
                Title = last,
            };
            if (ByLast.TryGetValue(last, out var btn))
                info = info with { Greeting = btn.Greeting };
        }
        // すでに組んだ画面はそのまま
        if (current is FrameworkElement fe && fe.Tag is AppliedTag) return;
        // A bar declared in the window's own markup counts, so a second bar is not added.
        var hasQuestionBar = QuestionButton.FindAdminBar(current) is not null;
        var hasAiChatHost = w.FindName("AiChatHost") is Border;
        // Returns only when the window already has a chat host and either has a bar or needs none.
        // Otherwise it goes on and adds just the missing parts.
        if ((hasQuestionBar || !info.Bar) && hasAiChatHost) return;
        const double chatWidth = ChatWidth;
        // The content must be detached from the window first, because an element can have only one
        // logical parent and is re-parented into body below.
        w.Content = null;
        var root = new Grid { Tag = AppliedTag };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        if (info.Bar && !hasQuestionBar)
        {
            var bar = new BrilevioAdminBar { Crumb = info.Crumb };
            Grid.SetRow(bar, 0);
            root.Children.Add(bar);
        }
        // Column 0 takes the remaining width for the original content; column 1 sizes to the chat
        // column.
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetRow(body, 1);
        Grid.SetColumn(current, 0);
        body.Children.Add(current);
        if (!hasAiChatHost)
        {
            var panel = new Border
            {
                Width = chatWidth,
                Margin = new(4, 12, 16, 16),
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = AiChat.BuildPanel(info.Title, HelpKeyOf(w), appCode ?? "project-management", info.Greeting, prefill: null, forStaff: !info.Bar),
            };
            AutomationProperties.SetAutomationId(panel, "ADMINFRAME-AICHAT");
            // The guide card sits in row 0 by default, the star row pushes the chat panel down,
            // and the panel goes in row 2.
            var col = new Grid();
            col.RowDefinitions.Add(new() { Height = GridLength.Auto });
            col.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            col.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // A non-empty last with a ByLast entry wins; otherwise the per-type guide is used. The
            // mail app's user screen then overrides both.
            Guide? guide = last is { Length: > 0 } && ByLast.TryGetValue(last, out var lb)
                ? lb.Guide : Guides.GetValueOrDefault(w.GetType().Name);
            if (w is BrilevioAppUsersWindow && appCode == "customer-mail-ai") guide = MailUsersGuide;
            if (guide is not null)
            {
                var card = BuildGuide(guide);
                card.Width = chatWidth;
                card.Margin = new(4, 12, 16, 0);
                col.Children.Add(card);
            }
            Grid.SetRow(panel, 2);
            col.Children.Add(panel);
            Grid.SetColumn(col, 1);
            body.Children.Add(col);
            const double chatGap = 320;
            // The window widens by chatGap but never past the work area minus 40, with a floor of
            // 800, and it never shrinks. With a 1920 work area, workW is 1880: Width 900 becomes
            // 1220, 1700 becomes 1880, and 2000 stays 2000. A NaN Width, meaning an automatic
            // size, is left alone.
            var workW = Math.Max(800, SystemParameters.WorkArea.Width - 40);
            if (!double.IsNaN(w.Width))
                w.Width = Math.Min(w.Width + chatGap, Math.Max(w.Width, workW));
            if (w.MinWidth > 0) w.MinWidth = Math.Min(w.MinWidth + chatGap, workW);
        }
        root.Children.Add(body);
        w.Content = root;
    }

    // 同じ画面がもう開いていれば、そちらを前に出して新しい方は閉じる
    public static void OneAndOwned(Window w)
    {
        // Runs at SourceInitialized, once the window has a native handle and its Owner is set.
        w.SourceInitialized += (_, _) =>
        {
            if (w.Owner is not null) w.ShowInTaskbar = false;
            // Goes no further without an Application or off its dispatcher thread, since
            // Application.Current.Windows is read next.
            if (Application.Current is null || !Application.Current.Dispatcher.CheckAccess()) return;
            var open = OptionalScreen.AlreadyOpen(w.GetType(),
                Application.Current.Windows.OfType<Window>().Where(x => x != w));
            if (open is null) return;
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            // The close is queued on the dispatcher instead of made inside this handler, and an
            // InvalidOperationException from Close is ignored.
            w.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { w.Close(); }
                catch (InvalidOperationException) { }
            }));
        };
    }

    // 画面の外へはみ出さないように置く
    public static void KeepOnScreen(Window w)
    {
        w.Loaded += (_, _) =>
        {
            // A window placed at -10000 or beyond is treated as deliberately off-screen and is not
            // moved.
            if (w.Left <= -10000 || w.Top <= -10000) return;
            Fit(w, SystemParameters.WorkArea);
        };
    }

    public static void Fit(Window w, Rect area)
    {
        // Uses the rendered size when there is one, falls back to the requested size, and uses 0
        // when both are unknown.
        var width = double.IsNaN(w.ActualWidth) || w.ActualWidth <= 0
            ? (double.IsNaN(w.Width) ? 0 : w.Width)
            : w.ActualWidth;
        var height = double.IsNaN(w.ActualHeight) || w.ActualHeight <= 0
            ? (double.IsNaN(w.Height) ? 0 : w.Height)
            : w.ActualHeight;
        // Minimums are lowered first because WPF lets MinWidth and MinHeight override a smaller
        // Width or Height.
        if (w.MinWidth > area.Width) w.MinWidth = area.Width;
        if (w.MinHeight > area.Height) w.MinHeight = area.Height;
        if (width > area.Width || height > area.Height) w.ResizeMode = ResizeMode.CanResize;
        if (width > area.Width)
        {
            w.Width = area.Width;
            width = area.Width;
        }
        if (height > area.Height)
        {
            // Height is capped through MaxHeight; Height itself changes only when it was set
            // explicitly.
            w.MaxHeight = area.Height;
            if (!double.IsNaN(w.Height)) w.Height = area.Height;
            height = area.Height;
        }
        if (double.IsNaN(w.Left) || double.IsNaN(w.Top)) return;
        // Moves the window left or up until it fits, but never past the area's left or top edge.
        // In a 0–1920 area, a 1000-wide window at Left 1500 moves to 920.
        w.Left = Math.Max(area.Left, Math.Min(w.Left, area.Right - width));
        w.Top = Math.Max(area.Top, Math.Min(w.Top, area.Bottom - height));
    }

    /// <summary>
    /// Replaces the usual guide for the app-users screen when the app code is customer-mail-ai.
    /// </summary>
    public static readonly Guide MailUsersGuide = new(
        "AIメールを使う社員を選びます。",
        "使う社員の「使う」に印を付けて、［保存］ボタンを押します。");

    /// <summary>
    /// An explicit stack walks the logical tree depth-first without recursion. Children that are
    /// not DependencyObjects, such as text, are skipped. Panels are counted by the AICHAT-PANEL id,
    /// not the ADMINFRAME-AICHAT id of the border Apply adds.
    /// </summary>
    public static (int Bars, int AiPanels) Count(DependencyObject root)
    {
        var bars = 0;
        var panels = 0;
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var c = stack.Pop();
            if (c is BrilevioAdminBar) bars++;
            if (c is FrameworkElement fe && AutomationProperties.GetAutomationId(fe) == "AICHAT-PANEL") panels++;
            foreach (var o in LogicalTreeHelper.GetChildren(c))
                if (o is DependencyObject d) stack.Push(d);
        }
        return (bars, panels);
    }
}
