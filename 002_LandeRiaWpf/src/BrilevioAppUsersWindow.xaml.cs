using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using LandeRia.Storage;
using Microsoft.Data.Sqlite;

namespace LandeRia.Wpf;

/// <summary>アプリを使う社員を選ぶ窓。行は社員、「使う」の印と、同じ行にアプリの中でできる事の印が並ぶ。
/// 管理者は選ばなくても全部使えるので、印は付いたまま変えられない。変えた行だけをまとめて保存する。</summary>
public partial class BrilevioAppUsersWindow : Window
{
    public sealed class Row : INotifyPropertyChanged
    {
        public required Guid UserId { get; init; }
        public required string DisplayName { get; init; }
        public required string UserName { get; init; }
        public required string RoleText { get; init; }
        public required bool IsAdmin { get; init; }
        /// <summary>開いた時点の「使う」と、付いていた番号（使う印の番号は除く）。</summary>
        public required bool WasUses { get; init; }
        public required IReadOnlySet<string> Was { get; init; }
        /// <summary>「使う」を新しく付けた時に、はじめから付ける番号。</summary>
        public required IReadOnlyList<string> Defaults { get; init; }

        private readonly Dictionary<string, bool> 付いている = new(StringComparer.Ordinal);
        private bool uses;

        public bool Uses
        {
            get => uses;
            set
            {
                if (uses == value) return;
                uses = value;
                // 初めて使う社員には、はじめから付く物を付けておく。
                if (value && !WasUses && Granted.Count == 0)
                    foreach (var code in Defaults) this[code] = true;
                Raise(nameof(Uses));
                Raise(nameof(CanGrant));
            }
        }

        /// <summary>「使う」を変えられるか（管理者は変えない）。</summary>
        public bool CanChoose => !IsAdmin;

        /// <summary>できる事を変えられるか（「使う」に印が無い社員と管理者は灰色）。</summary>
        public bool CanGrant => !IsAdmin && Uses;

        public bool this[string code]
        {
            get => 付いている.TryGetValue(code, out var v) && v;
            set
            {
                if (this[code] == value) return;
                付いている[code] = value;
                Raise("Item[]");
            }
        }

        public IReadOnlyList<string> Granted => 付いている.Where(x => x.Value).Select(x => x.Key).ToList();

        /// <summary>いじったか。管理者の行は送らない。</summary>
        public bool Changed => !IsAdmin && (Uses != WasUses || !Was.SetEquals(Granted));

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private readonly string appCode;
    private readonly string appLabel;
    private readonly AuthDatabase database;
    private readonly AppPermissionClient? client;
    private readonly ObservableCollection<Row> rows = new();
    private bool canSave;

    public BrilevioAppUsersWindow(string appCode, string appLabel, AuthDatabase database, AppPermissionClient? client)
    {
        this.appCode = appCode;
        this.appLabel = appLabel;
        this.database = database;
        this.client = client ?? AppPermissionClient.FromEnvironment();

        InitializeComponent();
        AdminFrame.Apply(this, appCode);
        Title = appLabel + "を使う社員を選ぶ";
        TitleText.Text = appLabel + "を使う社員を選ぶ";
        AdminBar.Crumb = "管理者トップ ＞ " + appLabel + " ＞ 使う社員を選ぶ";
        SubTitleText.Text = "使う社員の「使う」に印を付けて、［保存］を押します。管理者は、選ばなくても使えます。"
            + (BrilevioLoginWindow.LastCentralSession?.ContractKind == "trial" ? "お試しの間は、管理者も含めて 2 人までです。" : "");
        Rows.ItemsSource = rows;
        UnsavedGuard.Attach(this, () => canSave && rows.Any(r => r.Changed));
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>NWSサーバーの役割が管理者か。</summary>
    public static bool IsAdminRole(string role) => role is "UserAdmin" or "Admin";

    /// <summary>一覧に出す名前：この PC の台帳の名前、無ければ NWSサーバーの名前、どちらも無ければメールアドレス。</summary>
    public static string NameFor(AppUserPermissions user, StoredUser? local)
    {
        var name = BrilevioUserDetailWindow.NameOf(local?.DisplayName, user.Email);
        return name != BrilevioUserDetailWindow.NoName ? name : BrilevioUserDetailWindow.ShownName(user.DisplayName, user.Email);
    }

    /// <summary>開いた時（と保存の後に）読み直す。</summary>
    public async Task RefreshAsync()
    {
        rows.Clear();
        Rows.Columns.Clear();
        SetSaveVisible(false);
        StatusText.Text = "";
        TierHelpText.Text = "";
        EmptyText.Visibility = Visibility.Collapsed;
        if (client is null)
        {
            ShowNotice(AppPermissionClient.OfflineMessage, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
            return;
        }

        var page = await client.LoadAsync(appCode);
        if (!page.Succeeded || page.Value is null)
        {
            ShowNotice(page.Message,
                page.Failure == AppPermissionFailure.Offline ? "いまは見るだけです。つながってから、もう一度この画面を開いてください。" : "");
            return;
        }

        HideNotice();
        BuildColumns(page.Value.Permissions);
        Fill(page.Value);
        if (rows.Count == 0)
        {
            EmptyText.Text = "登録された社員がまだいません。先に管理者トップの［社員一覧・新規登録］で社員を登録してください。";
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        SetSaveVisible(true);
        if (page.Value.Permissions.Any(p => p.Tier == 2))
            TierHelpText.Text = "【重要な権限（お金・開発用・ファイルの持ち出し）】は、はじめは付いていません。付けた社員だけが、その画面やボタンを使えます。管理者は、付けなくても全部使えます。";
    }

    private void BuildColumns(IReadOnlyList<AppPermissionInfo> permissions)
    {
        Rows.Columns.Add(new DataGridTextColumn { Header = "社員", Width = 160, IsReadOnly = true, Binding = new Binding(nameof(Row.DisplayName)) });
        Rows.Columns.Add(new DataGridTextColumn { Header = "メールアドレス", Width = 200, IsReadOnly = true, Binding = new Binding(nameof(Row.UserName)) });
        Rows.Columns.Add(new DataGridTextColumn { Header = "役割", Width = 70, IsReadOnly = true, Binding = new Binding(nameof(Row.RoleText)) });
        Rows.Columns.Add(Check("使う", nameof(Row.Uses), nameof(Row.CanChoose), true, 60));
        // 重要な権限は後ろに並べる（同じ段の中はサーバーの並びのまま）。
        foreach (var p in permissions.OrderBy(x => x.Tier))
        {
            var header = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (p.Tier == 2)
                header.Children.Add(new TextBlock { Text = "【重要な権限】", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Foreground = TryFindResource("WarnInk") as Brush });
            header.Children.Add(new TextBlock
            {
                Text = BrilevioAppPermissionsWindow.ShortHeader(BrilevioAppPermissionsWindow.DisplayName(p.Name)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            Rows.Columns.Add(Check(header, "[" + p.Code + "]", nameof(Row.CanGrant), p.Ready, BrilevioAppPermissionsWindow.ColumnWidth));
        }
    }

    /// <summary>1 回押せば変わる印の列。押せるかは行ごとに enabledPath で決める。</summary>
    private static DataGridTemplateColumn Check(object header, string path, string enabledPath, bool ready, double width)
    {
        var box = new FrameworkElementFactory(typeof(CheckBox));
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        if (ready) box.SetBinding(IsEnabledProperty, new Binding(enabledPath));
        else box.SetValue(IsEnabledProperty, false);
        box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        return new DataGridTemplateColumn { Header = header, Width = new DataGridLength(width), CellTemplate = new DataTemplate { VisualTree = box } };
    }

    private void Fill(AppPermissionPage page)
    {
        // 名前はこの PC の台帳から持つ。読めない時は NWSサーバーの名前かメールアドレスになる。
        var people = new Dictionary<string, StoredUser>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var u in new UserRepository(database).GetAll()) people[u.UserName] = u;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
        {
        }

        var defaults = page.Permissions.Where(p => p.DefaultOn && p.Ready).Select(p => p.Code).ToList();
        foreach (var u in page.Users)
        {
            people.TryGetValue(u.Email, out var local);
            var admin = IsAdminRole(u.Role);
            var row = new Row
            {
                UserId = u.UserId,
                DisplayName = NameFor(u, local),
                UserName = u.Email,
                RoleText = admin ? "管理者" : "利用者",
                IsAdmin = admin,
                WasUses = u.Uses,
                Was = u.Granted.Where(x => x != page.UseCode).ToHashSet(StringComparer.Ordinal),
                Defaults = defaults,
            };
            // 管理者は全部使えるので、全部に印を出す。
            row.Uses = admin || u.Uses;
            foreach (var p in page.Permissions) row[p.Code] = admin || u.Granted.Contains(p.Code);
            rows.Add(row);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!canSave || client is null) return;
        var changed = rows.Where(r => r.Changed).ToArray();
        if (changed.Length == 0)
        {
            StatusText.Text = "変わった所がありません。";
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            // 送った中身を覚えておき、返事が無かった時は読み直して比べる。
            var wanted = changed.ToDictionary(r => r.UserId, r => (r.Uses, Granted: r.Granted.ToHashSet(StringComparer.Ordinal), r.DisplayName));
            var failed = new List<string>();
            AppPermissionClient.BatchSaveOutcome? stopped = null;
            foreach (var chunk in changed.Chunk(AppPermissionClient.BatchSize))
            {
                var items = chunk.Select(r => new AppPermissionClient.BatchSaveItem(r.UserId, r.Uses != r.WasUses ? r.Uses : null, r.Granted)).ToList();
                var outcome = await client.SaveBatchAsync(appCode, items, CancellationToken.None);
                if (outcome.Status != AppPermissionClient.BatchSaveStatus.Ok) { stopped = outcome; break; }
                failed.AddRange(outcome.Reply!.Results.Where(x => !x.Succeeded)
                    .Select(x => wanted[x.UserId].DisplayName + "：" + (x.Message ?? "保存できませんでした。")));
            }

            if (stopped is { Status: AppPermissionClient.BatchSaveStatus.Unknown })
            {
                await RefreshAsync();
                var notSame = rows.Where(r => wanted.TryGetValue(r.UserId, out var w) && (r.WasUses != w.Uses || !r.Was.SetEquals(w.Granted)))
                    .Select(r => r.DisplayName).ToList();
                if (canSave && notSame.Count == 0) { StatusText.Text = "読み直して確かめました。保存できていました。"; return; }
                ShowNotice(stopped.Message ?? AppPermissionClient.UnknownResultText,
                    canSave ? "読み直しました。次の人は前のままです。もう一度印を付けて［保存］を押してください：" + string.Join("、", notSame) : "");
                return;
            }
            if (stopped is not null)
            {
                ShowNotice(stopped.Message ?? "保存できませんでした。", "");
                return;
            }
            if (failed.Count > 0)
            {
                await RefreshAsync();
                ShowNotice("保存できなかった人がいます。", string.Join("\u3000", failed));
                return;
            }

            HideNotice();
            var saved = changed.Length;
            await RefreshAsync();
            StatusText.Text = $"{saved} 人分を保存しました。その社員が次に{appLabel}を開いた時から効きます。";
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetSaveVisible(bool visible)
    {
        canSave = visible;
        SaveButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Rows.IsReadOnly = !visible;
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
