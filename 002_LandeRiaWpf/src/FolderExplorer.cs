/*
 * Builds a WPF card for the data folder, showing either a prompt with a settings button when no
 * folder is set, or the folder's description, free and total disk space, a low-space warning and a
 * lazily loaded tree of subfolders. ShowAsync switches between the two views and starts both the
 * space read and the root listing. Each tree node lists its children on first expansion through
 * LoadAsync. Listing and space reading run on the thread pool through the static ListFolders and
 * Space delegates, and each read is abandoned after Timeout. Paint and PaintFor share warnText and
 * keep IsRed in step with the red frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LandeRia;

namespace LandeRia.Wpf;

public sealed class FolderExplorer
{
    public Border Root => root;
    public Button OpenCompanyButton { get; }
    public string? Folder { get; private set; }
    public bool IsRed { get; private set; }
    public string SpaceText => spaceText.Text;
    /// <summary>
    /// Paint always leaves RedText in warnText, so this checks visibility and gives callers the
    /// text only while the warning is shown.
    /// </summary>
    public string WarnText => warnText.Visibility == Visibility.Visible ? warnText.Text : "";

    private readonly Border root;
    private readonly TextBlock placeText;
    private readonly TextBlock spaceText, warnText;
    private readonly TreeView tree;
    private readonly StackPanel decided, unset;

    public System.Windows.Controls.TreeView Tree => tree;

    /// <summary>
    /// These delegates are static and settable, so every explorer shares them, and replacing one
    /// changes the behaviour of all of them.
    /// </summary>
    public static Func<string, IEnumerable<string>> ListFolders { get; set; } =
        path => Directory.EnumerateDirectories(path);
    public static Func<string, (long? free, long? total)> Space { get; set; } =
        path => (DiskWatch.FreeBytesOf(path), TotalBytes(path));
    /// <summary>
    /// Applies separately to each folder listing and each space read. A read that runs past it is
    /// not cancelled; its result is just never used.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong freeForUser, out ulong total, out ulong totalFree);

    private static long? TotalBytes(string folder)
    {
        // The folder is passed with exactly one trailing backslash, because trailing ones are
        // trimmed before one is added back. A failed call gives null rather than a number.
        if (!GetDiskFreeSpaceExW(folder.TrimEnd('\\') + "\\", out _, out var total, out _))
            return null;
        // The API reports an unsigned count, so values above long.MaxValue are clamped instead of
        // wrapping to a negative number.
        return (long)Math.Min(total, (ulong)long.MaxValue);
    }

    public FolderExplorer()
    {
        placeText = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
        };
        spaceText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        warnText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = RedInk,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0),
        };
        tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            AllowDrop = false,
        };

        var title = new TextBlock
        {
            Text = "データの保存領域",
            FontWeight = FontWeights.Bold,
            FontSize = 14,
        };

        unset = new StackPanel();
        unset.Children.Add(new TextBlock
        {
            Text = UnsetText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        unset.Children.Add(new TextBlock
        {
            Text = "［IXVOFEN 設定］ボタンで決めます。",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray,
        });
        OpenCompanyButton = new Button
        {
            Content = new TextBlock
            {
                Text = "IXVOFEN 設定を開く",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
            },
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The style is looked up by resource key, so it follows the theme at run time. The button
        // sits in the "unset" view, so it shows only while no data folder is chosen.
        OpenCompanyButton.SetResourceReference(FrameworkElement.StyleProperty, "A01SettingsButton");
        AutomationProperties.SetAutomationId(OpenCompanyButton, OpenCompanyId);
        unset.Children.Add(OpenCompanyButton);

        tree.ContextMenu = null;
        AutomationProperties.SetAutomationId(tree, "M01-EXPLORER-TREE");

        decided = new StackPanel();
        decided.Children.Add(placeText);
        decided.Children.Add(spaceText);
        decided.Children.Add(warnText);
        backupText = new TextBlock
        {
            Text = BackupMissingText,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = RedInk,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0),
        };
        AutomationProperties.SetAutomationId(backupText, "M01-EXPLORER-BACKUP-MISSING");
        decided.Children.Add(backupText);
        decided.Children.Add(new Border
        {
            Height = 1,
            Background = System.Windows.Media.Brushes.LightGray,
            Margin = new Thickness(0, 6, 0, 4),
        });
        decided.Children.Add(tree);

        var panel = new StackPanel();
        panel.Children.Add(title);
        panel.Children.Add(unset);
        panel.Children.Add(decided);

        root = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel,
            },
        };
        // Starts in the normal state, which also sets IsRed to false and hides the warning.
        Paint(false);
        AutomationProperties.SetAutomationId(root, "M01-EXPLORER");
    }

    /// <summary>
    /// Red uses the fixed frozen brushes and a 2-pixel border. Normal re-binds to the "CardBg" and
    /// "Line" resources so the card follows the theme.
    /// </summary>
    private void Paint(bool red)
    {
        IsRed = red;
        if (red)
        {
            root.Background = RedBg;
            root.BorderBrush = RedLine;
            root.BorderThickness = new Thickness(2);
        }
        else
        {
            root.SetResourceReference(Border.BackgroundProperty, "CardBg");
            root.SetResourceReference(Border.BorderBrushProperty, "Line");
            root.BorderThickness = new Thickness(1);
        }

        warnText.Visibility = red ? Visibility.Visible : Visibility.Collapsed;
        // The text and ink are reset every time, so any non-red status text written earlier by
        // PaintFor is cleared before PaintFor may write it again.
        warnText.Text = RedText;
        warnText.Foreground = RedInk;
    }

    // 図 は、50 GB を切った ときだけ 赤。全体 との 比 は 見ない。
    private void PaintFor(string folder, long free)
    {
        // Wraps the single reading so DiskWatch picks the ink and the text. The frame turns red
        // only when the ink equals DiskWatch.Red, but any other ink except Normal still shows the
        // warning line in that colour.
        var reading = new DiskReading(DiskTarget.Share, folder, free, DiskWatch.ClassifyShare(free));
        var color = DiskWatch.StatusInk([reading], admin: true);
        Paint(color == DiskWatch.Red);
        // On Normal the warning stays as Paint(false) left it, which is collapsed.
        if (color == DiskWatch.Normal) return;
        warnText.Text = DiskWatch.StatusText([reading], admin: true);
        warnText.Foreground = new SolidColorBrush(color);
        warnText.Visibility = Visibility.Visible;
    }

    public const string UnsetText ="まだデータの保存領域が決まっていません";
    public const string FailedText = "読めませんでした";
    public const string LoadingText = "読み込んでいます…";
    public const string SpaceFailedText = "空きを読めませんでした";

    public const string RedText ="空きが 50 GB を切りました。古いデータを別の所へ移すか、ディスクを増やしてください";
    public const string OpenCompanyId = "M01-EXPLORER-COMPANY";
    public const string BackupMissingText = "バックアップが設定されていません！";
    public bool BackupWarningShown => backupText.Visibility == Visibility.Visible;
    private readonly TextBlock backupText;

    public void ShowBackupMissing(bool missing) =>
        backupText.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;

    public Task ShowAsync(string? folder)
    {
        // An empty or whitespace folder clears Folder, the tree and the space text, shows the
        // unset view and finishes at once.
        if (string.IsNullOrWhiteSpace(folder))
        {
            Folder = null;
            unset.Visibility = Visibility.Visible;
            decided.Visibility = Visibility.Collapsed;
            tree.Items.Clear();
            spaceText.Text = "";
            Paint(false);
            return Task.CompletedTask;
        }
        unset.Visibility = Visibility.Collapsed;
        decided.Visibility = Visibility.Visible;
        // Space is re-read on every call, even for the same folder, so calling again refreshes the
        // numbers.
        var spaceTask = RefreshSpaceAsync(folder);
        // For the same folder, compared without regard to case, the existing tree and its
        // expansion state are kept, and only the space read is returned.
        if (string.Equals(Folder, folder, StringComparison.OrdinalIgnoreCase)) return spaceTask;
        Folder = folder;
        placeText.Text = CompanyFolderRules.Describe(folder);
        tree.Items.Clear();
        // A drive root such as "D:\" trims to "D:", whose file name is empty, so the header falls
        // back to the full folder.
        string? leaf = Path.GetFileName(folder.TrimEnd('\\'));
        var rootItem = Item(folder, leaf is { Length: > 0 } ? leaf : folder);
        tree.Items.Add(rootItem);
        rootItem.IsExpanded = true;
        return Task.WhenAll(spaceTask, LoadAsync(rootItem, folder));
    }

    /// <summary>
    /// Each node starts with a placeholder child so that it gets an expander. Its captured loaded
    /// flag makes the first expansion load the children, and later expansions keep them.
    /// </summary>
    private TreeViewItem Item(string path, string name)
    {
        var item = new TreeViewItem { Header = name, Tag = path };
        item.Items.Add(LoadingText);
        item.AllowDrop = false;
        item.ContextMenu = null;
        bool loaded = false;
        item.Expanded += async (_, e) =>
        {
            // Expanded bubbles up from nested items, so checking OriginalSource keeps a child's
            // expansion from reloading its ancestors.
            if (e.OriginalSource != item || loaded) return;
            loaded = true;
            await LoadAsync(item, path);
        };
        return item;
    }

    private async Task LoadAsync(TreeViewItem item, string path)
    {
        item.Items.Clear();
        item.Items.Add(LoadingText);
        // Listing, name extraction and culture-aware sorting all run on the thread pool. ToList
        // forces the enumeration there instead of later on the UI thread.
        var read = Task.Run(() => ListFolders(path)
            .Select(p => (full: p, name: Path.GetFileName(p)))
            .OrderBy(x => x.name, StringComparer.CurrentCulture)
            .ToList());
        // Races the listing against Timeout. A slow or throwing listing leaves FailedText in the
        // node. A child node whose loaded flag is already set does not retry when it is expanded
        // again.
        var winner = await Task.WhenAny(read, Task.Delay(Timeout));
        item.Items.Clear();
        if (winner != read || read.IsFaulted || read.IsCanceled)
        {
            item.Items.Add(FailedText);
            return;
        }
        // This is reached only after read completed successfully, so Result does not block.
        foreach (var (full, name) in read.Result)
            item.Items.Add(Item(full, name));
        // An empty folder gets a grey note. It is a plain TextBlock, so it has no expander.
        if (read.Result.Count == 0)
            item.Items.Add(new TextBlock { Text = "（フォルダーはありません）", Foreground = System.Windows.Media.Brushes.Gray });
    }

    /// <summary>
    /// Numbers the space reads. Each read drops its result if a newer read has started since.
    /// </summary>
    private int spaceTicket;

    public async Task RefreshSpaceAsync(string folder)
    {
        int ticket = ++spaceTicket;
        spaceText.Text = "空きを確かめています…";
        var read = Task.Run(() => Space(folder));
        var winner = await Task.WhenAny(read, Task.Delay(Timeout));
        // For example, a read for folder A takes ticket 1 and a read for B takes ticket 2. If A
        // finishes last, 1 != 2, so it returns without touching the text or the frame.
        if (ticket != spaceTicket) return;
        // A timeout, an exception or an unknown free size shows SpaceFailedText and clears the red
        // frame. A missing total only drops the total part of the text.
        if (winner != read || read.IsFaulted || read.Result.free is null)
        {
            spaceText.Text = SpaceFailedText;
            Paint(false);
            return;
        }
        // For example, a free size of 42_300_000_000 and a total of 1_000_204_886_016 give "空き
        // 42.3 GB／全体 1 TB".
        spaceText.Text = "空き " + Size(read.Result.free.Value) +
            (read.Result.total is { } t ? "／全体 " + Size(t) : "");
        PaintFor(folder, read.Result.free.Value);
    }

    /// <summary>
    /// Uses decimal units (1e9 and 1e12) with at most one decimal, dropping a trailing zero.
    /// 999_999_999_999 bytes stays below the TB threshold and prints as "1000 GB".
    /// </summary>
    public static string Size(long bytes) =>
        bytes >= 1_000_000_000_000 ? $"{bytes / 1e12:0.#} TB" : $"{bytes / 1e9:0.#} GB";

    /// <summary>
    /// The brushes are frozen, which makes them immutable, so every instance can share these static
    /// ones.
    /// </summary>
    private static readonly System.Windows.Media.Brush RedBg = Frozen(0xFD, 0xEC, 0xEA);
    private static readonly System.Windows.Media.Brush RedLine = Frozen(0xD3, 0x2F, 0x2F);
    private static readonly System.Windows.Media.Brush RedInk = Frozen(0xB7, 0x1C, 0x1C);

    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
