using System.Windows;
using System.Windows.Controls;
using AltaRo.Wpf;
using LandeRia.Storage;
using Microsoft.Win32;

namespace LandeRia.Wpf;

/// <summary>
/// IXVOFEN 設定。データの保存領域（会社の共有フォルダー）を決めて NWSサーバーとこの PC に保存し、
/// 右のバックアップ先、会社としてスマホを使うか、ログインの決まり（<see cref="SignInPolicyWindow"/>）と、
/// ネットワークと PC の登録（<see cref="DeviceRulesPanel"/>）を扱う。
/// </summary>
public partial class BrilevioCompanySettingsWindow : Window
{
    private const string ReadOnlyHint = "いまは見るだけです。つながってから、もう一度この画面を開いてください。";
    private const string LocalText =
        "社員のパソコンからも届くよう、ほかのパソコンか NAS の共有フォルダーを選んでください。このパソコンの中のフォルダー（C: など）は選べません。";
    private const string FarText =
        "この場所に届きません。IP アドレスと共有名（フォルダーの名前）、社内のネットワーク、NAS の電源とケーブルを確かめてください。";
    private const string MoveText =
        "データの保存領域を新しい場所に変えます。今の場所のファイルを新しい場所へコピーしてから切り替えます（元のフォルダーは残ります）。\n\n変えますか？";

    /// <summary>つながるか・書けるか・空きを待つ長さ。</summary>
    private static readonly TimeSpan CheckLimit = TimeSpan.FromSeconds(20);

    /// <summary>バックアップを取るアプリ（管理者トップのバックアップの知らせも、このアプリの設定を読む）。</summary>
    private const string BackupApp = "project-management";

    private readonly CompanySettingsClient? settings;
    private readonly AppPermissionClient? client;
    /// <summary>ログインした台帳と本人（ローカルのログインの決まりと、スマホの設定の置き場所に使う）。</summary>
    private readonly AuthDatabase? ledger;
    private readonly StoredUser? who;
    private readonly BackupCalendar calendar = new();
    /// <summary>読み込んだ時のバックアップの設定（読めた時だけ。曜日と時間は画面に出した形）。</summary>
    private BackupSettings? backupSaved;
    private bool backupTested;
    /// <summary>NWSサーバーに保存してある場所（読めた時だけ）。</summary>
    private string? savedFolder;
    private bool canSave;
    private bool tested;

    /// <summary>フォルダーを選ぶ窓が閉じない時、［参照…］を戻すまでの長さ。</summary>
    public static TimeSpan PickLimit { get; } = TimeSpan.FromMinutes(3);

    public BrilevioCompanySettingsWindow(CompanySettingsClient? settings = null, AppPermissionClient? client = null,
        AuthDatabase? ledger = null, StoredUser? who = null)
    {
        this.settings = settings ?? CompanySettingsClient.FromEnvironment();
        this.client = client ?? AppPermissionClient.FromEnvironment();
        this.ledger = ledger;
        this.who = who;
        InitializeComponent();
        AdminFrame.Apply(this);
        AdminBar.Crumb = "管理者トップ ＞ IXVOFEN 設定";
        calendar.Editable = false;
        BackupCalendarHost.Child = calendar.Root;
        UnsavedGuard.Attach(this, () => FolderChanged || Rules.HasChanges || BackupChanged);
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>［TEST］を押して確かめ終えたか（backup が true なら、右のバックアップ先の［TEST］）。</summary>
    public bool Tested(bool backup) => backup ? backupTested : tested;

    /// <summary>保存した場所を持たせた中央のセッション。セッションが無い・場所が空の時はそのまま返す。</summary>
    public static CentralSessionContext? WithSavedFolder(CentralSessionContext? session, string? folder) =>
        session is null || string.IsNullOrWhiteSpace(folder) ? session : session with { DataFolder = folder.Trim() };

    /// <summary>
    /// フォルダーを選ぶ窓を別の STA の糸で出す。届かない共有を開いて固まっても、この画面は止まらない。
    /// </summary>
    public static Task<string?> PickOffUiThreadAsync(Func<string?> pick)
    {
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // An exception left on this thread would end the whole process, so any failure is
            // logged and read as "nothing chosen".
            try { done.SetResult(pick()); }
            catch (Exception ex) { AppLog.Error("フォルダーを選ぶ", ex); done.TrySetResult(null); }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>読み込んだ時と見比べて、変わった所があるか（場所は大文字小文字と末尾の \ を見ない）。</summary>
    public static bool IsDirty(CompanySettings saved, string? dataFolder, bool registeredPcOnly, string method,
        string windowMinutes, string windowScope, string windowMax) =>
        !SameFolder(saved.DataFolder, dataFolder)
        || saved.RegisteredPcOnly != registeredPcOnly
        // Unknown or missing methods read as FirstCode, and scopes other than Selected as All,
        // the same way DeviceRulesPanel shows them.
        || (saved.EnrollmentMethod is "PreRegistered" or "Provisional" or "Window" ? saved.EnrollmentMethod : "FirstCode") != method
        || (int.TryParse(windowMinutes.Trim(), out var minutes) ? minutes : 0) != saved.WindowMinutes
        || (saved.WindowScope == "Selected" ? "Selected" : "All") != windowScope
        || (int.TryParse(windowMax.Trim(), out var max) ? max : (int?)null) != saved.WindowMaxDevices;

    private static bool SameFolder(string? a, string? b) =>
        string.Equals((a ?? "").Trim().TrimEnd('\\'), (b ?? "").Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private bool FolderChanged => canSave && !SameFolder(savedFolder, FolderBox.Text);

    private bool BackupChanged => backupSaved is { } b && (b.Enabled != (BackupBox.IsChecked == true)
        || !SameFolder(b.Destination, BackupFolderBox.Text) || !b.Slots.SequenceEqual(calendar.Slots));

    /// <summary>スマホの設定と照会の状態を置く、台帳のフォルダー。</summary>
    private string? AuthFolder => ledger is null ? null : Path.GetDirectoryName(ledger.DatabasePath);

    private async Task LoadAsync()
    {
        FolderBox.Text = CompanyFolderGate.CurrentFolder() ?? "";
        var others = Task.WhenAll(Rules.LoadAsync(settings), LoadMobileAsync(), LoadBackupAsync());
        if (settings is null)
        {
            ShowNotice(CompanySettingsClient.OfflineMessage, ReadOnlyHint);
        }
        else
        {
            var page = await settings.LoadAsync();
            if (!page.Succeeded || page.Value is null)
            {
                ShowNotice(page.Message, page.Failure == AppPermissionFailure.Offline ? ReadOnlyHint : "");
            }
            else
            {
                savedFolder = page.Value.Settings.DataFolder;
                canSave = true;
                // The server's place wins; a place chosen only on this PC stays in the box so it
                // can be saved to the server.
                if (!string.IsNullOrWhiteSpace(savedFolder)) FolderBox.Text = savedFolder;
                MoveButton.Visibility = string.IsNullOrWhiteSpace(savedFolder) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        SaveButton.IsEnabled = canSave;
        await others;
    }

    /// <summary>バックアップの設定を読む。まだ曜日と時間が無ければ、初めの「毎週土曜 24:00」を出す。読めない間は触れない。</summary>
    private async Task LoadBackupAsync()
    {
        var loaded = client is null ? null : await client.LoadBackupAsync(BackupApp, CancellationToken.None);
        if (loaded is not { Succeeded: true, Value: { } b })
        {
            BackupHint.Text = loaded?.Message ?? ReadOnlyHint;
            return;
        }
        BackupBox.IsChecked = b.Enabled;
        BackupFolderBox.Text = b.Destination ?? "";
        calendar.Editable = BackupBox.IsEnabled = BackupFolderBox.IsEnabled = BackupPickButton.IsEnabled = BackupTestButton.IsEnabled = true;
        if (b.Slots.Count > 0) calendar.Set(b.Slots);
        else calendar.Preset("saturday24");
        backupSaved = b with { Slots = calendar.Slots };
    }

    private void BackupPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string preset }) calendar.Preset(preset);
    }

    private async Task LoadMobileAsync()
    {
        MobileStatusText.Text = AuthFolder is { } folder ? MobileSync.StatusText(MobileSync.ReadState(folder), DateTime.UtcNow) : "";
        var loaded = client is null ? null : await client.LoadMobileAsync();
        if (loaded is { Succeeded: true, Value: { } mobile })
        {
            MobileBox.IsChecked = mobile.CompanyEnabled;
            MobileBox.IsEnabled = true;
            return;
        }
        MobileBox.IsChecked = null;
        MobileHint.Text = BrilevioUserDetailWindow.MobileUserUnknown;
    }

    /// <summary>押すとすぐ保存する（右下の［保存］は要らない）。だめなら元に戻す。</summary>
    private async void Mobile_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        var want = MobileBox.IsChecked == true;
        MobileBox.IsEnabled = false;
        var saved = await client.SetMobileCompanyAsync(want, CancellationToken.None);
        if (!saved.Succeeded) MobileBox.IsChecked = !want;
        MobileHint.Text = saved.Succeeded ? saved.Value ?? "" : saved.Message;
        MobileBox.IsEnabled = true;
        // プロジェクト管理は、共有フォルダーの設定.json でスマホを使うかを読む。
        if (saved.Succeeded && AuthFolder is { } folder && BrilevioLoginWindow.LastCentralSession is { } central)
        {
            try { MobileSync.WriteSetting(folder, central.TenantId, want, true, DateTime.UtcNow); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("スマホの設定を共有フォルダーに書く", ex);
                MobileHint.Text = "NWSサーバーには保存しましたが、共有フォルダーに書けませんでした。つながっているかを確かめて、もう一度押してください。";
            }
        }
    }

    /// <summary>
    /// ログインの決まりを開く。NWSサーバーのログインなら NWSサーバーの決まり、そうでなければこの台帳の決まり。
    /// </summary>
    private async void Policy_Click(object sender, RoutedEventArgs e)
    {
        PolicyButton.IsEnabled = false;
        IAuthenticationPolicyUiGateway? gateway = null;
        try
        {
            gateway = BrilevioLoginWindow.LastCentralSession is { } central
                ? await CentralAuthenticationPolicyUiGateway.CreateAsync(central)
                : ledger is null || who is null ? null
                : new AuthenticationPolicyUiGateway(new AuthenticationPolicyAdministration(ledger),
                    new(AuthenticationPolicyUiGateway.LocalTenantId, who.Id, who.Role == UserRole.Admin, SessionValid: true));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            AppLog.Error("ログインの決まりを開く", ex);
        }
        PolicyButton.IsEnabled = true;
        if (gateway is null || !gateway.CanRead) { StatusText.Text = "ログインの決まりを開けませんでした（管理者として NWSサーバーか台帳につながっている時だけ開けます）。"; return; }
        SignInPolicyWindow.Open(this, gateway);
    }

    private void Folder_Changed(object sender, TextChangedEventArgs e)
    {
        tested = false;
        TestResultText.Visibility = Visibility.Collapsed;
        PlaceText.Text = PlaceOf(FolderBox.Text);
    }

    private void BackupFolder_Changed(object sender, TextChangedEventArgs e)
    {
        backupTested = false;
        BackupTestResultText.Visibility = Visibility.Collapsed;
        BackupPlaceText.Text = PlaceOf(BackupFolderBox.Text);
    }

    /// <summary>場所の言い方。この PC の資格情報マネージャーがその NAS の資格を覚えている時は「保存済み」と添える。</summary>
    private static string PlaceOf(string folder) => folder.Trim().Length == 0 ? "" : CompanyFolderRules.Describe(folder)
        + (ShareCredentials.ServerOf(folder) is { } server && ShareCredentials.Exists(server) ? "（ユーザー名とパスワード：保存済み）" : "");

    /// <summary>左の［参照…］はデータの保存領域、右の［参照…］はバックアップ先の欄へ入れる。</summary>
    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        var backup = sender == BackupPickButton;
        var (box, button) = backup ? (BackupFolderBox, BackupPickButton) : (FolderBox, PickButton);
        string start = box.Text.Trim();
        button.IsEnabled = false;
        var asking = PickOffUiThreadAsync(() =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = backup ? "バックアップ先にする共有フォルダーを選んでください" : "データの保存領域にする共有フォルダーを選んでください",
                InitialDirectory = start.Length > 0 && Directory.Exists(start) ? start : ""
            };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        });
        // A dialog that never closes must not keep the button off for good.
        bool timedOut = await Task.WhenAny(asking, Task.Delay(PickLimit)) != asking;
        button.IsEnabled = true;
        Activate();
        if (!timedOut && await asking is { Length: > 0 } picked) box.Text = ShareFormOf(picked);
    }

    /// <summary>割り当てたドライブ（Z: など）は、社員の PC でも同じに読める共有の名前に直す。</summary>
    private static string ShareFormOf(string text)
    {
        try { return CompanyFolderRules.ToShare(text).Folder; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return text.Trim(); }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        FolderBox.Text = ShareFormOf(FolderBox.Text);
        await TestAsync(FolderBox.Text);
    }

    private async void BackupTest_Click(object sender, RoutedEventArgs e)
    {
        BackupFolderBox.Text = ShareFormOf(BackupFolderBox.Text);
        await TestAsync(BackupFolderBox.Text, backup: true);
    }

    /// <summary>確かめて、結果を［TEST］のすぐ下に出す（緑＝つながった・赤＝つながらない）。backup なら右のバックアップ先。</summary>
    private async Task<bool> TestAsync(string folder, bool backup = false)
    {
        var (button, result, place) = backup ? (BackupTestButton, BackupTestResultText, BackupPlaceText) : (TestButton, TestResultText, PlaceText);
        button.IsEnabled = false;
        ShowResult(result, "InkSub", "確かめています…");
        try
        {
            var (ok, text) = backup && folder.Length == 0 ? (false, "バックアップ先を入れてください。") : await CheckAsync(folder);
            ShowResult(result, ok ? "OkInk" : "NgInk", text);
            place.Text = PlaceOf(folder);   // 確かめる間に資格を覚えさせたら「保存済み」になる
            if (backup) backupTested = true;
            else tested = true;
            return ok;
        }
        finally { button.IsEnabled = true; }
    }

    private static void ShowResult(TextBlock result, string ink, string text)
    {
        result.Text = text;
        result.SetResourceReference(TextBlock.ForegroundProperty, ink);
        result.Visibility = Visibility.Visible;
    }

    /// <summary>共有フォルダーか・つながるか・書けるか・空き（500 GB 以上）。</summary>
    private async Task<(bool Ok, string Text)> CheckAsync(string folder)
    {
        if (folder.Length == 0) return (false, "データの保存領域を入れてください。");
        if (DiskWatch.IsLocalPlace(folder)) return (false, LocalText);
        var seen = await ReachAsync(folder);
        // Only a place that answered "not there" may need a user name and password; a place that
        // did not answer in time is reported as out of reach without asking.
        if (seen == false)
        {
            if (!ShareCredentials.EnsureAccess(this, folder)) return (false, ShareCredentials.NeedText);
            seen = await ReachAsync(folder);
        }
        if (seen != true) return (false, FarText);
        var look = Task.Run(() => (Write: DiskWatch.ProbeWrite(folder), Free: CompanyFolderRules.FreeBytes(folder)));
        if (await Task.WhenAny(look, Task.Delay(CheckLimit)) != look) return (false, FarText);
        var (write, free) = await look;
        if (!write) return (false, "この場所に書けません。NAS の管理画面で、この共有フォルダーを「読み書きできる」にしてください。");
        if (free is not { } bytes) return (false, "空きを確かめられませんでした。もう一度［TEST］を押してください。");
        if (bytes < DiskWatch.AdminOrangeBytes)
            return (false, $"空きが足りません（残り {FolderExplorer.Size(bytes)}）。500 GB 以上が必要です（1 TB 以上をおすすめします）。");
        return (true, $"{NextHereGuide.WritableResult}（空き {FolderExplorer.Size(bytes)}）。" +
            (bytes < 1_000_000_000_000 ? "空きは 1 TB 以上をおすすめします。" : ""));
    }

    /// <summary>その場所が見えるか。時間内に返事が無ければ null。</summary>
    private static async Task<bool?> ReachAsync(string folder)
    {
        var seen = Task.Run(() => Directory.Exists(folder));
        return await Task.WhenAny(seen, Task.Delay(CheckLimit)) == seen ? await seen : null;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!canSave) return;
        SaveButton.IsEnabled = MoveButton.IsEnabled = false;
        try
        {
            // The rules go first: the panel sends the data folder it loaded, so it must not run
            // after a new folder was saved.
            var rulesChanged = Rules.HasChanges;
            if (rulesChanged && !await Rules.SaveAsync())
            {
                Tabs.SelectedItem = RulesTab;
                StatusText.Text = "ネットワークと PC の登録を保存できませんでした。";
                return;
            }
            var backupChanged = BackupChanged;
            if (backupChanged && !await SaveBackupAsync()) return;
            if (FolderChanged) await SaveFolderAsync();
            else StatusText.Text = rulesChanged || backupChanged ? "保存しました。次のログインから効きます。" : "変わった所はありません。";
        }
        finally { SaveButton.IsEnabled = MoveButton.IsEnabled = canSave; }
    }

    /// <summary>とる時は、データの保存領域と同じに確かめてから、バックアップの設定を NWSサーバーに保存する。</summary>
    private async Task<bool> SaveBackupAsync()
    {
        var folder = ShareFormOf(BackupFolderBox.Text);
        BackupFolderBox.Text = folder;
        var enabled = BackupBox.IsChecked == true;
        if (enabled && !await TestAsync(folder, backup: true))
        {
            StatusText.Text = "バックアップ先を確かめられなかったので、バックアップの設定は保存していません。";
            return false;
        }
        var saved = await client!.SaveBackupAsync(BackupApp, enabled, calendar.Slots, folder, CancellationToken.None);
        if (!saved.Succeeded) { ShowNotice(saved.Message, ""); return false; }
        backupSaved = backupSaved! with { Enabled = enabled, Destination = folder, Slots = calendar.Slots };
        return true;
    }

    /// <summary>確かめてから NWSサーバーとこの PC に保存し、新しい場所で開き直す。</summary>
    private async Task<bool> SaveFolderAsync()
    {
        var folder = ShareFormOf(FolderBox.Text);
        FolderBox.Text = folder;
        if (!string.IsNullOrWhiteSpace(savedFolder) &&
            BrilevioDialog.Show(this, MoveText, "IXVOFEN 設定", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return false;
        if (!await TestAsync(folder)) return false;
        // 決めてあった場所のファイルは、切り替える前に新しい場所へコピーする（元のフォルダーは残す）
        if (!string.IsNullOrWhiteSpace(savedFolder))
        {
            StatusText.Text = "ファイルをコピーしています…";
            var from = savedFolder;
            try { await Task.Run(() => OldProjectManagement.CopyAll(from, folder)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("データの保存領域のファイルをコピーする", ex);
                StatusText.Text = "ファイルをコピーできなかったので、場所は変えていません。今の場所に届くか、新しい場所に同じ名前のファイルが無いかを確かめてください。";
                return false;
            }
        }
        // The other settings are read again just before saving, so this save keeps what the rules
        // tab holds on the server.
        var now = await settings!.LoadAsync();
        if (!now.Succeeded || now.Value is null) { ShowNotice(now.Message, ""); return false; }
        var s = now.Value.Settings;
        var saved = await settings.SaveAsync(folder, s.RegisteredPcOnly, s.EnrollmentMethod ?? "FirstCode",
            s.WindowMinutes, s.WindowScope, s.WindowMaxDevices);
        if (!saved.Succeeded) { ShowNotice(saved.Message, ""); return false; }
        savedFolder = folder;
        MoveButton.Visibility = Visibility.Visible;
        HideNotice();
        BrilevioLoginWindow.LastCentralSession = WithSavedFolder(BrilevioLoginWindow.LastCentralSession, folder);
        bool moved;
        try
        {
            moved = !SameFolder(AltaRo.BrilevioPaths.ChosenRoot, folder);
            AltaRo.BrilevioPaths.SetChosenRoot(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("データの保存領域をこの PC に覚えさせる", ex);
            ShowNotice("NWSサーバーには保存しましたが、この PC に場所を覚えさせられませんでした。", "もう一度［保存］を押してください。");
            // Forgetting the saved place keeps [保存] meaningful, so pressing it again retries.
            savedFolder = null;
            return false;
        }
        AppLog.Write("データの保存領域を保存した");
        StatusText.Text = "保存しました。次のログインから効きます。";
        await Rules.LoadAsync(settings);
        if (moved) AuthFolderRecheck.ReopenNow(this);
        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
