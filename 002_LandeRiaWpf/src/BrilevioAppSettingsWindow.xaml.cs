using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// アプリ（プロジェクト管理）の設定をまとめた窓。上にアプリの状態のランプ、下に設定の画面を開くボタン、
/// 右に導入手順と AI チャットを出す。状態の読み取り（GatherAsync）は管理者トップのカードとお知らせも使う。
/// </summary>
public partial class BrilevioAppSettingsWindow : Window, IOnboardingHost
{
    private readonly string appCode;
    private readonly string appLabel;
    private readonly AuthDatabase database;
    private readonly string dataFolder;
    private readonly Action open;
    private readonly Action? openMaster;
    private readonly AppPermissionClient? client;
    private readonly OnboardingPanel onboarding;
    private readonly Button permissionsButton;
    private AppSettingsSnapshot? last;

    public BrilevioAppSettingsWindow(string appCode, string appLabel, AuthDatabase database, string dataFolder,
        Action open, Action? openMaster, AppPermissionClient? client)
    {
        this.appCode = appCode;
        this.appLabel = appLabel;
        this.database = database;
        this.dataFolder = dataFolder;
        this.open = open;
        this.openMaster = openMaster;
        this.client = client ?? AppPermissionClient.FromEnvironment();

        InitializeComponent();
        Title = appLabel + "の設定";
        TitleText.Text = appLabel + "の設定";
        AdminBar.Crumb = "管理者トップ ＞ " + appLabel;
        AiChatHost.Child = AiChat.BuildPanel(Title, "BrilevioAppSettingsWindow", appCode,
            "AI：" + appLabel + "の設定のことを聞けます。例：『使う社員を選ぶには？』『AI の設定が入っていませんと出る』");

        onboarding = new OnboardingPanel("BrilevioAppSettingsWindow", FirstHelpGate.CurrentPerson() ?? "");
        OnboardingHost.Child = onboarding.Root;
        onboarding.Changed += async () => await RefreshAsync();

        // ①〜③ は導入手順と同じ並び。④〜⑨ は OptionalScreen の名で開く（⑤ だけはここで作る）。
        Add("① このアプリを使う社員を選ぶ", "使う社員と、できる事に印を付けます。", "M05-APP-USERS",
            () => Dialog(new BrilevioAppUsersWindow(appCode, appLabel, database, this.client)));
        Add("② 基本項目の設定", appLabel + "が開きます。属性・Lタスク名・Mタスク名・Sタスク入力ルールを決めます。", "M05-MASTER",
            () => (openMaster ?? open)());
        Add("③ " + appLabel + "を開く", "入っていない時は、入れる案内が出ます。", "M05-OPEN", open);
        Optional("④ トークン", "④ AI の使用量と上限", "AI を使った量を見て、上限を決めます。", "M05-TOKEN");
        permissionsButton = Add("⑤ 社員ごとにできる事を決める", "社員ごとに、アプリの中でできる事を決めます。", "M05-PERMISSIONS",
            () => Dialog(new BrilevioAppPermissionsWindow(appCode, appLabel, database, this.client)));
        permissionsButton.Visibility = Visibility.Collapsed;
        Optional("⑥ 常駐AIのプロンプト", "⑥ AI への指示", "AI にいつも守ってほしいことを書きます。", "M05-PROMPT");
        Optional("⑦ オプション", "⑦ アプリのオプション", "追加の働きと、社員の PC に保存してよい物を決めます。", "M05-OPTIONS");
        Optional("⑧ バックアップの設定", "⑧ バックアップの設定", "このアプリの控えを取る曜日と時間を決めます。", "M05-BACKUP");
        Optional("⑨ スキル", "⑨ 覚えたスキル", "AI が覚えた仕事のやり方を確かめます。", "M05-SKILLS");

        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>アプリの状態一式を読む（管理者トップのカード・お知らせ・導入手順が使う）。</summary>
    public static async Task<AppSettingsSnapshot> GatherAsync(AppPermissionClient? client, string appCode, string dataFolder,
        CancellationToken cancellationToken)
        => (await GatherCoreAsync(client, appCode, dataFolder, cancellationToken)).Snapshot;

    /// <summary>状態一式と、読めた時は権限の一覧も返す。</summary>
    private static async Task<(AppSettingsSnapshot Snapshot, AppPermissionPage? Page)> GatherCoreAsync(
        AppPermissionClient? client, string appCode, string dataFolder, CancellationToken cancellationToken)
    {
        // フォルダーは共有のことがあるので、書けるかは UI の外で試す。NWSサーバーへの問い合わせは並べて待つ。
        var writable = Task.Run(() => DiskWatch.ProbeWrite(dataFolder), cancellationToken);
        var pageTask = client?.LoadAsync(appCode, cancellationToken);
        var backupTask = client?.LoadBackupAsync(appCode, cancellationToken);
        var usageTask = TokenUsageClient.FromEnvironment()?.LoadAsync(appCode, cancellationToken);
        var page = pageTask is null ? null : await pageTask;
        var backup = backupTask is null ? null : await backupTask;
        var usage = usageTask is null ? null : await usageTask;

        var online = page is { Succeeded: true, Value: not null };
        // 断られた（管理者でない・古い版）時も、返事は来たのでつながっている。
        bool? reached = page is null ? null : page.Failure != AppPermissionFailure.Offline;

        StatusItem backupItem;
        var backupSet = false;
        if (backup is { Succeeded: true, Value: { } b })
        {
            backupSet = BrilevioBackupSettingsWindow.Problems(b.Enabled, b.Slots, b.Destination ?? "").Count == 0;
            var free = backupSet ? await Task.Run(() => DiskWatch.FreeBytesOf(b.Destination!), cancellationToken) : null;
            backupItem = AppAdminStatus.Backup(b.LastRunLocal, backupSet, free);
        }
        else
        {
            // 読めない間は「未設定」と言わない。
            backupItem = new StatusItem("バックアップの状態", AppAdminStatus.調査中, StatusColor.Unknown,
                backup?.Message is { Length: > 0 } why ? why : AppAdminStatus.UnknownReason);
        }

        var session = BrilevioLoginWindow.LastCentralSession;
        var contract = session is null
            ? AppAdminStatus.ContractOf(null, "", "")
            : AppAdminStatus.ContractOf(session.EffectiveAppCodes.Contains(appCode), session.ContractNotice ?? "", "");

        var token = usage is { Succeeded: true, Value: { UsageAvailable: true } u }
            ? AppAdminStatus.Token(u.Company, "")
            : AppAdminStatus.Token(null, usage is { Succeeded: true } ? "使用量は、まだ集計していません。"
                : usage?.Message ?? TokenUsageClient.OfflineMessage);

        var health = AppAdminStatus.Health(await writable, reached, backup?.Value?.LastRunLocal, "", backupSet);

        var snapshot = new AppSettingsSnapshot(
            health, contract, backupItem, token,
            online ? AppAdminStatus.WithoutAnyApp(page!.Value!.WithoutAnyApp) : null,
            online ? page!.Value!.UserCount : 0,
            online);
        return (snapshot, online ? page!.Value : null);
    }

    /// <summary>ランプと導入手順を読み直す。</summary>
    private async Task RefreshAsync()
    {
        StatusText.Text = "状態を確かめています…";
        var (snap, page) = await GatherCoreAsync(client, appCode, dataFolder, CancellationToken.None);
        var items = new List<StatusItem> { snap.Health, snap.Contract, snap.Backup, snap.Token };
        if (snap.WithoutAnyApp is { } without) items.Add(without);
        ShowStatus(items);
        permissionsButton.Visibility = page?.ShowInPermissionScreen == true ? Visibility.Visible : Visibility.Collapsed;

        last = snap;
        onboarding.Refresh(FolderChosen, snap, Installed, EmployeesExist());
        StatusText.Text = AppAdminStatus.IsRed(items) ? "赤い所は、すぐに直してください。" : "";

        // ④ AI の設定は、確かめ終わってから動作の状態の詳しい所に足す（待つ間もほかのランプは見える）。
        var ai = await AiReachCheck.CheckFromEnvironmentAsync(appCode);
        items[0] = AppAdminStatus.WithAiLine(snap.Health, ai.Line);
        ShowStatus(items);
    }

    /// <summary>導入手順を、全部済でも出し直す（利用方法を開いた時）。</summary>
    public void ShowOnboardingPanel() => onboarding.ForceShow(FolderChosen, last, Installed, EmployeesExist());

    private static bool? FolderChosen => CompanyFolderGate.CurrentFolder() != null;

    private static bool? Installed => AppInstallPlaces.IsInstalled("brilevio.progressboard", AppContext.BaseDirectory);

    private bool EmployeesExist() => OnboardingFlow.EmployeesExist(database) || BrilevioUsersWindow.ServerEmployeesExist;

    private void ShowStatus(IReadOnlyList<StatusItem> items)
    {
        StatusPanel.Children.Clear();
        foreach (var item in items)
        {
            var head = new TextBlock { Text = item.Name + "：" + item.Value, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            head.SetResourceReference(TextBlock.ForegroundProperty, item.Color switch
            {
                StatusColor.Ok => "OkInk",
                StatusColor.Bad => "NgInk",
                StatusColor.Warn => "WarnInk",
                _ => "MutedInk",
            });
            var stack = new StackPanel();
            stack.Children.Add(head);
            if (item.Detail.Length > 0)
                stack.Children.Add(new TextBlock { Text = item.Detail, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            var card = new Border { Child = stack, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            card.SetResourceReference(Border.BackgroundProperty, "CardBg");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            AutomationProperties.SetName(card, item.Name + " " + item.Value);
            StatusPanel.Children.Add(card);
        }
    }

    /// <summary>設定のボタンを 1 つ足す。</summary>
    private Button Add(string label, string sub, string automationId, Action click)
    {
        var button = new Button
        {
            Content = NowCard.SmallContent(label, sub),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            MinWidth = 420,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 6),
        };
        button.SetResourceReference(StyleProperty, "BrilevioButton");
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        ButtonPanel.Children.Add(button);
        return button;
    }

    /// <summary>OptionalScreen の名で開く画面のボタン。型がまだ無ければ押せない。</summary>
    private void Optional(string name, string label, string sub, string automationId)
    {
        var typeName = OptionalScreen.Names[name];
        var button = Add(label, sub, automationId, async () =>
        {
            StatusText.Text = OptionalScreen.Open(typeName, appCode, appLabel, database, client!, this) ?? "";
            await RefreshAsync();
        });
        if (OptionalScreen.Exists(typeName)) return;
        button.IsEnabled = false;
        button.ToolTip = OptionalScreen.NotYet;
        ToolTipService.SetShowOnDisabled(button, true);
    }

    /// <summary>子の画面を開き、閉じたら読み直す。</summary>
    private async void Dialog(Window window)
    {
        window.Owner = this;
        window.ShowDialog();
        await RefreshAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
