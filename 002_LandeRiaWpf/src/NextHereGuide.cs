/*
 * Draws a red frame and a "次はここ" tag over the one control a user should press next in each open
 * window, driven by the current onboarding step and the screen's window type name. Screens call
 * Publish to set their step; Install hooks every window on Loaded, and activation, clicks and
 * control changes all lead back to Refresh. Refresh picks a target with Pick and Find, compares it
 * with the per-window State, then removes the old adorner and places a new one. Clicks on the
 * marked control are recorded so Pick can move on to the next target of the same step. When a
 * published step ends with everything done, a green "ready" pill shows once per person, remembered
 * by a mark file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// 次はここ を、ステップに応じて出す／消す。タグと赤い枠はアドーンで描く。
public static class NextHereGuide
{
    /// <summary>
    /// Shared by the frame pen and the tag fill, so it is frozen once and reused by every adorner.
    /// </summary>
    public static readonly Brush Red = Frozen(211, 47, 47);

    public const double Thickness = 2.5;
    public const string Word = "次はここ";

    public static readonly Brush HereBlue = Frozen(0x00, 0x66, 0xCC);

    /// <summary>
    /// Id is resolved by Find; When, if set, must return true for the found element before Pick
    /// will use it; Label is the tag text and is also put in the tooltip.
    /// </summary>
    public sealed record Target(string Id, string Does, System.Func<FrameworkElement, bool>? When = null)
    {
        public string Label => "次はここ（" + Does + "）";
    }

    public const string ReadyText = "準備ができました。導入手順はすべて済みました。";

    public const string ReadHelpFirst = "はじめに利用方法を読む";

    // 画面の識別は Window の型名（ScreenOf）
    const string AdminTop = "BrilevioAdminTopWindow";
    const string M05 = "BrilevioAppSettingsWindow";
    const string Company = "BrilevioCompanySettingsWindow";
    const string Users = "BrilevioUsersWindow";
    const string UserEdit = "BrilevioUserEditWindow";
    const string Backup = "BrilevioBackupSettingsWindow";
    const string AppUsers = "BrilevioAppUsersWindow";
    const string AppPermissions = "BrilevioAppPermissionsWindow";

    // 管理者トップの一覧ボタン（中身の Tag が AdminAppEntry）を AppCode で引く印。
    // ボタンの中身は複数の部品なので、名前では引けない
    const string Pm = "@app:project-management";
    const string PcDiagnostic = "@app:pc-diagnostic";

    // 管理者トップ・アプリ設定（m05）のボタン
    public const string Now = "NowButton";
    const string OpenPm = "プロジェクト管理の設定へ";
    /// <summary>
    /// Find strips the 8-character "content:" prefix and compares the rest with a button's string
    /// Content.
    /// </summary>
    const string BackToTop = "content:戻る";
    const string BackToTopDoes = "管理者トップへ戻る";

    public const string WritableResult = "この場所に書けます";

    // 入力欄は使えて空のとき
    static bool EmptyBox(FrameworkElement e) => e is TextBox t && t.IsEnabled && t.Text.Trim().Length == 0;

    // 対象フォルダの欄が空のとき
    static bool FolderEmpty(FrameworkElement e) =>
        Window.GetWindow(e)?.FindName("FolderBox") is TextBox t && t.Text.Trim().Length == 0;

    static bool Enabled(FrameworkElement e) => e.IsEnabled;

    // 行が出ていない＝まだ問い合わせていない
    static bool NoOthersYet(FrameworkElement e) =>
        Window.GetWindow(e) is not BrilevioUsersWindow w || !w.OthersShown;

    // まだ試していないならそちらへ
    static bool FolderNotTested(FrameworkElement e) =>
        e.IsEnabled && Window.GetWindow(e) is BrilevioCompanySettingsWindow w && !w.Tested(false);

    static bool BackupNotTested(FrameworkElement e) =>
        e.IsEnabled && Window.GetWindow(e) is BrilevioCompanySettingsWindow w && !w.Tested(true);

    static bool BackupEmpty(FrameworkElement e) =>
        Window.GetWindow(e)?.FindName("BackupFolderBox") is TextBox t && t.Text.Trim().Length == 0;

    // 最後の手順は 終わったら押す を出し、押した後は説明を指す
    static Target[] MarkDone(int n) =>
    [
        new Target($"ONBOARDING-MARKDONE-{n}", "終わったら押す"),
        new Target($"ONBOARDING-STEP-{n}", "説明を見る"),
    ];

    /// <summary>
    /// Keyed by (step, ScreenOf name); each array is in priority order for Pick. Step 1 on the
    /// non-top screens points back to the admin top: first at an element whose AutomationId or Name
    /// equals the screen's type name, then at the toolbar button whose Content is 戻る.
    /// </summary>
    static readonly Dictionary<(int step, string screen), Target[]> map = new()
    {
        [(1, AdminTop)] = [new Target("ONBOARDING-STEP-1", "説明を見る")],
        [(2, M05)] = [new Target(Now, "現在地を見る")],
        [(3, M05)] = [new Target(OpenPm, "設定を開く")],
        [(4, Company)] =
        [
            new Target("CP-CE-FOLDER", "対象フォルダを入れる", EmptyBox),
            new Target("CP-FOLDER-TEST", "外部確認を押す", FolderNotTested),
        ],
        [(5, Company)] =
        [
            new Target("BACKUP-CE-FOLDER", "バックアップ先を入れる", BackupEmpty),
            new Target("BACKUP-FOLDER-TEST", "外部確認を押す", BackupNotTested),
        ],
        [(6, Users)] = [new Target("U-LOAD-OTHERS", "名簿を出す", NoOthersYet)],
        [(7, UserEdit)] = [new Target("RADIO-CODE-" + LocalUserData.LocalCode, WritableResult)],
        [(8, AppUsers)] = [new Target("APPUSERS-GRANT-SELF", "これを押す")],
        [(9, AppPermissions)] = [new Target("PERMGRID-CHECK-SELF", "印を入れる")],
        [(10, M05)] = [new Target(PcDiagnostic, "開く")],
        [(11, AdminTop)] = MarkDone(11),
        [(12, M05)] = [new Target(Pm, "開く")],
        [(13, AdminTop)] = MarkDone(13),
        // ツールバーの [戻る]。ボタンの文言（Content）で引く
        [(1, M05)] = [new Target(M05, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, Users)] = [new Target(Users, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, Company)] = [new Target(Company, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, Backup)] = [new Target(Backup, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, AppUsers)] = [new Target(AppUsers, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, AppPermissions)] = [new Target(AppPermissions, BackToTopDoes), new Target(BackToTop, "管理者トップへ戻る")],
        [(1, UserEdit)] = [new Target(BackToTop, "管理者トップへ戻る")],
    };

    /// ステップと画面で出す印の並び。
    /// Pick は並びの先頭から、見えていて When を満たし、まだ押されていないものを採る。
    public static IReadOnlyList<Target> TargetsFor(int step, string screen) =>
        map.TryGetValue((step, screen), out var t) ? t : [];

    /// 見出しの読み取り（画面側の確認用。置く・消す判断はここを通らない）
    public static IEnumerable<(int, string)> MappedKeys => map.Keys;

    /// <summary>
    /// Per-window state that lives only as long as its window, because the table does not keep the
    /// window alive.
    /// </summary>
    static readonly ConditionalWeakTable<Window, State> states = new();
    static bool installed;
    /// <summary>
    /// Bold system message font shared by the tag and the ready pill.
    /// </summary>
    static readonly Typeface Face = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    static State StateOf(Window w) => states.GetValue(w, _ => new State());

    /// <summary>
    /// Idempotent, so calling it more than once does not register the class handler twice.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        // どの Window も読み込まれたときに拾う
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { if (s is Window w) { Hook(w); Refresh(w); } }));
    }

    /// <summary>
    /// Hooked guards against attaching the same handlers twice, since both Install's Loaded handler
    /// and Publish call this.
    /// </summary>
    static void Hook(Window w)
    {
        var st = StateOf(w);
        if (st.Hooked) return;
        st.Hooked = true;

        // Activation rechecks the target because other windows may have changed the state this
        // window depends on.
        w.Activated += (_, _) => Refresh(w);
        // 処理済みのクリックも拾う
        w.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => OnClick(w, e)), true);
        // Takes down both adorners and restores the tooltip and ItemStatus of the marked element.
        w.Closed += (_, _) => { Remove(StateOf(w)); RemoveReady(StateOf(w)); };
    }

    /// 印の付いた要素が押されたら記録する。
    /// OriginalSource はボタンの中身のことがあるので、親をたどって印の要素と突き合わせる。
    static void OnClick(Window w, RoutedEventArgs e)
    {
        // Records a click only if its source lies inside the element marked right now; clicks
        // elsewhere just schedule a recheck.
        var st = StateOf(w);
        if (st.Element != null && st.Target != null && IsInside(e.OriginalSource as DependencyObject, st.Element))
            st.Clicked.Add(st.Target.Id);
        Later(w);
    }

    /// <summary>
    /// Walks upward from the click source, so a click on a TextBlock inside a marked button still
    /// counts as the button.
    /// </summary>
    static bool IsInside(DependencyObject? d, DependencyObject target)
    {
        for (; d != null; d = Parent(d))
            if (ReferenceEquals(d, target)) return true;
        return false;
    }

    /// <summary>
    /// Prefers the visual parent and falls back to the logical parent, for content elements such as
    /// Run that have no visual parent.
    /// </summary>
    static DependencyObject? Parent(DependencyObject d) =>
        (d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : null)
        ?? LogicalTreeHelper.GetParent(d);

    /// 判定を後回しにし、重ねて頼まれても一度だけ走らせる
    static void Later(Window w)
    {
        // Pending is cleared inside the queued callback, so any number of requests before it runs
        // produce one Refresh at Background priority, after layout and input are handled.
        var st = StateOf(w);
        if (st.Pending) return;
        st.Pending = true;
        w.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { st.Pending = false; Refresh(w); });
    }

    // ---- ステップを持つ画面から呼ぶ ----

    /// 出しているステップ。Window.Owner をたどり、持ち主が出していれば借りる
    public static int? StepFor(Window w)
    {
        // The first window in the Owner chain that has published wins, even if it published null,
        // so a dialog that publishes null hides its owner's step.
        for (Window? cur = w; cur != null; cur = cur.Owner)
            if (states.TryGetValue(cur, out var st) && st.Published)
                return st.PublishedStep;
        return null;
    }

    /// inside を含む Window にステップを出す
    public static void Publish(FrameworkElement inside, int? step, bool allDone)
    {
        // Accepts either the window itself or any element inside it; an element not yet in a
        // window is ignored.
        var w = inside as Window ?? Window.GetWindow(inside);
        if (w != null) Publish(w, step, allDone);
    }

    /// 画面が今のステップを出す。出していたステップが無くなり全部済みなら、
    /// 準備ができた を一度だけ見せる
    public static void Publish(Window host, int? step, bool allDone)
    {
        // wasStep is null when the window had not published before, so a first Publish with null
        // never shows the ready pill.
        var st = StateOf(host);
        var wasStep = st.Published ? st.PublishedStep : null;
        st.Published = true;
        st.PublishedStep = step;
        Hook(host);
        Refresh(host);
        // Owned windows borrow this step through StepFor, so they have to be refreshed too.
        foreach (Window owned in host.OwnedWindows) Refresh(owned);
        // The pill shows only on the change from some step to no step while allDone is true, and
        // ShowReadyOnce still checks the per-person mark file.
        if (wasStep != null && step == null && allDone) ShowReadyOnce(host, ReadyFolder, FirstHelpGate.CurrentPerson());
    }

    /// <summary>
    /// The short type name, for example BrilevioUsersWindow, which is the screen part of the map
    /// keys.
    /// </summary>
    public static string ScreenOf(Window w) => w.GetType().Name;

    /// <summary>
    /// Null unless an adorner is actually placed, so an element waiting for its adorner layer is
    /// not reported.
    /// </summary>
    public static FrameworkElement? CurrentTarget(Window w) =>
        states.TryGetValue(w, out var st) && st.Adorner != null ? st.Element : null;

    public static string? CurrentLabel(Window w) =>
        states.TryGetValue(w, out var st) && st.Adorner != null ? st.Adorner.Label : null;

    /// <summary>
    /// Counts every NextHereAdorner found on any element in the tree, which lets a caller check
    /// that at most one frame is shown.
    /// </summary>
    public static int CountFrames(Window w)
    {
        var n = 0;
        foreach (var o in Walk(w))
            if (o is UIElement u && AdornerLayer.GetAdornerLayer(u)?.GetAdorners(u) is { } found)
                n += found.Count(a => a is NextHereAdorner);
        return n;
    }

    // ---- 準備ができた ----

    public static string DefaultFolder => Path.Combine(LocalUserData.Root(), "IXVOFEN", Word);
    /// <summary>
    /// Settable so callers can point the mark files somewhere other than DefaultFolder.
    /// </summary>
    public static string ReadyFolder { get; set; } = DefaultFolder;

    // 人ごと。person を正規化したハッシュの先頭12桁をファイル名にする
    public static string ReadyMarkFile(string folder, string person)
    {
        // Trimming and lowercasing make " Name" and "name" share one mark; a null person hashes as
        // the empty string; the first 12 hex characters are the first 6 bytes of the SHA-256
        // digest.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((person ?? "").Trim().ToLowerInvariant()))).Substring(0, 12);
        return Path.Combine(folder, key + "_準備ができました.txt");
    }

    // 印ファイルが無ければ作って見せる。あれば見せない
    public static bool ShowReadyOnce(Window host, string folder, string person)
    {
        var mark = ReadyMarkFile(folder, person);

        // The mark file alone decides; its content is only a timestamp and is never read.
        var alreadyShown = File.Exists(mark);
        if (!alreadyShown)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // If the folder or file cannot be written, the error is swallowed and the pill
                // still shows, and because no mark exists a later call can show it again.
                File.WriteAllText(mark, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            ShowReady(host);
            return true;
        }
        return false;
    }

    /// 準備ができた を今出しているか
    public static bool ReadyIsShowing(Window w) => states.TryGetValue(w, out var s) && s.Ready != null;

    static void ShowReady(Window host)
    {
        var st = StateOf(host);
        // Attaches to the window's Content root; if the window has no UIElement content or no
        // adorner layer, nothing is shown.
        if (st.Ready == null)
            st.Ready = host.Content is UIElement root && AdornerLayer.GetAdornerLayer(root) is { } layer
                ? Add(layer, new ReadyAdorner(root))
                : null;
        if (st.Ready == null) return; // 置く所がない

        // Every call starts its own 8-second timer, which stops itself and removes whatever pill
        // the state holds at that moment.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, host.Dispatcher) { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += (_, _) => { timer.Stop(); RemoveReady(st); };
        timer.Start();
    }

    static ReadyAdorner Add(AdornerLayer layer, ReadyAdorner a)
    {
        layer.Add(a);
        return a;
    }

    static void RemoveReady(State st)
    {
        // Looks the layer up again from the adorned element rather than keeping it, and clears the
        // state even when no layer is found.
        if (st.Ready is { } a && AdornerLayer.GetAdornerLayer(a.AdornedElement) is { } layer) layer.Remove(a);
        st.Ready = null;
    }

    /// 準備ができた（緑のピル）
    public sealed class ReadyAdorner : Adorner
    {
        static readonly Brush Green = Frozen(46, 125, 50);

        /// <summary>
        /// Not hit-testable, so clicks pass through the pill to the controls under it.
        /// </summary>
        public ReadyAdorner(UIElement adorned) : base(adorned) { IsHitTestVisible = false; }

        protected override void OnRender(DrawingContext dc)
        {
            var t = Text(this, ReadyText, 14, Brushes.White);
            const double H = 36, Pad = 16;
            // The pill is the text width plus 16 on each side, centred in the adorned element but
            // never closer than 8 to its left edge; a height of 36 with radius 18 gives fully
            // round ends.
            var w = t.Width + Pad * 2;
            var x = Math.Max(8, (AdornedElement.RenderSize.Width - w) / 2);
            const double y = 12;
            dc.DrawRoundedRectangle(Green, null, new Rect(x, y, w, H), H / 2, H / 2);
            dc.DrawText(t, new Point(x + Pad, y + (H - t.Height) / 2));
        }
    }

    /// <summary>
    /// Central recheck, called on load, activation, Publish, and from Later after clicks or control
    /// changes.
    /// </summary>
    public static void Refresh(Window w)
    {
        var st = StateOf(w);
        var gate = FirstHelpGate.IsActive(w);
        var step = gate ? null : StepFor(w); // 利用方法を読むまではステップの印を出さない
        // AppliedStep starts at -1, which no step or null equals, so the first Refresh always
        // counts as a change; any step or gate change forgets earlier clicks.
        if (step != st.AppliedStep || gate != st.AppliedGate)
        {
            st.Clicked.Clear();
            st.AppliedStep = step;
            st.AppliedGate = gate;
        }
        // While the help gate is active only the help button is marked and the step is ignored;
        // Watch is passed so that every found target gets change handlers.
        var pick = gate ? HelpButton(w)
            : step is { } s ? Pick(w, s, st.Clicked, e => Watch(w, st, e)) : null;
        if (pick is not { } p) { Remove(st); return; }
        var (el, t) = p;

        // 同じ対象を引いているなら置き直さない
        if (st.Adorner != null && ReferenceEquals(st.Element, el) && st.Target == t) { st.Adorner.InvalidateVisual(); return; }
        // Reached only when the element or target differs, or no adorner is placed yet; keeping
        // the same adorner otherwise avoids churn while repeated Refresh calls only repaint.
        Remove(st);
        Place(w, st, el, t);
    }

    // 利用方法のボタン
    static (FrameworkElement, Target)? HelpButton(Window w) =>
        Find(w, "CTRL-QUICKHELP-OPEN") is { } el ? (el, new Target("CTRL-QUICKHELP-OPEN", ReadHelpFirst)) : null;

    /// <summary>
    /// Tries targets in map order and takes the first that is found, visible, allowed by When and
    /// not yet clicked. For MarkDone(11), before any click it returns MARKDONE-11; once that is
    /// clicked it returns STEP-11; once both are clicked it falls back to STEP-11.
    /// </summary>
    public static (FrameworkElement, Target)? Pick(Window w, int step, IReadOnlySet<string> clicked, System.Action<FrameworkElement>? watch = null)
    {
        (FrameworkElement, Target)? seen = null;
        foreach (var t in TargetsFor(step, ScreenOf(w)))
        {
            var el = Find(w, t.Id);
            if (el == null) continue;
            watch?.Invoke(el);
            if (!Shown(el, w)) continue;
            if (t.When != null && !t.When(el)) continue;
            // seen is overwritten at each clicked match, so the fallback is the last clicked
            // target in list order, not the most recent click.
            if (clicked.Contains(t.Id)) { seen = (el, t); continue; }
            return (el, t);
        }
        return seen; // どれも押し済みなら最後に押したものを指す
    }

    /// 表示・使える状態・入力が変わったら判定し直す
    static void Watch(Window w, State st, FrameworkElement el)
    {
        // Watched keeps handlers from being added more than once per element.
        if (!st.Watched.Add(el)) return;
        el.IsVisibleChanged += (_, _) => Later(w);
        el.IsEnabledChanged += (_, _) => Later(w);
        if (el is TextBox t) t.TextChanged += (_, _) => Later(w);
    }

    static bool Shown(FrameworkElement el, Window w)
    {
        // 自分か親のどれかが Visible でなければ見えていない
        for (DependencyObject? cur = el; cur != null && cur != w; cur = Parent(cur))
            if (cur is UIElement u && u.Visibility != Visibility.Visible) return false;
        // Stops at the window without checking it, so only the element and its ancestors below the
        // window decide.
        return true;
    }

    /// 論理ツリーと見た目のツリーの両方をたどる。同じ要素は一度だけ返す
    static IEnumerable<DependencyObject> Walk(DependencyObject root)
    {
        // Depth-first with an explicit stack; the seen set drops elements reached through both the
        // logical and the visual tree.
        var seen = new HashSet<DependencyObject>();
        var todo = new Stack<DependencyObject>();
        todo.Push(root);
        while (todo.Count > 0)
        {
            var d = todo.Pop();
            if (!seen.Add(d)) continue;
            yield return d;
            foreach (var o in LogicalTreeHelper.GetChildren(d))
                if (o is DependencyObject c) todo.Push(c);
            // Visual children are pushed in reverse so that child 0 is popped first, and they are
            // popped before the logical children pushed just above.
            if (d is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var i = VisualTreeHelper.GetChildrenCount(d) - 1; i >= 0; i--)
                    todo.Push(VisualTreeHelper.GetChild(d, i));
        }
    }

    /// 識別は3通り:
    ///   "@app:"    = 一覧ボタン。中身の Tag の AdminAppEntry.AppCode で引く
    ///   "content:" = 文言を Content に持つボタン
    ///   それ以外   = AutomationProperties.AutomationId か x:Name
    public static FrameworkElement? Find(Window w, string id)
    {
        // Only the plain id form prefers a visible match; the two prefixed forms return their
        // first match in walk order whether it is shown or not.
        FrameworkElement? hidden = null; // 表示中が1つも無ければ隠れたものを指す
        foreach (var o in Walk(w))
        {
            if (o is not FrameworkElement e) continue;
            FrameworkElement? hit = null;
            if (id.StartsWith("@app:", StringComparison.Ordinal))
            {
                if (e is not ButtonBase b || b.Content is not FrameworkElement c) continue;
                // Substring(5) removes "@app:", so "@app:pc-diagnostic" compares AppCode with
                // "pc-diagnostic".
                if (c.Tag is not AdminAppEntry entry || entry.AppCode != id.Substring(5)) continue;
                return e;
            }
            if (id.StartsWith("content:", StringComparison.Ordinal))
            {
                if (e is not ButtonBase b || b.Content is not string t || t != id.Substring(8)) continue;
                return e;
            }
            // An element matches if either its AutomationId or its x:Name equals the id.
            if (AutomationProperties.GetAutomationId(e) == id || e.Name == id) hit = e;
            if (hit == null) continue;
            if (Shown(hit, w)) return hit;
            hidden ??= hit;
        }
        return hidden;
    }

    static void Place(Window w, State st, FrameworkElement el, Target t)
    {
        // Elements not yet in a loaded tree have no adorner layer, and State is left empty here so
        // the next Refresh tries again.
        var layer = AdornerLayer.GetAdornerLayer(el);
        if (layer == null)
        {
            // 取り付く層がまだない。読み込まれたら一度だけやり直す
            RoutedEventHandler? h = null;
            // The handler unhooks itself, so one Loaded leads to one retry through Later.
            h = (_, _) => { el.Loaded -= h; Later(w); };
            el.Loaded += h;
            return;
        }
        var ad = new NextHereAdorner(el, t.Label);
        layer.Add(ad);
        st.Element = el;
        st.Target = t;
        st.Adorner = ad;
        // ReadLocalValue keeps only locally set values, so styled or inherited tooltips are not
        // copied back over the element later.
        st.OldTip = el.ReadLocalValue(FrameworkElement.ToolTipProperty);
        st.OldStatus = el.ReadLocalValue(AutomationProperties.ItemStatusProperty);
        // 理由をホバーで見せる。元のツールチップは後ろに残す
        el.ToolTip = el.ToolTip is string s && s.Length > 0 ? t.Label + "\n" + s : t.Label;
        // 読み上げ用に状態を付ける
        AutomationProperties.SetItemStatus(el, Word);
    }

    static void Remove(State st)
    {
        // Restores only when an adorner was actually placed; either way every field is reset so
        // the next Place starts clean.
        if (st.Element is { } el && st.Adorner is { } ad)
        {
            AdornerLayer.GetAdornerLayer(el)?.Remove(ad);
            Restore(el, FrameworkElement.ToolTipProperty, st.OldTip);
            Restore(el, AutomationProperties.ItemStatusProperty, st.OldStatus);
        }
        st.Element = null;
        st.Target = null;
        st.Adorner = null;
        st.OldTip = st.OldStatus = null;
    }

    // 元に値が無かったものは ClearValue で戻す
    static void Restore(DependencyObject d, DependencyProperty p, object? old)
    {
        // UnsetValue means there was no local value; clearing rather than setting brings back
        // styles and inheritance.
        if (old == null || old == DependencyProperty.UnsetValue) d.ClearValue(p);
        else d.SetValue(p, old);
    }

    /// 赤い枠と「次はここ」のタグを描く
    public sealed class NextHereAdorner : Adorner
    {
        public string Label { get; }

        public NextHereAdorner(UIElement adorned, string label) : base(adorned)
        {
            Label = label;
            // Not hit-testable, so the frame and tag never block clicks on the control they mark.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var size = AdornedElement.RenderSize;
            // The frame sits 3 units outside the element on each side, drawn with the shared red
            // pen.
            var f = new Rect(-3, -3, size.Width + 6, size.Height + 6);
            dc.DrawRoundedRectangle(null, new Pen(Red, Thickness), f, 8, 8);

            var t = Text(this, Label, 11, Brushes.White);
            // Default tag is 22 high, text width plus 20 wide, sitting 3 above the frame and
            // starting at its left edge.
            var tag = new Rect(f.Left, f.Top - 3 - 22, t.Width + 20, 22);

            // タグの置き場は TagPlace で決める
            if (VisualTreeHelper.GetParent(this) is UIElement host)
            {
                // TranslatePoint and TransformToVisual can throw InvalidOperationException when
                // the element and host share no visual tree; the default tag position is kept
                // then.
                try
                {
                    // 重ねたくない要素（ボタン・ボタン外の文字・決まったパネル）を集める
                    var p = AdornedElement.TranslatePoint(new Point(0, 0), host);
                    var others = new List<Rect>();
                    var window = Window.GetWindow(AdornedElement);
                    if (window != null)
                        foreach (var o in Walk(window))
                        {
                            // Buttons, TextBlocks outside buttons, and elements whose AutomationId
                            // is one of the three panel ids count as obstacles; the marked element
                            // itself is skipped.
                            var wanted = o is ButtonBase || o is TextBlock && !InsideButton(o)
                                || o is FrameworkElement fe && AutomationProperties.GetAutomationId(fe) is "AICHAT-PANEL" or "M01-EXPLORER" or "M01-NOTICES";
                            if (!wanted || o is not FrameworkElement q || ReferenceEquals(q, AdornedElement)
                                || !q.IsVisible || q.ActualWidth <= 0) continue;
                            try { others.Add(q.TransformToVisual(host).TransformBounds(new Rect(q.RenderSize))); }
                            catch (InvalidOperationException) { }
                        }

                    // The frame is shifted into host coordinates for TagPlace, and the result is
                    // shifted back into adorner coordinates for drawing.
                    f.Offset(p.X, p.Y);
                    tag = TagPlace(f, tag.Size, host.RenderSize, others);
                    tag.Offset(-p.X, -p.Y);
                }
                catch (InvalidOperationException) { }
            }
            // The red frame has already been drawn, so an element whose tag has no room still
            // shows its frame.
            if (tag.IsEmpty) return; // 今の窓には収まる場所がない
            dc.DrawRoundedRectangle(Red, null, tag, 11, 11);
            dc.DrawText(t, new Point(tag.X + 10, tag.Y + (tag.Height - t.Height) / 2));
        }
    }

    /// タグの置き場の計算。上・右上・下・右・左の順に、窓に収まり他と重ならない所を採る。
    /// 無ければ上下へ半分ずつずらして探し、どこにも無ければ Rect.Empty を返す
    public static Rect TagPlace(Rect frame, Size tag, Size window, IEnumerable<Rect> others)
    {
        // Clamps x so the tag ends at the window's right edge and never starts left of 0; y is
        // left as given.
        Rect Fit(double x, double y)
        {
            // 右端からはみ出すなら窓に収まるよう寄せる
            if (window.Width > 0 && x + tag.Width > window.Width) x = window.Width - tag.Width;
            return new Rect(Math.Max(0, x), y, tag.Width, tag.Height);
        }

        // A window size of 0 or less in a dimension means no limit there; the right edge may
        // overshoot by half a unit.
        bool Inside(Rect r) => r.Left >= 0 && r.Top >= 0
            && (window.Height <= 0 || r.Bottom <= window.Height)
            && (window.Width <= 0 || r.Right <= window.Width + 0.5); // 丸めでわずかに出るのは許す

        // Example: frame (10, 5, 100, 30) with a tag of 80 by 22 gives above y = 5 - 3 - 22 = -20,
        // which fails Inside, so the next candidate is tried; below at y = 38 is taken if nothing
        // overlaps it.
        var above = Fit(frame.Left, frame.Top - 3 - tag.Height);
        var below = Fit(frame.Left, frame.Bottom + 3);
        // Right and left side candidates skip Fit, so Inside alone rejects them when they leave
        // the window.
        var sides = new[]
        {
            above,
            Fit(frame.Right - tag.Width, frame.Top - 3 - tag.Height),
            below,
            new Rect(frame.Right + 3, frame.Top + (frame.Height - tag.Height) / 2, tag.Width, tag.Height),
            new Rect(frame.Left - 3 - tag.Width, frame.Top + (frame.Height - tag.Height) / 2, tag.Width, tag.Height),
        };
        var o = new List<Rect>(others);
        foreach (var r in sides)
            if (Inside(r) && !o.Any(t => t.IntersectsWith(r))) return r;
        // With a 22-high tag the step is 11, so 30 rounds reach up to 330 beyond the first above
        // and below positions.
        var half = Math.Max(6, tag.Height / 2);
        for (var i = 1; i <= 30; i++)
        {
            Rect[] ext =
            [
                Fit(frame.Left, frame.Top - 3 - tag.Height - i * half),
                Fit(frame.Left, frame.Bottom + 3 + i * half),
                Fit(frame.Right - tag.Width, frame.Top - 3 - tag.Height - i * half),
                Fit(frame.Right - tag.Width, frame.Bottom + 3 + i * half),
            ];
            foreach (var r in ext)
                if (Inside(r) && !o.Any(t => t.IntersectsWith(r))) return r;
        }
        // Callers must check IsEmpty before drawing the tag.
        return Rect.Empty;
    }

    // ボタンの中の TextBlock はボタンとして数える
    static bool InsideButton(DependencyObject d)
    {
        // Follows only visual parents.
        for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is ButtonBase) return true;
        return false;
    }

    /// <summary>
    /// Uses the ja-JP culture for the Japanese labels and the visual's DPI so the text is measured
    /// and drawn at the right pixel size.
    /// </summary>
    static FormattedText Text(Visual v, string s, double size, Brush brush) => new(
        s, CultureInfo.GetCultureInfo("ja-JP"), FlowDirection.LeftToRight,
        Face, size, brush, VisualTreeHelper.GetDpi(v).PixelsPerDip);

    /// <summary>
    /// Frozen brushes are immutable and can be shared by every adorner.
    /// </summary>
    static Brush Frozen(byte r, byte g, byte b)
    {
        var x = new SolidColorBrush(Color.FromRgb(r, g, b));
        x.Freeze();
        return x;
    }

    sealed class State
    {
        /// <summary>
        /// Published tells whether the window has set a step at all; PublishedStep may still be
        /// null when it has.
        /// </summary>
        public bool Published;
        public int? PublishedStep;
        public bool Hooked;
        public bool AppliedGate;
        public FrameworkElement? Element;
        public Target? Target;
        public NextHereAdorner? Adorner;
        public object? OldTip;
        public object? OldStatus;
        public ReadyAdorner? Ready;
        public bool Pending;
        /// <summary>
        /// Starts at -1 so the first Refresh always sees a change.
        /// </summary>
        public int? AppliedStep = -1;
        /// <summary>
        /// Target ids clicked while marked during the current step and gate; ordinal comparison.
        /// </summary>
        public readonly HashSet<string> Clicked = new(StringComparer.Ordinal);
        /// <summary>
        /// Elements that already have change handlers attached.
        /// </summary>
        public readonly HashSet<FrameworkElement> Watched = new();
    }
}
