/*
 * Runs the administrator's top window. It builds one card per contracted app, a notice list, a
 * device health list read from the server, and a button that pauses or resumes the employees'
 * project-management app. It also fills a right column with the onboarding guide and an AI chat.
 * The constructor ties window load, activation and outside change events to RefreshAsync.
 * RefreshAsync repaints the cards and notices, then calls ApplyMode, which works out Stage; Gate
 * checks Stage before the users, devices or app screens open. The right column is split by
 * FitRightColumn through RightColumnBudget, which uses the measured height of the leading notices
 * kept in 一件目の高さ and 版の知らせを優先.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf.Controls;

#nullable disable
namespace LandeRia.Wpf;

public partial class BrilevioAdminTopWindow : Window, IOnboardingHost
{
    /// <summary>点検の結果を取りに行く口。</summary>
    public const string HealthPath = "api/v3/admin/company/health";

    /// <summary>まだ誰も点検していない時と、点検の結果を読めなかった時で、出す文を分けて隠さない。</summary>
    public const string HealthEmptyText =
        "まだ点検の結果は届いていません。社員の PC の AIレスキューで［点検して送る］を押すと、ここに出ます。";
    /// <summary>
    /// ShowHealth uses this text when the reply or its device list is null, which covers a failed
    /// request, a non-success status and a body that could not be read. HealthEmptyText is kept for
    /// a list that arrived but has no devices.
    /// </summary>
    public const string HealthOfflineText = "NWSサーバーにつながらないため、点検の結果を読めませんでした。";

    private readonly AuthDatabase database;
    private readonly string dataFolder;
    private readonly StoredUser who;
    private readonly IReadOnlyList<AdminAppEntry> apps;
    /// <summary>
    /// Passed on to the settings, app-users and company windows; when the constructor gets null it
    /// uses AppPermissionClient.FromEnvironment().
    /// </summary>
    private readonly AppPermissionClient client;
    private readonly OnboardingPanel onboarding;
    /// <summary>
    /// Holds the project-management snapshot from the last finished RefreshAsync, so
    /// ShowOnboardingPanel can reopen the guide without another read; it stays null until the first
    /// refresh ends.
    /// </summary>
    private AppSettingsSnapshot lastPmSnapshot;

    /// <summary>
    /// Tag set on notice boxes that are update notices; RenderNotices and 先頭の高さ compare against it
    /// with Equals to find and measure them.
    /// </summary>
    private const string UpdateNoticeTag = "新しい版の知らせ";
    /// <summary>
    /// Set by RefreshAsync only when a new-version notice exists, before the second render, so
    /// RenderNotices can add the manual button; when no such notice comes back it keeps its earlier
    /// value.
    /// </summary>
    private bool 手順書あり;
    /// <summary>
    /// True when any rendered notice box carries UpdateNoticeTag; FitRightColumn passes it to
    /// RightColumnBudget as updateFirst.
    /// </summary>
    private bool 版の知らせを優先;

    /// <summary>
    /// Reserved for the AI chat in RightColumnBudget and also set as the chat panel's MinHeight, so
    /// the budget and the real control agree.
    /// </summary>
    public const double ChatMinHeight = 180d;
    public const double NoticeMinHeight = 40d;
    public const string MailUsersLabel = "AIメールを使う社員を選ぶ";

    /// <summary>
    /// The project-management settings window that is open now, if any, so OpenSettings can bring
    /// it forward instead of making a second one.
    /// </summary>
    private BrilevioAppSettingsWindow openSettings;

    /// <summary>点検の段の色（赤・橙・それ以外）。</summary>
    public static System.Windows.Media.Color HealthColor(string level) => level switch
    {
        "red" => System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28),
        "orange" => System.Windows.Media.Color.FromRgb(0xC2, 0x41, 0x0C),
        _ => System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8),
    };

    /// <summary>
    /// Always returns at least two lines, the name with the email and then the level text, because
    /// ShowHealth reads lines[0] and lines[1] without checking. A null Problems list adds nothing.
    /// For example, a device with two problems and WeakIdentity set gives five lines.
    /// </summary>
    public static IReadOnlyList<string> HealthLines(HealthDevice d, string weakText)
    {
        var lines = new List<string> { d.PcName + "（" + d.Email + "）", d.LevelText };
        foreach (var p in d.Problems ?? Array.Empty<HealthProblem>())
            lines.Add($"・{p.Product}：{p.Text}（{p.Count} 回）");
        if (d.WeakIdentity) lines.Add("・" + weakText);
        return lines;
    }
    /// <summary>点検の結果を読む。読めなかった時は null を渡す（隠さない）。</summary>
    private async Task LoadHealthAsync()
    {
        // Stays null on a non-success status as well as on a caught error, so a server error shows
        // the same offline text as a lost connection.
        HealthReply? reply = null;
        try
        {
            // The client has an 8-second timeout. A timeout surfaces as TaskCanceledException,
            // which the filter below catches; any exception type outside the filter leaves this
            // async method.
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(8));
            using var r = await http.GetAsync(HealthPath);
            if (r.IsSuccessStatusCode)
                reply = await r.Content.ReadFromJsonAsync<HealthReply>(
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            reply = null;
        }
        // Runs on the UI thread after the awaits, because no ConfigureAwait is used and the call
        // starts from a WPF Loaded handler.
        ShowHealth(reply);
    }

    /// <summary>台数ぶんの枝を出す。赤・橙を先に並べる。</summary>
    private void ShowHealth(HealthReply? reply)
    {
        // Clearing first makes every load replace the earlier branches instead of adding to them.
        HealthPanel.Children.Clear();
        var devices = reply?.Devices;
        if (devices == null) { HealthPanel.Children.Add(Small(HealthOfflineText)); return; }
        if (devices.Count == 0) { HealthPanel.Children.Add(Small(HealthEmptyText)); return; }
        var weakText = reply!.WeakIdentityText ?? "見分けが弱い";
        // Red sorts first, orange second and every other level last, with the PC name as
        // tiebreaker. For example, B orange, A blue and C red come out as C, B, A.
        foreach (var d in devices.OrderBy(x => x.Level switch { "red" => 0, "orange" => 1, _ => 2 }).ThenBy(x => x.PcName))
        {
            // One brush serves both the level line's text colour and the branch's left stripe.
            var ink = new SolidColorBrush(HealthColor(d.Level));
            var stack = new StackPanel();
            var lines = HealthLines(d, weakText);
            stack.Children.Add(new TextBlock { Text = lines[0], FontWeight = FontWeights.Bold, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = lines[1], FontSize = 11, Foreground = ink, TextWrapping = TextWrapping.Wrap });
            foreach (var line in lines.Skip(2))
                stack.Children.Add(new TextBlock { Text = line, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 0, 0) });
            var branch = new Border
            {
                BorderBrush = ink, BorderThickness = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(6, 3, 4, 3), Margin = new Thickness(0, 0, 0, 6), Child = stack,
            };
            // The automation name joins all lines, so a screen reader hears the whole device entry
            // as one item.
            AutomationProperties.SetName(branch, string.Join(" ", lines));
            HealthPanel.Children.Add(branch);
        }
        // reply is not null here because devices was not null; the footnote is added after all
        // branches and only when its text is non-empty.
        var noCheck = reply.NoIdentityCheckText;
        if (noCheck is { Length: > 0 }) HealthPanel.Children.Add(Small("※" + noCheck));
    }

    /// <summary>
    /// Grey 10-point wrapped text used for the health panel's one-line messages; it is a different
    /// overload from Small(Button) further down.
    /// </summary>
    private static TextBlock Small(string text) => new()
    {
        Text = text, FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
    };

    /// <summary>導入の段（あと何を出してよいか）。</summary>
    public SetupStep Stage { get; private set; }

    /// <summary>操作を止めて段の名を伝える（止めたら true。呼び元は何もしない）。その段まで進んだら通る。</summary>
    private bool Gate(string what)
    {
        // SetupStages.Blocked returns null when the current Stage allows `what`; otherwise it
        // returns the message to show.
        var blocked = SetupStages.Blocked(Stage, what);
        if (blocked == null) return false;
        // 社員の段で一覧を読めなかった時は、そのことも添える。
        if (Stage == SetupStep.Employees && BrilevioUsersWindow.LastServerReadFailed == true)
            blocked += "\n（NWSサーバーから社員の一覧を読めませんでした。つながっている時に、もう一度管理者トップを開いてください。）";
        // After the message is shown, true tells the caller to stop; every caller in this window
        // returns at once.
        CompanyFolderGate.Notify(this, blocked);
        return true;
    }

    /// <summary>アプリのコードごとのカード。</summary>
    private readonly Dictionary<string, Border> cards = new(StringComparer.Ordinal);
    /// <summary>会社フォルダの中を見せる部品。</summary>
    private readonly FolderExplorer explorer = new();

    /// <summary>いまの案内の形（a／now／d）。</summary>
    public string LayoutMode { get; private set; } = "";

    /// <summary>
    /// Starts at infinity so that, before any notice is measured, RightColumnBudget skips its
    /// update-first branch and its Min(firstNotice, …) gives the notice area whatever the guide
    /// does not take.
    /// </summary>
    private double 一件目の高さ = double.PositiveInfinity;

    public BrilevioAdminTopWindow(AuthDatabase database, string dataFolder, StoredUser who, IReadOnlyList<AdminAppEntry> apps, AppPermissionClient? client = null)
    {
        this.database = database;
        this.dataFolder = dataFolder;
        this.who = who;
        this.apps = apps;
        // A null client falls back to the one built from the environment.
        this.client = client ?? AppPermissionClient.FromEnvironment();
        // Must run before any named XAML element, such as VersionText or AdminBar, is touched
        // below.
        InitializeComponent();
        VersionText.Text = AltaRo.BrilevioVersion.DisplayText;
        // 契約の終わりが近い時は先に告げる。
        if (BrilevioLoginWindow.LastCentralSession is { } admCentral)
            ContractLine.Apply(ContractText, ContractLine.ForAdmin(admCentral.ContractKind, admCentral.ContractEndDate, admCentral.ContractDaysLeft));
        // お知らせに添える契約の知らせは、NWSサーバーのログインが返した文を使う。
        ContractNotice = BrilevioLoginWindow.LastCentralSession?.ContractNotice;
        AdminBar.ShowVersion = true;                          // 管理者の上段だけは版を見せる
        // Each Loaded handler in this constructor is a separate async lambda, so they start one
        // after another but none waits for the ones before it to finish.
        Loaded += async (_, _) => await UpdateOneClick.ReleaseLeftoverHoldAsync();
        AddRescueButton();
        // 社員のプロジェクト管理を止める／止めるのをやめるボタンも、同じアプリの欄に置く。
        AddUpdateHoldButton();
        // パスワード変更ボタンは下段から外し、上段に置く。
        if (ChangePasswordButton.Parent is Panel bottomPanel) bottomPanel.Children.Remove(ChangePasswordButton);
        ChangePasswordButton.Margin = new Thickness(0);
        ChangePasswordButton.MinWidth = 0;
        ChangePasswordButton.Padding = new Thickness(10, 2, 10, 2);
        ChangePasswordButton.FontSize = 11;
        AdminBar.ShowAccountButton(ChangePasswordButton);
        var admName = BrilevioUserDetailWindow.NameOf(who.DisplayName, who.UserName);
        // When NameOf returns the placeholder name, the login name is shown in the bar instead.
        BrilevioAdminBar.CurrentUser = admName == "名前未設定" ? who.UserName : admName;
        BrilevioAdminBar.CurrentEmail = who.UserName;
        AdminBar.User = BrilevioAdminBar.CurrentUser;
        AiChatHost.Child = AiChat.BuildPanel("管理者トップ", "BrilevioAdminTopWindow", "project-management",
            "AI：この画面のことを聞けます。例：『はじめに何をする？』『お知らせの赤は何？』", null, false);
        // A NaN height lets the chat panel stretch with its host, and the MinHeight matches the
        // ChatMinHeight that RightColumnBudget holds back.
        if (AiChatHost.Child is FrameworkElement chatBody) { chatBody.Height = double.NaN; chatBody.MinHeight = ChatMinHeight; }
        if (AiChatHost.Child is FrameworkElement chatAgainBody) { chatAgainBody.Height = double.NaN; chatAgainBody.MinHeight = ChatMinHeight; }
        // 右の列の丈が変わったら配りなおす。
        AiChatHost.VerticalAlignment = VerticalAlignment.Stretch;
        // Any change in the right column's height sends it back through RightColumnBudget.
        RightPane.SizeChanged += (_, _) => FitRightColumn();
        // 導入の案内は右の列に出す。
        onboarding = new OnboardingPanel("BrilevioAdminTopWindow", FirstHelpGate.CurrentPerson());
        OnboardingHost.Child = onboarding.Root;
        // Changed from the guide triggers a full refresh, which reads everything again;
        // StateChanged only re-applies the layout mode.
        onboarding.Changed += async () => await RefreshAsync();
        onboarding.StateChanged += ApplyMode;
        // 「はじめに」が閉じたら、この窓の形を決め直す。
        Action<Window> firstDone = w => { if (ReferenceEquals(w, this)) ApplyMode(); };
        FirstHelpGate.Released += firstDone;
        Closed += (_, _) => FirstHelpGate.Released -= firstDone;
        ExplorerHost.Child = explorer.Root;
        // フォルダの部品からも会社の設定を開く。
        explorer.OpenCompanyButton.Click += (_, _) => Company_Click(CompanyButton, new RoutedEventArgs());
        // Must come before the refresh on Loaded, because RefreshAsync and ApplyMode look cards up
        // in the cards dictionary that BuildCards fills.
        BuildCards();
        Loaded += async (_, _) => await RefreshAsync();
        // 点検の結果は開いた時に NWSサーバーから読む。
        Loaded += async (_, _) => await LoadHealthAsync();
        // ディスクの空きが変わったら読み直す。
        DiskWatch.WhenChanged(this, async () => await RefreshAsync());
        // PC 診断の結果が変わったら読み直す（閉じたら受けるのをやめる）。
        Action pcChanged = () => Dispatcher.BeginInvoke(ReadAgainSoon);
        PcDiagnosticDone.Changed += pcChanged;
        Closed += (_, _) => PcDiagnosticDone.Changed -= pcChanged;
        // 前面に来た時にも確かめる。
        Activated += (_, _) => { if (!PcDiagnosticDone.CheckPending(DateTime.UtcNow)) ReadAgainSoon(); };
    }

    /// <summary>短いあいだに何度も読みに行かない（読みの途中で呼ばれたら、終わってからもう一度読む）。</summary>
    public async void ReadAgainSoon()
    {
        // A call that arrives during a reread only sets もう一度, and the running loop does one more
        // pass. For example, three calls during one refresh still cause just one extra
        // RefreshAsync. The loop also ends once the window is no longer loaded.
        if (読み直し中) { もう一度 = true; return; }
        読み直し中 = true;
        // Only the listed exception types are logged; being async void, any other type goes to the
        // dispatcher. The finally block clears 読み直し中 so later calls can start a new loop.
        try { do { もう一度 = false; await RefreshAsync(); } while (もう一度 && IsLoaded); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or TaskCanceledException or System.IO.IOException)
        { AppLog.Write("管理者トップの読み直しで止まった：" + ex.GetType().Name); }
        finally { 読み直し中 = false; }
    }

    private bool 読み直し中;
    private bool もう一度;

    /// <summary>読み直しの最中か。</summary>
    public bool ReadingAgain => 読み直し中;

    /// <summary>保管先を決めたか。</summary>
    private bool? FolderChosen => CompanyFolderGate.CurrentFolder() == null ? (bool?)false : true;
    /// <summary>
    /// Null means project management is not among the contracted apps, so installation does not
    /// apply; otherwise it reports whether the progress board is installed next to the running
    /// program.
    /// </summary>
    private bool? ProgressBoardInstalled =>
        System.Linq.Enumerable.Any(apps, a => a.AppCode == "project-management")
            ? AppInstallPlaces.IsInstalled("brilevio.progressboard", AppContext.BaseDirectory)
            : null;

    /// <summary>導入の案内を開き直す。</summary>
    public void ShowOnboardingPanel() => onboarding.ForceShow(FolderChosen, lastPmSnapshot, ProgressBoardInstalled, null);

    /// <summary>社員のプロジェクト管理を止める／止めるのをやめるボタン。</summary>
    private void AddUpdateHoldButton()
    {
        // Adds a note and a button to AppsCardPanel whose look follows the server's hold state.
        // While holding, the button offers "complete". Otherwise UpdateDecision.Decide picks grey
        // (disabled), orange (confirmation needed) or blue. The local functions share b, note and
        // lastCheck through the closure.
        const string NoConnection = "NWSサーバーにつながらないため、変えられませんでした。つながってから、もう一度押してください。";
        const string LossWarning = "このまま更新すると、その PC で保存していない入力が失われることがあります。";
        var note = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        var b = new Button { Style = (Style)TryFindResource("BrilevioButton"), MinWidth = 150, MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        // The style's own brushes are saved before any SetColor call, so the grey case can put
        // them back; lastCheck keeps the check last painted, for repainting after a stop.
        var baseBack = b.Background; var baseFore = b.Foreground; UpdateDecision.Check lastCheck = null;

        // A not-holding state with empty fields, used when the server gives no live state but the
        // button should still show.
        static UpdateHoldGate.HoldState NotHolding() => new UpdateHoldGate.HoldState(false, 0L, null, null, null);

        // True only when the administrator picks the "update anyway" choice in the orange warning
        // dialog.
        bool AskOrange(UpdateDecision.Check check) =>
            ConfirmDialog.Show(this, "まだログアウトを確かめられていない PC があります", UpdateDecision.SecondLines(check), LossWarning,
                "それでも更新する", "やめる", new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC2, 0x41, 0x0C)), true);

        void SetColor(UpdateDecision.Color color)
        {
            // Tooltips are allowed on a disabled button, so the reason stays readable while it is
            // grey.
            ToolTipService.SetShowOnDisabled(b, true);
            switch (color)
            {
                case UpdateDecision.Color.Gray:
                    b.IsEnabled = false;
                    b.Background = baseBack;
                    b.Foreground = baseFore;
                    break;
                case UpdateDecision.Color.Orange:
                    b.IsEnabled = true;
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC2, 0x41, 0x0C));
                    b.Foreground = Brushes.White;
                    break;
                default:
                    b.IsEnabled = true;
                    b.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8));
                    b.Foreground = Brushes.White;
                    break;
            }
            // The click handler's finally block and the poll timer read this tag to tell grey
            // apart from other colours; PaintHold replaces it with the string "holding" while a
            // hold is active.
            b.Tag = color;
        }

        void PaintHold(UpdateHoldGate.HoldState s, UpdateDecision.Check check)
        {
            // A null state means the server could not be read, so the note and the button are
            // hidden together.
            if (s == null) { note.Visibility = b.Visibility = Visibility.Collapsed; return; }
            note.Visibility = b.Visibility = Visibility.Visible;
            lastCheck = check;
            if (s.Holding)
            {
                // ChangedAtUtc is parsed round-trip and shown in local time as hours and minutes;
                // text that cannot be parsed gives the sentence without a time.
                note.Text = DateTime.TryParse(s.ChangedAtUtc, null, DateTimeStyles.RoundtripKind, out var since)
                    ? $"社員のプロジェクト管理を止めています（{since.ToLocalTime():HH:mm} から）"
                    : "社員のプロジェクト管理を止めています。";
                b.Content = HoldLabel("完了（止めるのをやめる）");
                AutomationProperties.SetAutomationId(b, "M01-UPDATE-HOLD-COMPLETE");
                SetColor(UpdateDecision.Color.Blue);
                b.Tag = "holding";
                return;
            }
            // Decide gives both the colour and the reason; the reason appears as the note and as
            // the tooltip.
            var (color, why) = UpdateDecision.Decide(check);
            note.Text = why;
            b.ToolTip = why;
            b.Content = HoldLabel("社員のプロジェクト管理を止める");
            AutomationProperties.SetAutomationId(b, "M01-UPDATE-HOLD-STOP");
            SetColor(color);
        }

        async Task StopAsync(bool proceed, UpdateDecision.Check seen, int depth = 0)
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            // Sends the unconfirmed PCs the administrator saw, or null when no check was seen.
            var reply = await UpdateDecision.StopAsync(http, proceed, seen?.UnconfirmedPcs, CancellationToken.None);
            if (reply.State != null)
            {
                AppLog.Write(!proceed
                    ? "アップデートの停止：社員のプロジェクト管理を止めた"
                    : $"アップデートの停止：確かめの済んでいない PC（{seen?.UnconfirmedPcs.Count ?? 0} 台）があるまま［それでも更新する］で止めた（一覧は NWSサーバーの記録）");
                PaintHold(reply.State, lastCheck);
                return;
            }
            var reason = reply.NotAvailableReason;
            if (reason != null)
            {
                // A Check that carries only the reason and an empty unconfirmed list, so Decide
                // shows the server's reason on the button.
                PaintHold(NotHolding(), new UpdateDecision.Check(false, reason, null, 0, 0, Array.Empty<UpdateDecision.Unconfirmed>(), false));
                return;
            }
            var blocked = reply.Blocked;
            // depth counts nested retries; once it reaches 3, a still-blocked reply falls through
            // to the no-connection dialog instead of asking again.
            if (blocked != null && depth < 3)
            {
                // When CanProceed says the block cannot be overridden, the button is repainted and
                // no question is asked.
                if (!UpdateDecision.CanProceed(blocked)) { PaintHold(NotHolding(), blocked); return; }
                if (AskOrange(blocked)) { await StopAsync(true, blocked, depth + 1); return; }
                // The administrator declined, so the state is read fresh and painted instead of
                // reusing the refused check.
                var (liveAgain, checkAgain) = await LoadHoldCheckAsync(TimeSpan.FromSeconds(5));
                PaintHold(liveAgain, checkAgain);
                return;
            }
            BrilevioDialog.Show(this, NoConnection, "アップデート", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        static async Task<(UpdateHoldGate.HoldState Live, UpdateDecision.Check Check)> LoadHoldCheckAsync(TimeSpan wait)
        {
            try
            {
                using var http = ServerHttp.Create(wait);
                var live = await UpdateHoldGate.SendAsync(http, null, CancellationToken.None);
                var check = live == null ? null : await UpdateDecision.LoadAsync(http, CancellationToken.None);
                return (live, check);
            }
            catch (InvalidOperationException)
            {
                return (null, null);
            }
        }

        b.Click += async (_, _) =>
        {
            // Disabled at once so a second click cannot start another request; the finally block
            // enables it again unless the tag marks it grey.
            b.IsEnabled = false;
            try
            {
                if (b.Tag is string tag && tag == "holding")
                {
                    // The resume path asks for confirmation, posts to the complete endpoint, and
                    // shows MinimumClientReason when the server sends one. It then repaints with
                    // the returned state and a fresh check.
                    if (BrilevioDialog.Show(this, "止めるのをやめます。社員は 1 分ほどで、またプロジェクト管理を開けるようになります。よろしいですか？", "アップデート", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;
                    using var http2 = ServerHttp.Create(TimeSpan.FromSeconds(10));
                    var live2 = await UpdateHoldGate.SendAsync(http2, "api/v3/admin/company/update-hold/complete", CancellationToken.None);
                    if (live2 == null) { BrilevioDialog.Show(this, NoConnection, "アップデート", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); return; }
                    AppLog.Write("アップデートの停止：完了（止めるのをやめた）");
                    if (live2.MinimumClientReason is { Length: > 0 } clientNote)
                    {
                        AppLog.Write("古い共通ログインを断る設定は変えなかった");
                        BrilevioDialog.Show(this, clientNote, "アップデート", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    }
                    // The reread's own live state is dropped; live2 from the complete call is what
                    // gets painted.
                    var (_, checkAfter) = await LoadHoldCheckAsync(TimeSpan.FromSeconds(5));
                    PaintHold(live2, checkAfter);
                    return;
                }
                // The state is read again before acting, because it may have changed since the
                // timer last painted.
                var (live, check) = await LoadHoldCheckAsync(TimeSpan.FromSeconds(5));
                if (live != null && live.Holding) { PaintHold(live, check); return; }
                var (shown, _) = UpdateDecision.Decide(check);
                // Grey or an unreadable check only repaints; no request is sent.
                if (shown == UpdateDecision.Color.Gray || check == null) { PaintHold(live ?? NotHolding(), check); return; }
                if (shown == UpdateDecision.Color.Orange)
                {
                    // An orange state that CanProceed rejects, or that the administrator declines,
                    // is only repainted; accepting sends the stop with proceed = true.
                    if (!UpdateDecision.CanProceed(check)) { PaintHold(live ?? NotHolding(), check); return; }
                    if (!AskOrange(check)) { PaintHold(live ?? NotHolding(), check); return; }
                    await StopAsync(true, check);
                    return;
                }
                // Blue asks one plain yes-or-no question and then stops with proceed = false.
                if (BrilevioDialog.Show(this, "社員の PC のプロジェクト管理を止めます。開いている人には「アップデートのため、プロジェクト管理を閉じます」と出て、60 秒後に閉じます。止めている間、社員はプロジェクト管理を開けません（管理者の PC は止めません）。止めますか？", "アップデート", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                { PaintHold(live ?? NotHolding(), check); return; }
                await StopAsync(false, check);
            }
            catch (InvalidOperationException) { BrilevioDialog.Show(this, "NWSサーバーにつながらないため、変えられませんでした。", "アップデート", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); }
            finally { if (b.Tag is not UpdateDecision.Color shownColor || shownColor != UpdateDecision.Color.Gray) b.IsEnabled = true; }
        };

        AppsCardPanel.Children.Add(note);
        AppsCardPanel.Children.Add(b);
        var confirm = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = Brushes.DimGray, Text = "NWSサーバーにつながらない時は、古い版のままでも、この PC に残っている控えでログインできてしまいます。会社の NAS の管理者のパスワードを変えると、その PC から NAS も使えなくなります。" };
        // The warning text under the button is fixed and gets its own automation id.
        AutomationProperties.SetAutomationId(confirm, "M01-UPDATE-OFFLINE-LIMIT");
        AppsCardPanel.Children.Add(confirm);
        // 押せる間（または灰色の間）は、決まった間隔で止めているかを読み直す。
        var tick = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = PresenceReporter.Interval };
        tick.Tick += async (_, _) =>
        {
            // A disabled button whose tag is not grey means a click is still running, so the poll
            // leaves the painting alone.
            if (!b.IsEnabled && (b.Tag is not UpdateDecision.Color c || c != UpdateDecision.Color.Gray)) return;
            var (live, check) = await LoadHoldCheckAsync(TimeSpan.FromSeconds(5));
            // A failed poll keeps the current painting, unlike the first load on Loaded, which
            // hides the button when the read fails.
            if (live != null) PaintHold(live, check);
        };
        // The first read is painted before the timer starts, and the timer is stopped when the
        // window closes.
        Loaded += async (_, _) => { var (live, check) = await LoadHoldCheckAsync(TimeSpan.FromSeconds(5)); PaintHold(live, check); tick.Start(); };
        Closed += (_, _) => tick.Stop();
    }

    /// <summary>
    /// Centred, wrapping text, so long labels stay inside the button's MaxWidth of 320.
    /// </summary>
    private static TextBlock HoldLabel(string text) => new()
    {
        TextWrapping = TextWrapping.Wrap, Text = text, TextAlignment = TextAlignment.Center,
    };

    /// <summary>AIレスキューを開くボタン。</summary>
    private void AddRescueButton()
    {
        var rescue = new Button
        {
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "AIレスキュー", FontWeight = FontWeights.Bold, FontSize = 12 },
                    new TextBlock { Text = "IXVOFEN の更新で困った時に、直すお手伝いをします", FontSize = 9, TextWrapping = TextWrapping.Wrap },
                },
            },
            Style = (Style)TryFindResource("BrilevioButton"),
            Width = 150,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 8, 0, 0),
        };
        AutomationProperties.SetAutomationId(rescue, "M01-APP-RESCUE");
        AutomationProperties.SetName(rescue, "AIレスキュー");
        // Clicking opens the rescue flow through RescueEntry with this window as its owner.
        rescue.Click += async (_, _) => await RescueEntry.OpenAsync(this);
        AppsCardPanel.Children.Add(rescue);
    }

    /// <summary>契約しているアプリのカードを並べる。</summary>
    private void BuildCards()
    {
        // Both are cleared so the method can run again without leaving stale tiles or dictionary
        // entries.
        AppGrid.Children.Clear();
        cards.Clear();
        // With no apps only the note is set; cards stays empty, so the per-card loops in
        // RefreshAsync and ApplyMode do nothing.
        if (apps.Count == 0)
        {
            AppNote.Text = "契約しているアプリがありません。会社の契約を確かめてください。";
            return;
        }
        // Tiles are ordered by Code with ordinal comparison, while the cards dictionary is keyed
        // by AppCode.
        foreach (var app in apps.OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            var card = new Border { Style = (Style)TryFindResource("BrilevioCard"), Padding = new Thickness(12, 10, 12, 10), Tag = app };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = app.Label, FontSize = 17, FontWeight = FontWeights.Bold });
            // The status line is the last TextBlock in the stack; RefreshAsync and
            // ApplyCompanyFolderGate find it with .Last().
            stack.Children.Add(new TextBlock { Name = "State", Text = "確かめています", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush?)TryFindResource("MutedInk") ?? Brushes.Gray });
            card.Child = stack;
            // The card goes inside a button whose template is only a ContentPresenter, so the
            // card's own border and background are all that is drawn.
            var tile = new Button
            {
                Content = card,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Cursor = Cursors.Hand,
                Template = PlainButtonTemplate(),
            };
            AutomationProperties.SetAutomationId(tile, "M01-APP-" + app.Code);
            AutomationProperties.SetName(tile, app.Label);
            tile.Click += (_, _) => OpenSettings(app);
            // Apps with nothing to open stay disabled and dimmed; ApplyCompanyFolderGate returns
            // early for them, so they are never enabled later.
            if (!HasEntry(app.AppCode))
            {
                tile.IsEnabled = false;
                card.Opacity = 0.55;
            }
            AppGrid.Children.Add(tile);
            // The mail app gets a second button placed in the grid right after its tile; after its
            // dialog closes the window refreshes.
            if (app.AppCode == "customer-mail-ai" && HasEntry(app.AppCode))
            {
                var mailUsers = new Button
                {
                    Content = new TextBlock { Text = MailUsersLabel.Replace("使う社員", "使う\n社員"), FontSize = 12 },
                    Style = (Style)TryFindResource("BrilevioButton"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(12, -4, 8, 10),
                };
                AutomationProperties.SetAutomationId(mailUsers, "M01-APP-A09-USERS");
                AutomationProperties.SetName(mailUsers, MailUsersLabel);
                mailUsers.Click += async (_, _) =>
                {
                    new BrilevioAppUsersWindow("customer-mail-ai", "AIメール", database, client) { Owner = this }.ShowDialog();
                    await RefreshAsync();
                };
                AppGrid.Children.Add(mailUsers);
            }
            // Keyed by AppCode; if two entries share an AppCode, the later card replaces the
            // earlier one in the dictionary.
            cards[app.AppCode] = card;
            // The gate is applied at once using the current Stage, and RefreshAsync applies it
            // again once ApplyMode has set the real stage.
            ApplyCompanyFolderGate(app, card, stack.Children.OfType<TextBlock>().Last());
        }
    }

    /// <summary>承認待ちの端末があればお知らせにする（読めなかった時は出さない）。</summary>
    private static async Task<AdminNotice> DevicesNoticeAsync()
    {
        // No client from the environment, a page that did not succeed, or a caught read error each
        // give null, so no pending-device notice is shown.
        var devicesClient = DeviceAdminClient.FromEnvironment();
        if (devicesClient == null) return null;
        try
        {
            var page = await devicesClient.LoadAsync(CancellationToken.None);
            return page.Succeeded ? AdminNotices.DevicesPending(page.Value) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLog.Write("管理者トップ：端末の一覧を読めなかった（承認待ちのお知らせは出さない） " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>開き直した時に下の欄へ出す、更新の結果の文。</summary>
    public string 開き直した帯 { get; private set; }

    /// <summary>カードの状態とお知らせを読み直し、案内の段を決め直す。</summary>
    public async Task RefreshAsync()
    {
        // The pending banner is taken only once: it is copied into 開き直した帯 and cleared at the
        // source, so later refreshes keep the copy but do not take it again.
        var pendingBanner = DesktopUpdate.PendingBanner;
        if (pendingBanner != null)
        {
            開き直した帯 = pendingBanner;
            DesktopUpdate.PendingBanner = null;
        }
        // Stays null when project management is not contracted; AdminNotices.From and the
        // onboarding guide then get null.
        AppSettingsSnapshot pm = null;
        foreach (var app in apps)
        {
            // Apps without a card, such as when the list had duplicate codes, are skipped.
            if (!cards.TryGetValue(app.AppCode, out var card)) continue;
            var state = ((StackPanel)card.Child).Children.OfType<TextBlock>().Last();
            if (app.AppCode == "project-management")
            {
                // Only the project-management card reads settings, and each app is handled in
                // turn, so this await holds up the rest of the loop.
                pm = await BrilevioAppSettingsWindow.GatherAsync(client, app.AppCode, dataFolder, CancellationToken.None);
                // The card leaves out the backup nudge, takes its colour from the worst notice
                // left, and joins the short labels. For example, notices X and Y give "● X／Y".
                var pmNotices = AdminNotices.WithoutBackupNudge(AdminNotices.From(pm, null));
                var pmWorst = AdminNotices.Worst(pmNotices);
                Paint(card, state, pmWorst, pmWorst == null ? "正常" : "● " + string.Join("／", pmNotices.Select(n => n.Short)));
            }
            else if (app.AppCode == "pc-diagnostic")
                Paint(card, state, null, "押すと PC診断を開きます");
            else if (app.AppCode == "customer-mail-ai")
                Paint(card, state, null, "押すと AIメールを開きます");
            else
                Paint(card, state, null, "設定の画面は準備中です");
            // Applied again on every refresh, because Stage may have changed since the cards were
            // built.
            ApplyCompanyFolderGate(app, card, state);
        }
        var 置き場 = CompanyFolderGate.NoticeNow();
        var updateNotice = await UpdateNotice.CheckAsync(CompanyFolderGate.CurrentFolder());
        // The PC-diagnostic notice is sized for the folder step while the folder notice exists,
        // and for the employees step otherwise.
        var pcNotice = PcDiagnosticNotice.NoticeNow(置き場 != null ? SetupStep.Folder : SetupStep.Employees);
        // Both reads start here without await, so they run while the first list below is already
        // on screen.
        var 承認待ちの読み = DevicesNoticeAsync();
        var 版の読み = DesktopUpdate.CheckAsync(AltaRo.BrilevioVersion.Current, CancellationToken.None);
        // The first list merges the folder, settings, contract, disk, update and PC notices that
        // were read right away, sorted ascending by Level.
        IReadOnlyList<AdminNotice> 全部 =
        [
            .. (置き場 == null ? Array.Empty<AdminNotice>() : new[] { 置き場 })
                .Concat(AdminNotices.From(pm, ContractNotice))
                .Concat(DiskWatch.NoticesNow())
                .Concat(updateNotice == null ? Array.Empty<AdminNotice>() : new[] { updateNotice })
                .Concat(pcNotice == null ? Array.Empty<AdminNotice>() : new[] { pcNotice })
                .OrderBy(n => n.Level)
        ];
        // Shown at once; the slower notices are added by a second render below.
        出す(全部);

        // あとから届く知らせ（承認待ち・共通ログインの新しい版）は、届いてから並べ直す。
        var 後から = new List<AdminNotice>();
        AdminNotice 承認待ち = null;
        // Each late read has its own catch-all, so one failure only drops its own notice and is
        // logged by type name.
        try { 承認待ち = await 承認待ちの読み; }
        catch (Exception ex) { AppLog.Write("管理者トップ：承認待ちを読めなかった " + ex.GetType().Name); }
        if (承認待ち != null) 後から.Add(承認待ち);
        AdminNotice 共通ログインの新しい版 = null;
        try { 共通ログインの新しい版 = DesktopUpdate.NoticeFor(await 版の読み); }
        catch (Exception ex) { AppLog.Write("IXVOFEN の新しい版：読めなかった " + ex.GetType().Name); }
        if (共通ログインの新しい版 != null) 後から.Add(共通ログインの新しい版);
        if (共通ログインの新しい版 != null)
        {
            // The manual's existence is checked only when a new-version notice arrived; it is set
            // before the second render so the manual button can appear.
            try { 手順書あり = await DesktopUpdate.ManualExists(DesktopUpdate.ManualPath(true), CancellationToken.None); }
            catch (Exception ex)
            {
                手順書あり = false;
                AppLog.Write("手順書：有る無しを読めなかった " + ex.GetType().Name);
            }
        }
        // A second render happens only when a late notice arrived; the combined list is sorted by
        // Level again.
        if (後から.Count > 0)
            出す([.. 全部.Concat(後から).OrderBy(n => n.Level)]);
        // The server's employee list is refreshed before EmployeesExist is used for the guide.
        await BrilevioUsersWindow.RefreshServerEmployeesExistAsync();
        // The snapshot is saved only after both renders, so ShowOnboardingPanel sees the previous
        // one while a refresh is still running.
        lastPmSnapshot = pm;
        onboarding.Refresh(FolderChosen, pm, ProgressBoardInstalled, EmployeesExist());
        ApplyMode();

        IReadOnlyList<AdminNotice> 出す(IReadOnlyList<AdminNotice> 並べる知らせ)
        {
            // The backup-missing flag comes from the full list before WithoutBackupNudge removes
            // that notice; it appears as a mark in the folder explorer instead of a box.
            var backupMissing = 並べる知らせ.Any(n => n.Short == "バックアップ未設定");
            var shownNotices = AdminNotices.UpdatesFirst(AdminNotices.WithoutBackupNudge(並べる知らせ));
            var shownWorst = AdminNotices.Worst(shownNotices);
            IxvofenState.Text = AdminNotices.BannerText(shownNotices);
            IxvofenPill.Background = shownWorst == null ? (Brush?)TryFindResource("MutedBg") ?? Brushes.WhiteSmoke : LevelBg(shownWorst);
            IxvofenState.Foreground = LevelInk(shownWorst, "MutedInk");
            RenderNotices(shownNotices);
            explorer.ShowBackupMissing(backupMissing);
            // A missing storage place takes over the status line. Otherwise the reopen banner
            // wins, and only without it does the line say whether there are notices.
            StatusText.Text = 置き場 == null
                ? 開き直した帯 ?? (shownNotices.Count > 0 ? "「お知らせ」をご確認ください。" : "問題はありません。")
                : "IXVOFEN のデータを保管する場所がまだ決まっていません。「IXVOFEN 設定」で決めてください。";
            return shownNotices;
        }
    }

    /// <summary>カードを小さく畳む（見出しだけを 1 行で残し、全文はツールチップに出す）。</summary>
    private static void Small(Button tile)
    {
        if (tile.Content is not Border card || card.Child is not StackPanel stack) return;
        card.Padding = new Thickness(10, 4, 10, 4);
        card.Margin = new Thickness(0, 0, 0, 0);
        card.MinHeight = 0;
        card.Height = 30;
        card.Width = 150;
        var texts = stack.Children.OfType<TextBlock>().ToList();
        if (texts.Count > 0)
        {
            texts[0].FontSize = 12;
            texts[0].TextWrapping = TextWrapping.NoWrap;
            // 長い見出しは末尾を省く（全文はツールチップ）。
            texts[0].TextTrimming = TextTrimming.CharacterEllipsis;
        }
        for (var i = 1; i < texts.Count; i++) texts[i].Visibility = Visibility.Collapsed;
        tile.ToolTip = string.Join("　", texts.Select(t => t.Text).Where(x => x.Length > 0));
        tile.MinHeight = 0;
    }

    /// <summary>社員が登録済みか（この端末の控えか NWSサーバー）。</summary>
    private bool EmployeesExist()
    {
        // Counts as true when either the local database or the server's last read reports
        // employees.
        return OnboardingFlow.EmployeesExist(database) || BrilevioUsersWindow.ServerEmployeesExist;
    }

    /// <summary>導入の段を決め、ボタンの見た目と案内の形をそろえる。</summary>
    private void ApplyMode()
    {
        // Every tile is folded again on each call, with a small gap under it.
        foreach (var b in cards.Values.Select(c => c.Parent).OfType<Button>()) { Small(b); b.Margin = new Thickness(0, 0, 0, 6); }
        // 段は保管先と社員の有無で決まる。
        var folder = CompanyFolderGate.CurrentFolder();
        // A developer PC counts as having a folder even when none is chosen.
        var folderReady = folder != null || CompanyFolderGate.IsDeveloperPc();
        // Done[1] from the guide or any known employee marks the employee step as finished.
        var employeesDone = onboarding.Done[1] || EmployeesExist();
        Stage = SetupStages.Of(folderReady, employeesDone);
        // Opacity only dims the buttons; they stay clickable, and Gate gives the reason when one
        // is pressed.
        UsersButton.Opacity = SetupStages.Blocked(Stage, "users") == null ? 1.0 : 0.45;
        DevicesButton.Opacity = SetupStages.Blocked(Stage, "devices") == null ? 1.0 : 0.45;
        // まだ開けないアプリのカードも薄くする（押した時に理由を出す＝Gate）。
        foreach (var entry in apps)
            if (cards.TryGetValue(entry.AppCode, out var c)) c.Opacity = SetupStages.Blocked(Stage, "app:" + entry.AppCode) == null ? 1.0 : 0.45;
        // Not awaited, so the explorer fills in after ApplyMode returns.
        explorer.ShowAsync(folder);
        if (onboarding.IsAllDone)
        {
            // "d" is used once every guide step is done. Otherwise it is "a" while the first-help
            // window is active for this window, and "now" in all other cases.
            LayoutMode = "d";
            DoneLine.Visibility = Visibility.Visible;
            DoneLineText.Text = $"✓ 導入手順はすべて済みました（{onboarding.DoneCount} / {onboarding.StepTotal}）　▸ 見る";
        }
        else
        {
            LayoutMode = FirstHelpGate.IsActive(this) ? "a" : "now";
            DoneLine.Visibility = Visibility.Collapsed;
        }
        // The next-step guide is refreshed after LayoutMode and the done line are set, so it reads
        // the new layout.
        NextHereGuide.Refresh(this);
    }

    private void DoneLine_Click(object sender, RoutedEventArgs e) => ShowOnboardingPanel();

    /// <summary>お知らせの見出し。1 件以上の時だけ件数を添える。</summary>
    public static string NoticeHeadingText(int count) => count > 0 ? $"お知らせ（{count} 件）" : "お知らせ";
    /// <summary>
    /// 右の上の欄にお知らせを並べる。先頭の箱の丈が分かったら右の列の割りを組み直す。
    /// </summary>
    private void RenderNotices(IReadOnlyList<AdminNotice> notices)
    {
        NoticePanel.Children.Clear();
        // Queued at Loaded priority, so it runs after the boxes added below have been laid out and
        // ActualHeight is real; it does nothing when nothing was measured.
        Dispatcher.BeginInvoke(() =>
        {
            if (NoticePanel.Children.Count > 0 && NoticePanel.Children[0] is FrameworkElement first && first.ActualHeight > 0)
            {
                一件目の高さ = 先頭の高さ();
                FitRightColumn();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        NoticeHeading.Text = NoticeHeadingText(notices.Count);
        if (notices.Count == 0)
        {
            // The empty case still adds one TextBlock, so Children[0] exists for the size hook
            // further down.
            NoticePanel.Children.Add(new TextBlock { Text = "お知らせはありません。", Style = (Style)TryFindResource("BrilevioSubText") });
            return;
        }
        var idx = 0;
        foreach (var n in notices)
        {
            idx++;
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = AdminNotices.LevelText(n.Level), FontSize = 12, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Foreground = LevelInk(n.Level, "MutedInk") });
            body.Children.Add(new TextBlock { Text = n.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            body.Children.Add(new TextBlock { Text = n.Why, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush?)TryFindResource("MutedInk") ?? Brushes.Gray });
            // The manual button appears only on self-update notices, and only when 手順書あり was true
            // at render time.
            if (n.Action == NoticeAction.UpdateSelf && 手順書あり)
            {
                var manual = new Button { Content = "手順書を開く", Style = (Style)TryFindResource("BrilevioButton"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0) };
                AutomationProperties.SetAutomationId(manual, "M01-NOTICE-MANUAL");
                manual.Click += (_, _) =>
                {
                    if (!DesktopUpdate.OpenManual(DesktopUpdate.ManualPath(true))) StatusText.Text = "手順書を開けませんでした。インターネットにつながっているかご確認ください。";
                };
                body.Children.Add(manual);
            }
            // Update notices get a full coloured border and the UpdateNoticeTag; the others get a
            // left stripe in their level colour.
            var isBox = AdminNotices.IsUpdate(n);
            if (n.Action != NoticeAction.None)
            {
                var actionButton = new Button { Content = n.ActionLabel, Style = (Style)TryFindResource("BrilevioButton"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0) };
                if (isBox) UpdateOneClick.MakeLoud(actionButton, (Brush?)TryFindResource("NgInk") ?? Brushes.Firebrick);
                // The automation id uses the notice's 1-based position in the list.
                AutomationProperties.SetAutomationId(actionButton, $"M01-NOTICE-{idx}");
                actionButton.Click += (_, _) => DoAction(n.Action, actionButton);
                body.Children.Add(actionButton);
            }
            var box = new Border { Child = body, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(6),
                BorderThickness = isBox ? new Thickness(2) : new Thickness(4, 0, 0, 0), BorderBrush = isBox ? (Brush?)TryFindResource("NgInk") ?? Brushes.Firebrick : LevelInk(n.Level, "Line"), Background = LevelBg(n.Level), Tag = isBox ? UpdateNoticeTag : null };
            AutomationProperties.SetAutomationId(box, isBox ? $"M01-NOTICE-UPDATE-{idx}" : $"M01-NOTICE-BOX-{idx}");
            NoticePanel.Children.Add(box);
        }
        // 先頭の箱の丈が変わった時は右の割りを組み直す。
        if (NoticePanel.Children[0] is FrameworkElement first2)
            first2.SizeChanged += (_, _) => { 一件目の高さ = 先頭の高さ(); FitRightColumn(); };
        Dispatcher.BeginInvoke(() => NextHereGuide.Refresh(this), System.Windows.Threading.DispatcherPriority.Loaded);
        // 更新の知らせがある時は、それを先に見せる。続く更新の知らせの丈が変わった時も組み直す。
        版の知らせを優先 = NoticePanel.Children.OfType<FrameworkElement>().Any(e => Equals(e.Tag, UpdateNoticeTag));
        // Skip(1) avoids hooking the first box twice; every later update box also re-fits the
        // column when its height changes.
        foreach (var more in NoticePanel.Children.OfType<FrameworkElement>().Skip(1).Where(e => Equals(e.Tag, UpdateNoticeTag)))
            more.SizeChanged += (_, _) => { 一件目の高さ = 先頭の高さ(); FitRightColumn(); };
    }

    /// <summary>先頭に並ぶ更新の知らせの丈（無ければ 1 件目の丈）。</summary>
    private double 先頭の高さ()
    {
        // Adds the heights and vertical margins of the update boxes at the top until the first
        // other box, and falls back to the first box when there are none, then adds 2. For
        // example, two update boxes of 120 and 80 with a bottom margin of 8 give 216 + 2 = 218.
        double h = 0;
        var all = NoticePanel.Children.OfType<FrameworkElement>().ToList();
        foreach (var fe in all.TakeWhile(e => Equals(e.Tag, UpdateNoticeTag)))
            h += fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
        if (h <= 0 && all.Count > 0) h = all[0].ActualHeight + all[0].Margin.Top + all[0].Margin.Bottom;
        return h + 2;
    }

    /// <summary>
    /// 右の列の高さを、お知らせ・案内・AI に配りなおす。いまの手順の箱は見える所へ入れる。
    /// </summary>
    private void FitRightColumn()
    {
        double total = RightPane.ActualHeight;
        // Before the first layout ActualHeight is 0, and nothing is changed.
        if (total <= 0) return;
        // The guide's wanted height is its content's DesiredSize, or 160 when the content is not a
        // FrameworkElement.
        double onbWanted = OnboardingScroller.Content is FrameworkElement onbBody ? onbBody.DesiredSize.Height : 160.0;
        var now = NextHereGuide.Find(this, "ONBOARDING-NOW");
        // Room for the current step is its height plus margins plus 6 once it has been measured,
        // and 110 before that.
        double nowNeeded = now != null && now.ActualHeight > 0
            ? now.ActualHeight + now.Margin.Top + now.Margin.Bottom + 6 : 110.0;
        var (noticeMax, guideMax) = RightColumnBudget(total, NoticeArea.ActualHeight, 一件目の高さ, onbWanted, nowNeeded, 版の知らせを優先);

        NoticeScroller.MaxHeight = noticeMax;
        OnboardingScroller.MaxHeight = guideMax;
        // Deferred to Loaded priority so the new MaxHeight values are laid out before the current
        // step is scrolled into view.
        now?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => now.BringIntoView()));
    }

    /// <summary>
    /// 右の列の丈を分ける。total＝列の丈・heading＝見出しの丈・firstNotice＝先頭の箱の丈・
    /// onboardingWanted＝案内の望み丈・nowNeeded＝いまの手順の丈・updateFirst＝更新の知らせを先に通すか。
    /// 返すのはお知らせの欄と案内の欄の上限。
    /// </summary>
    public static (double NoticeMax, double OnboardingMax) RightColumnBudget(
        double total, double heading, double firstNotice, double onboardingWanted,
        double nowNeeded = 110, bool updateFirst = false)
    {
        // free is what is left after the heading, the chat's minimum and a 20-pixel gap, and never
        // below 0. For example, total 800 and heading 30 give free = 570.
        double free = Math.Max(0, total - heading - ChatMinHeight - 20);
        if (updateFirst && !double.IsInfinity(firstNotice))
            // 更新の知らせは丈いっぱいに見せ、残りを案内に回す。
            return (Math.Max(NoticeMinHeight, firstNotice), Math.Max(0, Math.Min(Math.Min(160, onboardingWanted), free - firstNotice)));
        // minNow is the current step's need, at least 110 but no more than the guide wants. want
        // aims at 160 but may grow to half of free. With free 570, wanted 400 and need 130: minNow
        // 130, want min(160, 285) = 160, and the notice area gets min(218, 410) = 218.
        double minNow = Math.Min(Math.Max(110, nowNeeded), onboardingWanted), want = Math.Min(Math.Max(Math.Min(160, onboardingWanted), minNow), Math.Max(minNow, free * 0.5));
        double noticeMax = Math.Max(NoticeMinHeight, Math.Min(firstNotice, free - want));
        // When the two do not fit, the guide first shrinks toward minNow, then to what is left.
        // With free 100: want 130, noticeMax 40, then want = max(130, 60) = 130, still too big, so
        // want = 60.
        if (noticeMax + want > free) want = Math.Max(minNow, free - noticeMax);
        if (noticeMax + want > free) want = Math.Max(0, free - noticeMax);
        return (noticeMax, want);
    }

    /// <summary>押したボタンの上に大きな字で知らせる（置き場が無ければ下の欄に出す）。</summary>
    private void 更新の帯(Button? 押した, string text)
    {
        // Without a parent panel around the pressed button, the text goes to the status line.
        if (押した?.Parent is not Panel tilePanel) { StatusText.Text = text; return; }
        // The banner is found by its tag, so repeated presses reuse one banner placed right above
        // the button instead of stacking new ones.
        var status = tilePanel.Children.OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "UPDATE-SELF-BANNER"));
        if (status == null)
        {
            status = new TextBlock { Tag = "UPDATE-SELF-BANNER", FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6), Foreground = (Brush?)TryFindResource("NgInk") ?? Brushes.Firebrick };
            AutomationProperties.SetAutomationId(status, "M01-UPDATE-SELF-BANNER");
            tilePanel.Children.Insert(Math.Max(0, tilePanel.Children.IndexOf(押した)), status);
        }
        status.Text = text;
    }

    /// <summary>並べ直したあとに先頭の丈を測り直し、右の列を組み直す。</summary>
    private void 枠の高さを合わせる()
    {
        // UpdateLayout measures right away, so text blocks just inserted count in the height taken
        // next.
        NoticePanel.UpdateLayout();
        一件目の高さ = 先頭の高さ();
        FitRightColumn();
    }

    private async void DoAction(NoticeAction action, Button? actionButton = null)
    {
        // Each case that opens a modal window refreshes the top window once that window closes.
        switch (action)
        {
            case NoticeAction.AppSettings:
                var app = apps.FirstOrDefault(a => a.AppCode == "project-management");
                if (app != null) OpenSettings(app);
                break;
            case NoticeAction.Backup:
                new BrilevioCompanySettingsWindow(null, client, database, who) { Owner = this }.ShowDialog();
                await RefreshAsync();
                break;
            case NoticeAction.ImportUpdate:
                // When TryBeginImport refuses, only the importing message is shown and nothing
                // else starts.
                if (!UpdateNotice.TryBeginImport()) { StatusText.Text = "新しい版を取り込んでいます…（数分かかることがあります）"; break; }
                // The whole window content is disabled during the import, and the finally block
                // enables it again and calls EndImport even when the import throws.
                UIElement? pausedPane = Content as UIElement;
                if (actionButton != null) { actionButton.IsEnabled = false; actionButton.Content = "取り込んでいます…"; }
                // A large progress text goes in just above the action button, and the column is
                // re-fitted for its height.
                TextBlock? live = null; var actionPanel = (actionButton?.Parent as System.Windows.Controls.Panel); if (actionPanel != null) { live = UpdateOneClick.ImportingBig((Brush?)TryFindResource("NgInk") ?? Brushes.Firebrick); actionPanel.Children.Insert(Math.Max(0, actionPanel.Children.IndexOf(actionButton!)), live); 枠の高さを合わせる(); }
                if (pausedPane != null) pausedPane.IsEnabled = false;
                UpdateOneClick.Result outcome;
                // Each reported line becomes a block from UsingBlock and is inserted directly
                // under the live text, so the newest line sits on top of the earlier ones.
                try { outcome = await UpdateOneClick.RunAsync(this, ct => UpdateNotice.Import(BrilevioCompanySettingsWindow.WithSavedFolder(BrilevioLoginWindow.LastCentralSession, CompanyFolderGate.CurrentFolder()), ct), CancellationToken.None, 行 => { var p = (live?.Parent as System.Windows.Controls.Panel); if (p != null) { var tb = UpdateOneClick.UsingBlock(行); if (tb != null) { p.Children.Insert(p.Children.IndexOf(live!) + 1, tb); 枠の高さを合わせる(); } } }); }
                finally { UpdateNotice.EndImport(); if (pausedPane != null) pausedPane.IsEnabled = true; }
                UpdateNotice.Forget();
                // The result dialog is skipped on cancel, and shows an information icon on success
                // and a warning icon otherwise.
                if (!outcome.Cancelled) BrilevioDialog.Show(this, outcome.DialogText, "新しい版", MessageBoxButton.OK, outcome.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning, MessageBoxResult.None);
                await RefreshAsync();
                break;
            case NoticeAction.UpdateSelf:
                if (actionButton != null) actionButton.IsEnabled = false;
                // The banner is cleared before pressing unless the next step is a report, whose
                // text stays on screen.
                if (DesktopUpdate.Next != DesktopUpdate.NextStep.Report) 更新の帯(actionButton, "");
                var result = await DesktopUpdate.PressAsync(this, AltaRo.BrilevioVersion.Current, CancellationToken.None);
                // A null result just enables the button again and ends.
                if (result == null) { if (actionButton != null) actionButton.IsEnabled = true; break; }
                更新の帯(actionButton, DesktopUpdate.BannerFor(result, DesktopUpdate.Next));
                // 入れた時はこの窓を閉じる。
                if (result.Outcome == DesktopUpdateOutcome.Installed) DesktopUpdate.CloseSoonForUpdate(Dispatcher);
                else if (actionButton != null)
                {
                    actionButton.Content = DesktopUpdate.LabelFor(DesktopUpdate.Next);
                    actionButton.Visibility = DesktopUpdate.Next == DesktopUpdate.NextStep.None ? Visibility.Collapsed : Visibility.Visible;
                    actionButton.IsEnabled = true;
                }
                break;
            case NoticeAction.Devices:
                new BrilevioDevicesWindow(database) { Owner = this }.ShowDialog();
                await RefreshAsync();
                break;
            case NoticeAction.AppUsers:
                new BrilevioAppUsersWindow("project-management", "プロジェクト管理", database, client) { Owner = this }.ShowDialog();
                await RefreshAsync();
                break;
            case NoticeAction.TokenUsage:
                new BrilevioTokenUsageWindow("project-management", "プロジェクト管理", database, null) { Owner = this }.ShowDialog();
                await RefreshAsync();
                break;
            case NoticeAction.Company:
                new BrilevioCompanySettingsWindow(null, client, database, who) { Owner = this }.ShowDialog();
                await RefreshAsync();
                break;
            case NoticeAction.Users:
                Users_Click(this, new RoutedEventArgs());
                break;
            case NoticeAction.ProductPage:
                // The relative path "/start/apps" starts with a slash, so it replaces any path on
                // the base address. Any failure to start the shell only shows a status message.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(ServerEndpointPolicy.FromEnvironment(), "/start/apps").AbsoluteUri) { UseShellExecute = true }); }
                catch { StatusText.Text = "製品ページを開けませんでした。NWSサーバーの製品ページからお申し込みください。"; }
                break;
            case NoticeAction.DiskSpace:
                DiskWatch.OpenGuideForNotice(this);
                break;
        }
    }

    /// <summary>知らせの段の字の色（テーマの資産を引く。無い段は otherwise）。</summary>
    private Brush LevelInk(NoticeLevel? level, string otherwise)
    {
        // A null or unmapped level uses the given fallback key, and a missing resource falls back
        // to grey.
        var key = level switch
        {
            NoticeLevel.Red => "NgInk",
            NoticeLevel.Orange => "WarnInk",
            NoticeLevel.Blue => "InfoInk",
            _ => otherwise,
        };
        return (Brush?)TryFindResource(key) ?? Brushes.Gray;
    }

    /// <summary>知らせの段の地の色（テーマの資産を引く。無い段はカードの地）。</summary>
    private Brush LevelBg(NoticeLevel? level)
    {
        // Levels without their own background use the card background resource, with white when
        // that resource is missing.
        var key = level switch
        {
            NoticeLevel.Red => "NgBg",
            NoticeLevel.Orange => "WarnBg",
            NoticeLevel.Blue => "InfoBg",
            _ => "CardBg",
        };
        return (Brush?)TryFindResource(key) ?? Brushes.White;
    }

    /// <summary>カードの状態の文と色。赤・橙の時だけ枠と地を段の色にする。</summary>
    private void Paint(Border card, TextBlock state, NoticeLevel? level, string text)
    {
        // Only red and orange recolour the border and the background, and red also gets a 2-pixel
        // border. Blue changes only the text colour and makes it bold. A null level leaves normal
        // weight and muted text.
        state.Text = text;
        var strong = level is NoticeLevel.Red or NoticeLevel.Orange;
        card.BorderBrush = strong ? LevelInk(level, "Line") : (Brush?)TryFindResource("Line") ?? Brushes.LightGray;
        card.BorderThickness = new Thickness(level == NoticeLevel.Red ? 2 : 1);
        card.Background = strong ? LevelBg(level) : (Brush?)TryFindResource("CardBg") ?? Brushes.White;
        state.Foreground = LevelInk(level, "MutedInk");
        state.FontWeight = level == null ? FontWeights.Normal : FontWeights.Bold;
    }

    /// <summary>アプリのカードを押した時。段が足りなければ理由を出し、開いている設定の画面があれば前に出す。</summary>
    private async void OpenSettings(AdminAppEntry app)
    {
        // Gate runs first, so a blocked stage only shows its reason.
        if (Gate("app:" + app.AppCode)) return;
        // Apps that open directly call Open when it is set. When Open is null, the code falls
        // through to the next check, which shows the not-ready message, because such an app is not
        // project management.
        if (OpensAppDirectly(app.AppCode) && app.Open != null)
        {
            app.Open();
            return;
        }
        if (app.AppCode != "project-management")
        {
            StatusText.Text = app.Label + " の設定の画面は準備中です。";
            return;
        }
        var open = openSettings;
        // A settings window that is still loaded is restored from minimized and brought forward
        // instead of opening a second one.
        if (open != null && open.IsLoaded)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        var settings = new BrilevioAppSettingsWindow(app.AppCode, app.Label, database, dataFolder, app.Open, app.OpenMaster, client) { Owner = this };
        openSettings = settings;
        // The finally block clears openSettings only if it still points to this instance.
        try { settings.ShowDialog(); }
        finally { if (ReferenceEquals(openSettings, settings)) openSettings = null; }
        await RefreshAsync();
    }

    /// <summary>開けるアプリのカードは押せるようにし、段が足りない時は薄くする。</summary>
    private void ApplyCompanyFolderGate(AdminAppEntry app, Border card, TextBlock state)
    {
        // Only apps that have something to open are enabled; their opacity follows the stage the
        // same way ApplyMode sets it.
        if (card.Parent is not Button tile) return;
        if (!HasEntry(app.AppCode)) return;
        tile.IsEnabled = true;
        card.Opacity = SetupStages.Blocked(Stage, "app:" + app.AppCode) == null ? 1.0 : 0.45;
    }

    /// <summary>設定の画面ではなく、アプリそのものを開くか。</summary>
    public static bool OpensAppDirectly(string appCode) => appCode is "pc-diagnostic" or "customer-mail-ai";
    /// <summary>押して開くものがあるか。</summary>
    public static bool HasEntry(string appCode) => appCode == "project-management" || OpensAppDirectly(appCode);

    private async void Users_Click(object sender, RoutedEventArgs e)
    {
        // The users and devices screens both pass Gate first and refresh the top window after
        // their modal window closes.
        if (Gate("users")) return;
        new BrilevioUsersWindow(dataFolder, who.Role, who.Id) { Owner = this }.ShowDialog();
        await RefreshAsync();
    }

    private async void Devices_Click(object sender, RoutedEventArgs e)
    {
        if (Gate("devices")) return;
        new BrilevioDevicesWindow(database) { Owner = this }.ShowDialog();
        await RefreshAsync();
    }

    private async void Company_Click(object sender, RoutedEventArgs e)
    {
        // The company settings open without Gate, so they are reachable at every stage.
        new BrilevioCompanySettingsWindow(null, client, database, who) { Owner = this }.ShowDialog();
        await RefreshAsync();
    }

    /// <summary>会社情報の画面を開く。</summary>
    private async void CompanyProfile_Click(object sender, RoutedEventArgs e)
    {
        new BrilevioCompanyProfileWindow(null, null, null) { Owner = this }.ShowDialog();
        await RefreshAsync();
    }

    /// <summary>AI の申し込み欄を開く。</summary>
    private void AiRequests_Click(object sender, RoutedEventArgs e) => AiRequestsUi.OpenAdmin(this);

    private void NotYet_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag gives the feature name; a sender that is not a Button leaves an empty
        // name.
        StatusText.Text = $"{(sender as Button)?.Tag} は準備中です。";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>お知らせに添える契約の知らせ。</summary>
    public string? ContractNotice { get; set; }

    /// <summary>会社の入口として開かれた時は戻るを隠し、ログインしていればパスワード変更を出す。</summary>
    public bool AsEntry
    {
        // Read back from the Back button's visibility. Setting it shows the password button only
        // for an entry window with a central login session.
        get => BackButton.Visibility != Visibility.Visible;
        set
        {
            BackButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            ChangePasswordButton.Visibility = value && BrilevioLoginWindow.LastCentralSession != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e) => ChangeOwnPassword.Open(this, database, who.UserName);

    /// <summary>中身だけを描くボタンの型。</summary>
    private static ControlTemplate PlainButtonTemplate()
    {
        // The template is only a ContentPresenter, so the default button chrome, background and
        // border are not drawn.
        return new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
    }

    /// <summary>
    /// These records are filled from the server reply by System.Text.Json with web defaults, so
    /// JSON property names are matched without regard to case.
    /// </summary>
    public sealed record HealthProblem(string Product, string Text, int Count);

    public sealed record HealthDevice(
        string PcName,
        string Email,
        string ReceivedJst,
        string Level,
        string LevelText,
        IReadOnlyList<HealthProblem> Problems,
        bool WeakIdentity,
        bool FromServer);

    public sealed record HealthReply(IReadOnlyList<HealthDevice> Devices, string NoIdentityCheckText, string WeakIdentityText);
}
