/*
 * Shows a grid for one app, with a row for each user of the app and a checkbox column for each of
 * its permissions, and saves the ticks an admin changes. RefreshAsync loads the page from the
 * permission client, builds the columns sorted by tier, then fills rows using names from the local
 * user repository. Each Row keeps the codes it had at load in Was and its live ticks behind an
 * indexer, so Changed compares the two. Saving sends each changed row separately and reloads only
 * when every save succeeds.
 */
using LandeRia.Storage;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Data.Sqlite;

namespace LandeRia.Wpf;

/// <summary>アプリごとに、社員ごとのできる事を決める窓。
/// 行は社員、列はアプリの中で決めた「できる事」で、いま付いている所に印が出る。</summary>
public partial class BrilevioAppPermissionsWindow : Window
{
    /// <summary>
    /// One row per user. The checkbox columns bind to its string indexer.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required Guid UserId { get; init; }
        public required string DisplayName { get; init; }
        public required string UserName { get; init; }
        /// <summary>開いた時点に付いていた番号。</summary>
        public required IReadOnlySet<string> Was { get; init; }

        /// <summary>
        /// Permission code to tick state. A code with no entry reads as false.
        /// </summary>
        private readonly Dictionary<string, bool> 付いている = new(StringComparer.Ordinal);

        /// <summary>列に結び付けられる印。</summary>
        public bool this[string code]
        {
            get => 付いている.TryGetValue(code, out var v) && v;
            set
            {
                // Returns early when the value is unchanged, so no event is raised. This also
                // means setting false on an unknown code never adds an entry.
                if (this[code] == value)
                {
                    return;
                }
                付いている[code] = value;
                // "Item[]" is the property name WPF watches for indexer changes, so every checkbox
                // in the row re-reads its value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>いま付いている番号。</summary>
        public IReadOnlyList<string> Granted
        {
            // Builds a fresh list of the codes whose tick is true. Changed compares this list
            // against Was: with Was {a,b} and ticks {a,c}, the counts match but c is missing from
            // Was, so the row is changed.
            get
            {
                var v = new List<string>();
                v.AddRange(付いている.Where(x => x.Value).Select(x => x.Key));
                return v.AsReadOnly();
            }
        }

        /// <summary>いじったかどうか。保存するのはこれが真の行だけ。</summary>
        public bool Changed => Granted.Count != Was.Count || Granted.Any(x => !Was.Contains(x));
    }

    private readonly string appCode;
    private readonly string appName;
    private readonly AuthDatabase database;
    private readonly ObservableCollection<Row> rows = new();
    private readonly AppPermissionClient client;
    /// <summary>
    /// Mirrors the save button's visibility. Save_Click checks it before doing anything.
    /// </summary>
    private bool canSave;

    /// <summary>
    /// Width of each permission column, in device-independent units.
    /// </summary>
    public const double ColumnWidth = 92;

    public BrilevioAppPermissionsWindow(string appCode, string appName, AuthDatabase database,
        AppPermissionClient? client = null)
    {
        this.appCode = appCode;
        this.appName = appName;
        this.database = database;
        // RefreshAsync still handles a null client by showing a view-only notice.
        this.client = client ?? AppPermissionClient.FromEnvironment();

        InitializeComponent();
        AdminFrame.Apply(this, appCode, null);
        TitleText.Text = "社員ごとにできる事を決める";
        AppNameText.Text = appName;
        AdminBar.Crumb = "管理者トップ ＞ " + appName + " ＞ 権限設定";
        SubTitleText.Text = appName + " を使う社員ごとに、できることを決めます。";
        Rows.ItemsSource = rows;
        // The first load runs when the window is shown, not in the constructor.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>開いた時（と保存の後に）もう一度読む。</summary>
    public async Task RefreshAsync()
    {
        // Clears everything and hides save first, so every early return below leaves an empty,
        // read-only grid.
        rows.Clear();
        Rows.Columns.Clear();
        SetSaveVisible(false);
        StatusText.Text = "";
        TierHelpText.Text = "";
        if (client is null)
        {
            ShowNotice("NWSサーバーにつながっていないため、利用者と権限は変えられません。つながってから、もう一度開いてください。",
                "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
            return;
        }

        var page = await client.LoadAsync(appCode);
        if (!page.Succeeded || page.Value is null)
        {
            // The second notice line appears only for offline failures. Other failures pass "",
            // which ShowNotice hides.
            ShowNotice(page.Message,
                page.Failure == AppPermissionFailure.Offline ? "いまは見るだけです。つながってから、もう一度この画面を開いてください。" : "");
            return;
        }

        HideNotice();
        // With no permissions, no columns are built and save stays hidden.
        if (page.Value.Permissions.Count == 0)
        {
            Show(EmptyText, appName + " は、まだ細かい権限を決められません。使う社員を選ぶ事だけができます。");
            return;
        }

        BuildColumns(page.Value.Permissions);

        Fill(page.Value);

        // Only users with Uses set become rows, so this can be zero even when the app has users.
        if (rows.Count == 0)
        {
            Show(EmptyText, appName + " を使う社員がまだいません。先に［このアプリを使う社員を選ぶ］で、使う社員に印を付けてください。");
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        SetSaveVisible(true);
        TierHelpText.Text = "【重要な権限（お金・開発用・ファイルの持ち出し）】と付いた列は、付けた人だけに画面とボタンが出ます。付けていない人には、そもそも見えません。ユーザー管理者は、付けなくても全部使えます。";
    }

    private void BuildColumns(IReadOnlyList<AppPermissionInfo> permissions)
    {
        var columns = Rows.Columns;
        columns.Add(new DataGridTextColumn
        {
            Header = "社員",
            Width = 160,
            IsReadOnly = true,
            Binding = new System.Windows.Data.Binding("DisplayName")
        });
        // TryFindResource gives null for a missing key. The header styles then have no base style
        // and no warning background.
        var headerBase = TryFindResource("A01GridHeader") as Style;
        var normal = HeaderStyle(headerBase, null);
        var secure = HeaderStyle(headerBase, TryFindResource("WarnBg") as Brush);
        // OrderBy is stable and ascending. Tier 2 columns come after lower tiers, and columns in
        // the same tier keep the server's order.
        foreach (var p in permissions.OrderBy(x => x.Tier))
        {
            var header = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            header.Children.Add(new TextBlock
            {
                Text = p.Tier == 2 ? "【重要な権限】" : "ふつうの権限",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = TryFindResource(p.Tier == 2 ? "WarnInk" : "InfoInk") as Brush,
                Margin = new Thickness(0, 0, 0, 2)
            });
            header.Children.Add(new TextBlock
            {
                Text = ShortHeader(DisplayName(p.Name)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The path "[code]" reaches Row's indexer. TwoWay with a PropertyChanged trigger
            // writes each tick back as soon as it is clicked.
            columns.Add(new DataGridCheckBoxColumn
            {
                Header = header,
                HeaderStyle = p.Tier == 2 ? secure : normal,
                Width = new DataGridLength(ColumnWidth),
                Binding = new System.Windows.Data.Binding("[" + p.Code + "]")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                }
            });
        }
    }

    /// <summary>権限の見出しを言い換える。☑ は ✓ にし、「開発用」は「試験用」にして
    /// BRILEVIO の担当者向けだと添える。</summary>
    public static string DisplayName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        // Example: "☑開発用を見る" becomes "✓試験用を見る（BRILEVIO の担当者向け）". The suffix is added only if it is
        // not already present.
        var s = name.Replace("☑", "✓");
        if (s.Contains("開発用"))
        {
            s = s.Replace("開発用", "試験用");
            if (!s.Contains("BRILEVIO の担当者向け"))
            {
                s += "（BRILEVIO の担当者向け）";
            }
        }
        return s;
    }

    /// <summary>見出しを最初の「を」の後で二行に割る。</summary>
    public static string ShortHeader(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        // Example: for "権限を見る", を is at index 2, so the result is "権限を", a line break, then "見る".
        // When を is the first or last character, the name is returned unchanged.
        var 割る = name.IndexOf('を');
        if (割る <= 0 || 割る >= name.Length - 1)
        {
            return name;
        }
        return name[..(割る + 1)] + "\n" + name[(割る + 1)..];
    }

    private static Style HeaderStyle(Style? basedOn, Brush? background)
    {
        // Builds a new style on each call, based on the shared header style, so the two variants
        // differ only in background.
        var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), basedOn);
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 6, 4, 6)));
        if (background is not null)
        {
            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        }
        return style;
    }

    private void Fill(AppPermissionPage page)
    {
        // 名前は元の台帳から持つ。
        var people = new Dictionary<string, StoredUser>(StringComparer.OrdinalIgnoreCase);
        // If the repository cannot be read, names fall back to whatever NameFor gives with no
        // stored user.
        try
        {
            foreach (var u in new UserRepository(database).GetAll())
            {
                // Keys are case-insensitive, and a later duplicate user name replaces an earlier
                // one.
                people[u.UserName] = u;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
        {
        }

        foreach (var u in page.Users.Where(x => x.Uses))
        {
            // Looks up the user's email against stored user names. When there is no match, p is
            // null.
            people.TryGetValue(u.Email, out var p);
            // Was drops page.UseCode, which has no column. Any other granted code without a column
            // stays in Was but has no tick, so that row counts as changed.
            var row = new Row
            {
                UserId = u.UserId,
                DisplayName = BrilevioAppUsersWindow.NameFor(u, p),
                UserName = u.Email,
                Was = u.Granted.Where(x => x != page.UseCode).ToHashSet(StringComparer.Ordinal)
            };
            foreach (var p2 in page.Permissions)
            {
                // Sets a tick for every permission column. A false value for a code not yet stored
                // adds nothing.
                row[p2.Code] = u.Granted.Contains(p2.Code);
            }
            rows.Add(row);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!canSave || client is null)
        {
            return;
        }

        // Snapshots the changed rows before any await, because RefreshAsync later clears the rows
        // collection.
        var 変わった行 = rows.Where(x => x.Changed).ToArray();
        if (変わった行.Length == 0)
        {
            StatusText.Text = "変わった所がありません。";
            return;
        }

        // Blocks a second click while the saves are running.
        SaveButton.IsEnabled = false;
        try
        {
            var だめだった = new List<string>();
            foreach (var row in 変わった行)
            {
                // One call per user, awaited one after another, sending the full list of currently
                // ticked codes.
                var r = await client.SavePermissionsAsync(appCode, row.UserId, row.Granted);
                if (!r.Succeeded)
                {
                    だめだった.Add(row.DisplayName + "：" + r.Message);
                }
            }

            // On any failure there is no reload, so rows that did save keep their old Was. Saving
            // again resends them.
            if (だめだった.Count > 0)
            {
                ShowNotice("保存できなかった人がいます。", string.Join("\u3000", だめだった));
                return;
            }

            HideNotice();
            // The status is set after RefreshAsync, because RefreshAsync clears StatusText.
            var saved = 変わった行.Length;
            await RefreshAsync();
            StatusText.Text = $"{saved} 人分を保存しました。次の操作から効きます。";
        }
        finally
        {
            // Runs even if a save throws. After a reload that hides the button, it is enabled but
            // stays hidden.
            SaveButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetSaveVisible(bool visible)
    {
        canSave = visible;
        SaveButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The grid is editable only while save is available.
        Rows.IsReadOnly = !visible;
    }

    private static void Show(TextBlock block, string text)
    {
        block.Text = text;
        block.Visibility = Visibility.Visible;
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        // A blank next line is hidden rather than shown empty.
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
