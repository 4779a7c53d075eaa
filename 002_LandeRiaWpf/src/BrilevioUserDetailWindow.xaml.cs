/*
 * Builds an admin view of one employee's app access, read from the server through the permission
 * client and matched to the server's user list by email. RefreshAsync loads every app page, builds
 * one check-box block per app for this employee, then loads the mobile switch and personal-PC
 * policy. Check-box edits stay on screen until Save: Plan compares each block's Was snapshot with
 * its Now from the boxes, and SaveAsync sends the resulting steps and reloads. The mobile switch
 * and the AI prompt save on their own, and they use quiet flags so that code-driven value changes
 * do not trigger a save. canSave gates every permission edit and becomes true only after a load
 * that found the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>社員を 1 行選んだあとの「詳細」。</summary>
/// <remarks>
/// いちばん大きいのは「権限」— 社員・アプリ・権限のうち、社員を軸に見る（BrilevioAppPermissionsWindow は
/// 権限を軸に逆から見る）。NWSサーバーが正本。
/// </remarks>
public partial class BrilevioUserDetailWindow : Window
{
    /// <summary>アプリの表示名（AppCode から引く）。</summary>
    public static readonly IReadOnlyDictionary<string, string> AppLabelByAppCode =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["project-management"] = "プロジェクト管理",
            ["partner-management"] = "取引先管理",
            ["customer-mail-ai"] = "AIメール",
            ["pc-diagnostic"] = "PC診断",
        };

    /// <summary>変えられないときに、お知らせの下に添える言葉。</summary>
    private const string ReadOnlyHint = "いまは見るだけです。";

    /// <summary>
    /// UserName is used as the email both for matching server users and for the first-code and
    /// AI-prompt calls.
    /// </summary>
    private readonly StoredUser who;
    private readonly AuthDatabase database;
    /// <summary>
    /// Null when neither the caller nor the environment supplies a client; the whole window is then
    /// read-only.
    /// </summary>
    private readonly AppPermissionClient? client;
    private readonly DeviceAdminClient? devices;
    private readonly System.Action? openDevices;
    /// <summary>
    /// Rebuilt on every RefreshAsync, one entry per app page where this employee was found, in
    /// manifest key order.
    /// </summary>
    private readonly List<AppBlock> blocks = new();

    // 個人の PC の許可（読めるまでは personalReady が false）。
    private bool personalWas;
    /// <summary>
    /// The per-user device limit as read. SaveAsync sends it back unchanged, so changing the
    /// personal-PC allowance does not touch the limit; null means the contract default applies.
    /// </summary>
    private int? maxWas;
    private bool personalReady;
    /// <summary>
    /// The server's id for this employee, taken from the first app page whose user list matched the
    /// email; mobile, device and save calls all need it.
    /// </summary>
    private System.Guid? serverUserId;
    /// <summary>
    /// True only after a complete load; Refresh and SetCanSave use it to enable boxes and the Save
    /// button.
    /// </summary>
    private bool canSave;

    public BrilevioUserDetailWindow(StoredUser who, AuthDatabase database, AppPermissionClient? client = null,
                               System.Action? openDevices = null)
    {
        this.who = who;
        this.database = database;
        this.client = client ?? AppPermissionClient.FromEnvironment();
        this.devices = DeviceAdminClient.FromEnvironment();
        this.openDevices = openDevices;
        InitializeComponent();
        // Controls are built only once the window is shown, because loading runs from Loaded.
        Loaded += async (_, _) => await RefreshAsync();
        // Operator precedence makes this (canSave and some planned step) or PersonalChanged;
        // PersonalChanged is itself false until the personal-PC policy has been read.
        UnsavedGuard.Attach(this, () => canSave && Plan(blocks.Select(b => (b.Was, b.Now)).ToList()).Count > 0
                                        || PersonalChanged);

        AdminFrame.Apply(this);
        // ShownName falls back to the email when the display name is blank or equal to the email.
        TitleText.Text = "社員の詳細：" + ShownName(who.DisplayName, who.UserName);
        NameText.Text = NameOf(who.DisplayName, who.UserName);
        EmailText.Text = who.UserName;
        RoleText.Text = who.Role == UserRole.Admin ? "管理者" : "利用者";
        StateText.Text = who.StatusTextAt(database.Clock());
        DevicesButton.IsEnabled = true;
        DevicesText.Text = "端末の一覧と承認で、この社員の PC を確かめて承認できます。";
        // Both first-code actions call the permission client, so they stay disabled without one.
        ReissueCodeButton.IsEnabled = RevokeCodeButton.IsEnabled = this.client is not null;
    }

    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // Runs without being awaited, so the AI prompt loads in parallel with the app pages below.
        _ = LoadUserAiPromptAsync();
        AppsPanel.Children.Clear();
        blocks.Clear();
        // AddBlock recreates these only for the project-management app, so stale references from
        // the previous load must be dropped first.
        mobileBox = null;
        mobileHint = null;
        serverUserId = null;
        // Locks editing for the whole load; it is set back to true only at the end, after every
        // part has loaded.
        SetCanSave(false);
        HideNotice();
        AppsEmptyText.Visibility = Visibility.Collapsed;
        TierHelpText.Visibility = Visibility.Collapsed;

        if (client is null)
        {
            // BRILEVIO の外では付与しない（LandeRia が持つのは名簿）。
            ShowNotice("NWSサーバーにつながっていないため、利用者と権限は変えられません。つながってから、もう一度開いてください。", ReadOnlyHint);
            ShowAppsEmpty("NWSサーバーにつながってから、使えるアプリと権限の一覧が出ます。");
            return;
        }

        var anyUser = false;
        var anyRead = false;
        var lastWhy = "";
        // NotReady pages are skipped silently, an Offline result stops the whole load, and other
        // failures only record their message for the case where no page can be read.
        foreach (var code in DesktopLoginContract.ManifestAppIdByAppCode.Keys)
        {
            var result = await client.LoadAsync(code);
            if (result.Failure == AppPermissionFailure.NotReady)
            {
                continue;
            }
            if (result.Failure == AppPermissionFailure.Offline)
            {
                ShowNotice(result.Message, ReadOnlyHint);
                ShowAppsEmpty("NWSサーバーにつながってから、使えるアプリと権限の一覧が出ます。");
                return;
            }
            if (!result.Succeeded || result.Value is null)
            {
                lastWhy = result.Message;
                continue;
            }
            anyRead = true;

            // 名前で決めない。Email で探す。
            var me = result.Value.Users.FirstOrDefault(u =>
                string.Equals(u.Email, who.UserName, System.StringComparison.OrdinalIgnoreCase));
            if (me is null)
            {
                continue;
            }
            anyUser = true;
            // Keeps the id from the first matching page; later pages do not overwrite it.
            serverUserId ??= me.UserId;
            AddBlock(result.Value, me);
        }

        // When no page could be read, the last recorded failure message is shown instead of
        // claiming that the user is missing.
        if (!anyRead)
        {
            // アプリの一覧が 1 つも読めないときは、「名簿にいない」ではなく、読めなかったと出す。
            ShowNotice(lastWhy.Length > 0 ? lastWhy : "NWSサーバーから権限の一覧を読めませんでした。", "");
            return;
        }
        if (!anyUser)
        {
            ShowNotice(who.UserName + " は NWSサーバーの名簿にいません。", "先に「＋ 社員を追加」で登録してください。登録した人だけ、ここで権限を決められます。");
            AppsEmptyText.Text = "NWSサーバーに登録されていないため、アプリを出せません。";
            AppsEmptyText.Visibility = Visibility.Visible;
            return;
        }
        // The tier help is shown only when at least one app actually has permission boxes.
        if (blocks.Any(b => b.PermissionBoxes.Count > 0))
        {
            TierHelpText.Visibility = Visibility.Visible;
        }
        // Mobile and personal-PC loading both need serverUserId, which is known only after the
        // loop.
        await LoadMobileAsync();
        await LoadPersonalPcAsync();
        SetCanSave(true);
        // Applies enabled states and the change count to the freshly built boxes.
        Refresh();
    }

    private void AddBlock(AppPermissionPage page, AppUserPermissions me)
    {
        // An unknown app code is shown as the code itself.
        var label = AppLabelByAppCode.TryGetValue(page.AppCode, out var l) ? l : page.AppCode;

        // 1 つ目の枠：そのアプリを使わせるか。
        var useBox = new CheckBox
        {
            Content = new TextBlock { Text = label, FontWeight = FontWeights.Bold, FontSize = 14 },
            IsChecked = me.Uses,
            Margin = new Thickness(0, 6, 0, 2),
        };
        var column = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var grants = new StackPanel();
        var permissionBoxes = new Dictionary<string, CheckBox>(System.StringComparer.Ordinal);

        if (page.Permissions.Count == 0)
        {
            column.Children.Add(new TextBlock
            {
                Text = "このアプリは「使う・使わない」だけを決めます。",
                Margin = new Thickness(26, 0, 0, 2),
                Foreground = (Brush)(TryFindResource("MutedInk") ?? Brushes.Gray), FontSize = 12,
            });
        }

        // Permissions are listed by ascending Tier, so tier 2, marked as important, comes after
        // the lower tiers.
        foreach (var p in page.Permissions.OrderBy(x => x.Tier))
        {
            var row = new DockPanel { Margin = new Thickness(26, 0, 0, 2) };
            var box = new CheckBox
            {
                // 【重要な権限】は Tier==2。
                Content = p.Tier == 2 ? "【重要な権限】" + BrilevioAppPermissionsWindow.DisplayName(p.Name) : BrilevioAppPermissionsWindow.DisplayName(p.Name),
                IsChecked = me.Granted.Contains(p.Code),
            };
            var hint = new TextBlock
            {
                // DefaultOn は、最初から有効にしておく権限かどうか。
                Text = p.DefaultOn ? "最初から有効" : "最初は無効",
                Margin = new Thickness(10, 0, 0, 0), FontSize = 11,
                Foreground = (Brush)(TryFindResource("MutedInk") ?? Brushes.Gray),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(hint, Dock.Right);
            row.Children.Add(hint);
            row.Children.Add(box);
            column.Children.Add(row);
            // Keyed by permission code; AppBlock.Now reads these keys back as the granted set.
            permissionBoxes[p.Code] = box;
            box.Checked += (_, _) => Refresh();
            box.Unchecked += (_, _) => Refresh();
        }
        useBox.Checked += (_, _) => Refresh();
        useBox.Unchecked += (_, _) => Refresh();
        // Inserted at index 0 after the rows, so the use box sits above its permissions.
        column.Children.Insert(0, useBox);
        AppsPanel.Children.Add(column);
        blocks.Add(new AppBlock
        {
            AppCode = page.AppCode,
            UseCode = page.UseCode ?? "",
            Was = new UserAppState(page.AppCode, me.Uses, me.Granted.Where(x => x != page.UseCode).ToHashSet(System.StringComparer.Ordinal)),
            UseBox = useBox,
            PermissionBoxes = permissionBoxes,
        });

        // スマホのスイッチ。プロジェクト管理の枠にだけ並ぶ。
        // 読み込むまでは触れない。読む前に触ると、確かめもしない変更が出る。
        if (page.AppCode == "project-management")
        {
            // Disabled until LoadMobileAsync has read the real value; otherwise a click could save
            // a change made without seeing the current value.
            mobileBox = new CheckBox { Content = "スマホを使う（予定とチャット）", Margin = new Thickness(26, 6, 0, 0), IsEnabled = false };
            mobileBox.IsChecked = false;
            AutomationProperties.SetAutomationId(mobileBox, "M02-MOBILE-USER");
            mobileHint = new TextBlock
            {
                Margin = new Thickness(46, 0, 0, 4), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)(TryFindResource("MutedInk") ?? Brushes.Gray),
            };
            AutomationProperties.SetAutomationId(mobileHint, "M02-MOBILE-USER-HINT");
            // Each toggle saves at once; mobileQuiet, true at start, keeps the load from saving.
            mobileBox.Checked += async (_, _) => await SaveMobileAsync();
            mobileBox.Unchecked += async (_, _) => await SaveMobileAsync();
            mobileBox.Margin = new Thickness(0, 2, 0, 0);
            mobileHint.Margin = new Thickness(20, 0, 0, 4);
            grants.Children.Add(mobileBox);
            grants.Children.Add(mobileHint);
            // The mobile panel is added after the project-management column, so it appears
            // directly below it.
            AppsPanel.Children.Add(grants);
        }
    }

    /// <summary>画面に出す名前：氏名が名前らしくなければ Email を出す。</summary>
    public static string ShownName(string? displayName, string? email)
    {
        var name = NameOf(displayName, email);
        return name == NoName ? (email ?? "").Trim() : name;
    }

    /// <summary>氏名の欄に名前らしい物がない(Email か空)とき、ここは出す。</summary>
    public const string NoName = "名前未設定";

    /// <summary>
    /// 社員の氏名：DisplayName が名前らしいときだけ使う（「Email を名前として出さない」決まり）。
    /// </summary>
    public static string NameOf(string? displayName, string? email)
    {
        if (!string.IsNullOrWhiteSpace(displayName)
            && !string.Equals(displayName.Trim(), (email ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase))
        {
            return displayName.Trim();
        }
        return NoName;
    }

    // ---- スマホのスイッチ -----------------------------------------------

    /// <summary>スイッチがアプリの枠の中に出るので、画面 1 枚に 1 つ。出ていない間は null。</summary>
    private System.Windows.Controls.CheckBox? mobileBox;
    private TextBlock? mobileHint;
    private bool mobileCompanyOn;
    /// <summary>
    /// Starts true so that nothing saves before LoadMobileAsync has finished setting the box.
    /// </summary>
    private bool mobileQuiet = true;

    /// <summary>この社員のスマホの設定が読めないとき（スイッチを止め、理由を出す）。</summary>
    public const string MobileUserUnknown = "スマホの設定を確かめられませんでした。NWSサーバーにつながってから開き直してください。";

    /// <summary>会社のスマホがオフだとき、オンにしても使われない訳。</summary>
    public const string MobileCompanyOffHint = "会社のスマホがオフのため、オンにしても、まだ使えません（IXVOFEN 設定で会社としてオンにしてください）。";

    private async Task LoadMobileAsync()
    {
        // Only the project-management block creates the switch, so there is nothing to load
        // without it.
        if (mobileBox is null || mobileHint is null)
        {
            return;
        }
        // この社員 1 人だけを引く口がないので、一覧から引く。
        var loaded = client is null ? null : await client.LoadMobileAsync();
        // Needs both a successful read and a known server user id; any other case falls through to
        // the disabled state.
        if (loaded is not null && loaded.Succeeded && loaded.Value is { } s && serverUserId is { } id)
        {
            mobileCompanyOn = s.CompanyEnabled;
            // An employee with no row in the mobile list is shown as off.
            var row = s.Users.FirstOrDefault(u => u.UserId == id);
            // Quiet around the assignment, because setting IsChecked raises Checked or Unchecked,
            // which would call SaveMobileAsync.
            mobileQuiet = true;
            mobileBox.IsChecked = row?.Enabled ?? false;
            mobileQuiet = false;
            mobileBox.IsEnabled = true;
            mobileHint.Text = mobileCompanyOn ? "" : MobileCompanyOffHint;
            return;
        }
        // 読めなかったときは、スイッチを止めて訳を出す。
        mobileBox.IsEnabled = false;
        // Null shows the box as indeterminate, so neither on nor off is claimed.
        mobileBox.IsChecked = null;
        mobileHint.Text = MobileUserUnknown;
    }

    private async Task SaveMobileAsync()
    {
        // Returns while quiet, which is how code-driven changes of the box are ignored.
        if (mobileQuiet || mobileBox is null || mobileHint is null || client is null || serverUserId is not { } id)
        {
            return;
        }
        var want = mobileBox.IsChecked ?? false;
        // Disabled during the call so that a second click cannot start an overlapping save.
        mobileBox.IsEnabled = false;
        var saved = await client.SetMobileUserAsync(id, want);
        if (saved.Succeeded)
        {
            mobileHint.Text = saved.Value + (want && !mobileCompanyOn
                ? "　会社のスマホがオフのため、オンにしても、まだ使えません（IXVOFEN 設定で会社としてオンにしてください）。"
                : "");
            AppLog.Write("社員のスマホを " + (want ? "オン" : "オフ") + " にした");
        }
        else
        {
            // On failure, the box is quietly put back to the opposite of what was asked, matching
            // the unchanged server value.
            mobileQuiet = true;
            mobileBox.IsChecked = !want;
            mobileQuiet = false;
            mobileHint.Text = saved.Message;
        }
        mobileBox.IsEnabled = true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    // ---- 個人の PC ------------------------------------------------

    private bool PersonalChanged => personalReady && (PersonalPcYes.IsChecked ?? false) != personalWas;

    private async Task LoadPersonalPcAsync()
    {
        // Both radios stay disabled unless the policy is read, so they cannot be changed without a
        // loaded value.
        personalReady = false;
        PersonalPcNo.IsEnabled = PersonalPcYes.IsEnabled = false;
        if (devices is null || serverUserId is not { } id)
        {
            PersonalPcHint.Text = "NWSサーバーにつながってから変えられます。";
            return;
        }
        var result = await devices.LoadAsync();
        if (!result.Succeeded || result.Value is null)
        {
            PersonalPcHint.Text = result.Message;
            return;
        }
        var row = result.Value.Policies.FirstOrDefault(x => x.UserId == id);
        // An employee without a policy row is treated as not allowed.
        personalWas = row?.PersonalPcAllowed ?? false;
        // この社員だけの上限。無ければ契約の値を出す。
        maxWas = row?.MaxDevices;
        personalReady = true;
        PersonalPcYes.IsChecked = personalWas;
        PersonalPcNo.IsChecked = !personalWas;
        PersonalPcNo.IsEnabled = PersonalPcYes.IsEnabled = true;

        // Every state except "Stopped" counts, so Pending is included. Example: Active, Pending
        // and Stopped devices give n=2 and pending=1.
        var n = result.Value.Devices.Count(d => d.UserId == id && d.State != "Stopped");
        var pending = result.Value.Devices.Count(d => d.UserId == id && d.State == "Pending");
        // The per-user limit wins over DefaultLimit; when both are null the text reads as no
        // limit.
        var max = maxWas ?? result.Value.DefaultLimit;
        var limit = max.HasValue ? $"{max} 台" : "制限なし";
        DevicesText.Text = n + " 台（承認待ち " + pending + " 台）　上限 " + limit + (maxWas.HasValue ? "（この社員だけ）" : "（契約の値）");
    }

    private void PersonalPc_Changed(object sender, RoutedEventArgs e)
    {
        // Refresh recalculates the pending count, which now includes the personal-PC change.
        if (IsLoaded || personalReady)
        {
            Refresh();
        }
    }

    /// <summary>チェックの状態から、権限の枠の有効・無効と、保存ボタンと、状態の文を決めなおす。</summary>
    private void Refresh()
    {
        // Called after every box toggle, and after loads and saves, to keep box states, the Save
        // button and the status text in step.
        foreach (var block in blocks)
        {
            var use = block.UseBox.IsChecked == true;
            // アプリを使わせないなら、その権限は効かない。外れたように見せ、触れなくする。
            foreach (var box in block.PermissionBoxes.Values)
            {
                // Unticking use leaves the permission ticks in place but greys them; Plan then
                // skips that app's permissions.
                box.IsEnabled = use && canSave;
                box.ToolTip = use ? null : "アプリを使わないので効きません";
                box.Opacity = use ? 1 : 0.5;
            }
            block.UseBox.IsEnabled = canSave;
        }

        // Counts one per planned step plus one for the personal-PC change. Example: turning an app
        // on and adding one permission gives 2.
        var pending = Plan(blocks.Select(b => (b.Was, b.Now)).ToList()).Count + (PersonalChanged ? 1 : 0);
        SaveButton.IsEnabled = canSave && pending > 0;
        StatusText.Text = pending == 0
            ? "変わった所はありません。"
            : pending + " か所変わりました。保存すると次の操作からすぐ効きます。";
    }

    /// <summary>保存のやり方を決める。画面には触らない（テストから直接見る）。</summary>
    /// <remarks>
    /// 使うかが変わったら "Uses" の段、使うアプリで権限が変わったら "Permissions" の段を出す。
    /// 使わないアプリの権限は保存しない。
    /// </remarks>
    public static IReadOnlyList<UserAppSaveStep> Plan(IReadOnlyList<(UserAppState Was, UserAppState Now)> apps)
    {
        // Example: Was (Uses=false, {}) and Now (Uses=true, {"a"}) give two steps, Uses=true and
        // then Permissions ["a"]; identical states give no steps.
        var steps = new List<UserAppSaveStep>();
        foreach (var (was, now) in apps)
        {
            if (was.Uses != now.Uses)
            {
                // A Uses step carries an empty permission list; only its Uses flag matters to
                // SaveAsync.
                steps.Add(new UserAppSaveStep(now.AppCode, "Uses", now.Uses, Array.Empty<string>()));
            }
            // Turning an app off never produces a Permissions step, even when its boxes were
            // changed.
            if (now.Uses && !now.Granted.SetEquals(was.Granted))   // 使わないアプリの権限は保存しない
            {
                // Sorted by ordinal order so the same set always produces the same list.
                steps.Add(new UserAppSaveStep(now.AppCode, "Permissions", true, now.Granted.OrderBy(x => x, StringComparer.Ordinal).ToList()));
            }
        }
        return steps;
    }

    /// <summary>
    /// 保存する。全部書けたか、変わった所がなければ true。
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        // Nothing is sent until a full load has set canSave and serverUserId.
        if (!canSave || client is not { } c || serverUserId is not { } userId)
        {
            return false;
        }

        var steps = Plan(blocks.Select(b => (b.Was, b.Now)).ToList());
        // Captured now, because the later RefreshAsync resets the radios and personalWas.
        var personalChange = PersonalChanged;
        if (steps.Count == 0 && !personalChange)
        {
            StatusText.Text = "変わった所はありません。";
            return true;
        }

        SaveButton.IsEnabled = false;
        try
        {
            // どれか 1 つでも書けなかったら、開き直して、だめだった所を言う。
            var failed = new List<string>();
            // Steps are sent one by one in Plan order. A failure is recorded without stopping, so
            // the other steps may already be saved.
            foreach (var step in steps)
            {
                var r = step.Kind == "Uses"
                    ? await c.SaveUsesAsync(step.AppCode, userId, step.Uses)
                    : await c.SavePermissionsAsync(step.AppCode, userId, step.Granted);
                if (!r.Succeeded)
                {
                    failed.Add((AppLabelByAppCode.TryGetValue(step.AppCode, out var l) ? l : step.AppCode) + "：" + r.Message);
                }
            }
            // 個人の PC の許可。上限は読んだときの値のまま送る。
            if (personalChange && devices is not null)
            {
                // maxWas goes back as read, so only the allowance changes.
                var p = await devices.SetPolicyAsync(userId, maxWas, PersonalPcYes.IsChecked == true);
                if (!p.Succeeded)
                {
                    failed.Add("個人の PC の許可：" + p.Message);
                }
            }
            if (failed.Count > 0)
            {
                // Reloads to show what the server actually holds. The notice comes after, because
                // RefreshAsync hides it.
                await RefreshAsync();
                ShowNotice("保存できなかった物があります。", string.Join("　", failed));
                return false;
            }

            HideNotice();
            // The reload rebuilds the Was snapshots from the server, so the change count drops
            // back to zero.
            await RefreshAsync();
            StatusText.Text = (steps.Count + (personalChange ? 1 : 0)) + " か所を保存しました。次の操作から効きます。";
            return true;
        }
        finally
        {
            // Refresh would replace the status with the no-changes text, so a success message is
            // saved here and restored.
            var done = StatusText.Text;
            Refresh();
            // Refresh が書き換えた「保存しました」の文を戻す。
            if (done.EndsWith("保存しました。次の操作から効きます。"))
            {
                StatusText.Text = done;
            }
        }
    }

    /// <summary>保存しないで出る前に聞く。</summary>
    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        // Before a successful load there is nothing to save, so the window closes without asking.
        if (canSave)
        {
            var planned = Plan(blocks.Select(b => (b.Was, b.Now)).ToList());
            if (planned.Count > 0 || PersonalChanged)
            {
                var answer = BrilevioDialog.Show(this, "保存していない変更があります。保存しますか？", "社員の詳細", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                {
                    return;
                }
                // A failed save keeps the window open so the failure notice stays visible.
                if (answer == MessageBoxResult.Yes && !await SaveAsync())
                {
                    return;
                }
            }
        }
        UnsavedGuard.Confirmed(this);
        Close();
    }

    public static string ReissuedText(string code)
        => "初回コード：" + code + "（1 回だけ・72 時間で使えなくなります）。社員にお伝えください。この画面を閉じると、もう見えません。";

    private async void ReissueCode_Click(object sender, RoutedEventArgs e)
    {
        if (client is null)
        {
            return;
        }
        // The dialog defaults to No, so pressing Enter does not reissue.
        if (BrilevioDialog.Show(this, who.UserName + " の初回コードを再出力しますか？\n前のコードは使えなくなります。", "初回コードを再出力", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        ReissueCodeButton.IsEnabled = false;
        try
        {
            // The button is disabled across the call and re-enabled in finally, even on failure.
            var r = await client.ReissueFirstCodeAsync(who.UserName);
            if (!r.Succeeded || r.Value is null)
            {
                ShowNotice(r.Message, "");
                return;
            }
            // The new code is shown only in this window's text and is not stored here.
            FirstCodeText.Text = ReissuedText(r.Value);
            FirstCodeText.Visibility = Visibility.Visible;
        }
        finally
        {
            ReissueCodeButton.IsEnabled = true;
        }
    }

    private async void RevokeCode_Click(object sender, RoutedEventArgs e)
    {
        if (client is null)
        {
            return;
        }
        if (BrilevioDialog.Show(this, who.UserName + " の初回コードを止めますか？\n止めると、そのコードでは新しいパソコンを登録できなくなります。", "初回コードを止める", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // Any code still on screen is hidden whether or not the revoke worked; the result message
        // goes to the status line either way.
        var r = await client.RevokeEmployeeFirstCodeAsync(who.UserName);
        FirstCodeText.Visibility = Visibility.Collapsed;
        StatusText.Text = r.Message;
        if (!r.Succeeded)
        {
            ShowNotice(r.Message, "");
        }
    }

    /// <summary>
    /// 端末の一覧と承認。openDevices があれば、メイン画面の同じ表へ行く。
    /// 持たないときは、この社員で絞った一覧をその場で出す。
    /// </summary>
    private void Devices_Click(object sender, RoutedEventArgs e)
    {
        if (openDevices is not null)
        {
            openDevices();
            return;
        }
        // Without a main-window callback, a modal list filtered to this employee is opened, and
        // the counts are reloaded after it closes.
        var window = new BrilevioDevicesWindow(database, null, who.UserName) { Owner = this };
        window.ShowDialog();
        _ = RefreshAsync();
    }

    private void SetCanSave(bool value)
    {
        canSave = value;
        // Save stays disabled until Refresh finds a change.
        SaveButton.IsEnabled = false;
        SaveButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        foreach (var block in blocks)
        {
            block.UseBox.IsEnabled = value;
        }
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        // The second line is hidden when blank, as with ReadOnlyHint omitted.
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void ShowAppsEmpty(string text)
    {
        AppsEmptyText.Text = text;
        AppsEmptyText.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;

    // ---- この社員への AI への指示（管理者が決められる線） ------------------------------------

    private string? loadedUserAiPrompt;
    /// <summary>
    /// Counted in text elements by UserAiPromptCanSave, not in UTF-16 chars.
    /// </summary>
    public const int UserAiPromptLimit = 1000;
    private bool userAiPromptQuiet;

    private async System.Threading.Tasks.Task LoadUserAiPromptAsync()
    {
        // A null prompt means the value could not be read; ShowUserAiPrompt then makes the box
        // read-only.
        var prompt = client is null ? null : await client.EmployeeAiPromptAsync(who.UserName);
        ShowUserAiPrompt(prompt);
    }

    public void ShowUserAiPrompt(string? prompt)
    {
        loadedUserAiPrompt = prompt;
        // Quiet so that setting the text does not run UserAiPrompt_Changed and enable saving.
        userAiPromptQuiet = true;
        UserAiPromptText.Text = prompt ?? UserAiPromptView(null);
        userAiPromptQuiet = false;
        // Editing is allowed only after a real value, including an empty one, has been read.
        UserAiPromptText.IsReadOnly = prompt is null || client is null;
        UserAiPromptSaveButton.IsEnabled = false;
        UserAiPromptHint.Text = prompt is null ? UserAiPromptView(null)
            : prompt.Length == 0 ? "まだ決めていません。管理者がここに書いて保存できます。"
            : "管理者が直すと、この社員が次に AI を使う時から効き、本人には次のログインで「管理者が直しました」と出ます。";
    }

    public bool UserAiPromptDirty
        => loadedUserAiPrompt is not null && UserAiPromptText.Text.Trim() != loadedUserAiPrompt.Trim();

    public static bool UserAiPromptCanSave(string text)
        => new System.Globalization.StringInfo(text ?? "").LengthInTextElements <= UserAiPromptLimit;

    private void UserAiPrompt_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skipped while the text is being set from code, or while the save button is not yet
        // connected.
        if (userAiPromptQuiet || UserAiPromptSaveButton is null)
        {
            return;
        }
        var withinLimit = UserAiPromptCanSave(UserAiPromptText.Text);
        UserAiPromptSaveButton.IsEnabled = client is not null && UserAiPromptDirty && withinLimit;
        if (!withinLimit)
        {
            UserAiPromptHint.Text = $"AI への指示は {UserAiPromptLimit} 文字までです。減らすと保存できます。";
        }
    }

    private async void UserAiPromptSave_Click(object sender, RoutedEventArgs e)
    {
        if (client is null || !UserAiPromptDirty)
        {
            return;
        }
        if (!UserAiPromptCanSave(UserAiPromptText.Text))
        {
            return;
        }
        UserAiPromptSaveButton.IsEnabled = false;
        try
        {
            // The trimmed text is saved, matching how UserAiPromptDirty compares.
            var outcome = await client.SaveEmployeeAiPromptAsync(who.UserName, UserAiPromptText.Text.Trim());
            if (!outcome.Succeeded)
            {
                UserAiPromptHint.Text = outcome.Message;
                BrilevioDialog.Show(this, outcome.Message, "この社員の AI への指示");
                UserAiPromptSaveButton.IsEnabled = true;
                return;
            }
            // Reloading resets loadedUserAiPrompt to the saved text and rewrites the hint, which
            // is then replaced by the server's Value, its Message, or a default.
            await LoadUserAiPromptAsync();
            UserAiPromptHint.Text = !string.IsNullOrEmpty(outcome.Value) ? outcome.Value
                : !string.IsNullOrEmpty(outcome.Message) ? outcome.Message : "保存しました。この社員が次に AI を使うときから効きます。";
            BrilevioDialog.Show(this, UserAiPromptHint.Text, "この社員の AI への指示");
        }
        catch (Exception ex)
        {
            // The button is re-enabled so the admin can try again after an exception.
            UserAiPromptHint.Text = "保存できませんでした（" + ex.GetType().Name + "：" + ex.Message + "）。もう一度お試しください。";
            UserAiPromptSaveButton.IsEnabled = true;
        }
    }

    public static string UserAiPromptView(string? prompt)
        => prompt is null ? "NWSサーバーにつながってから出ます。" : prompt.Length == 0 ? "まだ決めていません。" : prompt;

    /// <summary>この社員のブロック（アプリ 1 つと、その権限の線）。</summary>
    private sealed class AppBlock
    {
        public required string AppCode { get; init; }
        public required string UseCode { get; init; }
        public required UserAppState Was { get; init; }
        public required CheckBox UseBox { get; init; }
        public required Dictionary<string, CheckBox> PermissionBoxes { get; init; }

        /// <summary>
        /// Rebuilt from the boxes on every read, so Plan always sees the current ticks, including
        /// those greyed out by an unticked use box.
        /// </summary>
        public UserAppState Now => new(AppCode, UseBox.IsChecked == true,
            PermissionBoxes.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToHashSet(System.StringComparer.Ordinal));
    }
}
