/*
 * Edits one app's automatic backup settings: an on/off flag, a set of weekly day-and-hour slots,
 * and a destination folder. The constructor builds a 7×24 calendar and shows a read-only
 * placeholder. On Loaded, LoadAsync fetches the stored settings and passes them to Show, which
 * copies them into the slots set and destination field and allows editing. Drags, preset buttons,
 * chip remove buttons and the folder picker each change those two fields and then call Refresh,
 * which redraws everything from them. Saving sends the current values and reloads, so HasChanges
 * compares against what was stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace LandeRia.Wpf;

/// <summary>自動バックアップの設定。「あるはず」で保存しない／保存したら次の枠から効く／落とす場所は出す／いつとったか出す。</summary>
public partial class BrilevioBackupSettingsWindow : Window
{
    // サーバーに求める両端の形。
    public const string WantedEndpoint = "GET/POST /api/v3/admin/apps/{app}/backup に {enabled:bool, slots:[{day:0-6(月-日),hour:0-23}], destination:string} ／ GET は lastRunAtUtc・lastRunResult も返す";
    /// <summary>
    /// Shown by LoadAsync when there is no client; the window then stays read-only.
    /// </summary>
    public const string NotReadyMessage = "NWSサーバーにつながってから、バックアップの設定を変えられます。";
    /// <summary>
    /// Second line of the notice whenever loading cannot finish.
    /// </summary>
    public const string ReopenHint = "いまは見るだけです。つながってから、もう一度この画面を開いてください。";

    private readonly string appCode;
    private readonly string appName;
    /// <summary>
    /// LoadAsync, Show and Save_Click check it for null before using it.
    /// </summary>
    private readonly AppPermissionClient client;

    /// <summary>
    /// Working selection that the calendar, chips and save all read. Being a set, adding a slot
    /// that is already chosen changes nothing.
    /// </summary>
    private readonly HashSet<BackupSlot> slots = new();
    /// <summary>
    /// Null means "not chosen". Show turns a blank server value into null, so Refresh and Problems
    /// see only one empty state.
    /// </summary>
    private string destination;
    /// <summary>
    /// Filled once by BuildCalendar; PaintCells repaints all 168 cells from slots on every Refresh.
    /// </summary>
    private readonly Border[,] cells = new Border[7, 24];   // [day, hour]

    /// <summary>
    /// True only after a successful load; it gates the folder picker, save and close prompt.
    /// </summary>
    private bool canEdit;
    /// <summary>
    /// False until settings come from the server; the state box and last-run line then show a
    /// waiting text instead of results.
    /// </summary>
    private bool known;
    /// <summary>
    /// Baseline that HasChanges compares against; replaced on every Show.
    /// </summary>
    private BackupSettings shown;
    /// <summary>
    /// Calendar and preset edits need both permission and the checkbox ticked, while the picker
    /// only needs canEdit.
    /// </summary>
    private bool Editable => canEdit && EnabledBox.IsChecked == true;

    /// <summary>
    /// Index 0 is Monday, matching BackupSlot.Day; DayOfWeek values are shifted with (x + 6) % 7 to
    /// reach this order.
    /// </summary>
    public static readonly string[] DayNames = { "月", "火", "水", "木", "金", "土", "日" };

    public BrilevioBackupSettingsWindow(string appCode, string appName, AppPermissionClient client = null)
    {
        this.appCode = appCode;
        this.appName = appName;
        // Without an explicit client, one is built from the environment.
        this.client = client ?? AppPermissionClient.FromEnvironment();
        InitializeComponent();
        AdminFrame.Apply(this, appCode, null);

        TitleText.Text = "バックアップの設定";
        AppNameText.Text = appName;
        AdminBar.Crumb = "管理者トップ ＞ " + appName + " ＞ バックアップの設定";
        CautionText.Text =
            "「このアプリをバックアップする」の☑・曜日と時間・バックアップ先のどれかが無い時は、"
            + "バックアップをとれません。「" + appName + "の設定」と管理者トップに知らせが出ます。";
        TargetText.Text = "対象：" + appName + " のフォルダー（フォルダーごと）";

        // Must run before the first Show, because Refresh reads every entry of cells.
        BuildCalendar();
        // A release anywhere in the window ends a drag, not only over a cell.
        MouseLeftButtonUp += (_, _) => EndDrag();

        ShowNotice("NWSサーバーから今の設定を読んでいます…", "");
        // Empty placeholder with canEdit and known false, so the save button stays hidden and the
        // state box shows the waiting text.
        Show(new BackupSettings(false, Array.Empty<BackupSlot>(), null, null, null), canEdit: false, known: false);
        // Loading waits until the window is on screen, so the notice above is visible while it
        // runs.
        Loaded += async (_, _) => await LoadAsync();
    }

    public string AppCode => appCode;

    public string AppName => appName;

    public async Task LoadAsync()
    {
        // On either early return the notice stays up and the placeholder stays read-only.
        if (client == null) { ShowNotice(NotReadyMessage, ReopenHint); return; }
        AppPermissionResult<BackupSettings> got = await client.LoadBackupAsync(appCode, CancellationToken.None);
        if (!got.Succeeded || got.Value == null) { ShowNotice(got.Message, ReopenHint); return; }
        HideNotice();
        // Resets the selection to the server's values, dropping any unsaved edits.
        Show(got.Value, canEdit: true);
    }

    public void Show(BackupSettings settings, bool canEdit, bool known = true)
    {
        this.canEdit = canEdit;
        this.known = known;
        shown = settings;
        slots.Clear();
        // Out-of-range slots are dropped here; HasChanges filters the baseline with IsValid too,
        // so the dropped slots do not count as a change.
        foreach (BackupSlot told in settings.Slots) if (IsValid(told)) slots.Add(told);   // 形が外れた枠は受け取らない
        // Blank or whitespace-only paths become null.
        destination = string.IsNullOrWhiteSpace(settings.Destination) ? null : settings.Destination;
        EnabledBox.IsChecked = settings.Enabled;
        EnabledBox.IsEnabled = canEdit;
        LastRunText.Text = LastRunLabel(settings.LastRunLocal, settings.LastRunResult, known);
        // Hidden in read-only mode or when there is no client.
        SaveButton.Visibility = canEdit && client != null && SaveAvailable ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    public IReadOnlyCollection<BackupSlot> SelectedSlots => slots;

    public static bool SaveAvailable => true;

    // ---------- 日時 ----------

    /// <summary>受け取る枠（曜日 0-6・時 0-23）。</summary>
    public static bool IsValid(BackupSlot slot) => slot.Day is >= 0 and <= 6 && slot.Hour is >= 0 and <= 23;

    /// <summary>「金 22:00」の形。</summary>
    public static string SlotText(BackupSlot slot) => $"{DayNames[slot.Day]} {slot.Hour:00}:00";

    /// <summary>曜日のならび順（月曜から日曜）のあと時刻順（0時から23時まで）に並べる。表にも一覧にも順番に出したい。</summary>
    public static IReadOnlyList<BackupSlot> Sorted(IEnumerable<BackupSlot> list)
    {
        // Example: (4,22), (0,22), (0,3) become (0,3), (0,22), (4,22).
        var sorted = new List<BackupSlot>();
        sorted.AddRange(list.OrderBy(x => x.Day).ThenBy(x => x.Hour));
        return sorted;
    }

    /// <summary>「バックアップがとれない理由」。空なら、決められた時に落とす。</summary>
    public static IReadOnlyList<string> Problems(bool enabled, IReadOnlyCollection<BackupSlot> list, string dest)
    {
        // Empty list means all three are set. Both the caution box and the state box are driven by
        // this list, in this order.
        var problems = new List<string>();
        if (!enabled) problems.Add("「このアプリをバックアップする」に☑がありません");
        if (list.Count == 0) problems.Add("とる曜日と時間が 1 つもありません");
        if (string.IsNullOrWhiteSpace(dest)) problems.Add("バックアップ先が選ばれていません");
        return problems;
    }

    /// <summary>消えたファイルを移す場所（バックアップ先の下の「_削除」のさらに下の、その日の日付の名前）。</summary>
    public static string DeletedFolder(string dest, DateTime day) => Path.Combine(dest, "_削除", day.ToString("yyyy-MM-dd")) + Path.DirectorySeparatorChar;

    /// <summary>次にとれる枠（今より後）。今週の残りに無ければ、来週の一番始めの枠。枠が 1 つも無ければ null。</summary>
    public static BackupSlot? Next(IReadOnlyCollection<BackupSlot> list, DateTime now)
    {
        if (list.Count == 0) return null;
        // Hours counted from Monday 00:00. Example: a Wednesday at 14:30 gives (3 + 6) % 7 = 2, so
        // 2 × 24 + 14 = 62.
        int nowHourOfWeek = ((int)now.DayOfWeek + 6) % 7 * 24 + now.Hour;   // 月=0 … 日=6（DayOfWeek は日曜が 0）
        IReadOnlyList<BackupSlot> sorted = Sorted(list);
        // Strictly later, so the current hour's own slot is skipped. At 62, slot (2,14) = 62 is
        // passed over and (2,15) = 63 is returned.
        foreach (BackupSlot s in sorted) if (s.Day * 24 + s.Hour > nowHourOfWeek) return s;
        // Nothing left this week, so wrap to the earliest slot, which is next week's first run.
        return sorted[0];
    }

    /// <summary>「いつとったか」の 1 行。知らないうち（窓がまだ見ていないうち）は、その旨の 1 行。</summary>
    public static string LastRunLabel(DateTime? at, string result, bool known)
    {
        // Before loading there is no real last-run data, so this text is shown whatever the
        // arguments are.
        if (!known) return "—（つながってから出ます）";
        // When result is null or empty, TrimEnd drops the trailing ideographic space.
        return at is { } t
            ? $"{t:yyyy-MM-dd}（{DayNames[((int)t.DayOfWeek + 6) % 7]}）{t:HH:mm}\u3000{result}".TrimEnd()
            : "まだとっていません";
    }

    // ---------- カレンダー ----------

    private void BuildCalendar()
    {
        // Column 0 is the 56 px hour-label column and row 0 is the header, so a slot (d, h) sits
        // at column d + 1, row h + 1.
        CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        for (int d = 0; d < 7; d++) CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition());
        CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        for (int h = 0; h < 24; h++) CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });

        // A single background band spans the header row across the label column and all seven day
        // columns.
        var head = new Border { Background = Res("MutedBg") };
        Grid.SetColumnSpan(head, 8);
        CalendarGrid.Children.Add(head);
        for (int d = 0; d < 7; d++)
        {
            var name = new TextBlock
            {
                Text = DayNames[d], FontWeight = FontWeights.Bold, FontSize = 12,
                Foreground = d == 6 ? Res("NgInk") : d == 5 ? Res("Brand") : Res("Ink"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, d + 1);
            CalendarGrid.Children.Add(name);
        }

        for (int h = 0; h < 24; h++)
        {
            var label = new TextBlock
            {
                Text = $"{h:00}:00", FontSize = 11, Foreground = Res("InkSub"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(label, h + 1);
            CalendarGrid.Children.Add(label);

            for (int d = 0; d < 7; d++)
            {
                var cell = new Border
                {
                    BorderBrush = Res("Line"), BorderThickness = new Thickness(1, 1, 0, 0),
                    Cursor = Cursors.Hand, Tag = new BackupSlot(d, h)
                };
                // Text is set by PaintCells; it stays empty unless the slot is selected.
                cell.Child = new TextBlock
                {
                    FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Res("White"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                cell.MouseLeftButtonDown += Cell_Down;
                cell.MouseEnter += Cell_Enter;
                Grid.SetRow(cell, h + 1);
                Grid.SetColumn(cell, d + 1);
                CalendarGrid.Children.Add(cell);
                cells[d, h] = cell;
            }
        }
    }

    /// <summary>範囲ふみ。押した枠と指の先の枠を角にした四角（どちらの向きにふんでも同じ四角）。</summary>
    public static HashSet<BackupSlot> Area(BackupSlot a, BackupSlot b)
    {
        // An inclusive rectangle, the same whichever corner comes first. Example: (4,22) and
        // (2,20) give days 2–4 × hours 20–22, which is 9 slots.
        var area = new HashSet<BackupSlot>();
        for (int d = Math.Min(a.Day, b.Day); d <= Math.Max(a.Day, b.Day); d++)
        for (int h = Math.Min(a.Hour, b.Hour); h <= Math.Max(a.Hour, b.Hour); h++)
            area.Add(new BackupSlot(d, h));
        return area;
    }

    /// <summary>ふみ終わったとき。押した枠が選ばれていたら外す・外れていたら選ぶ（押した枠がそうだったほうに、四角のなかをそろえる）。</summary>
    public void Apply(BackupSlot from, BackupSlot to)
    {
        // Mode follows the first corner: if it was off, the whole rectangle is turned on,
        // otherwise it is turned off, as EndDrag does.
        if (!Editable) return;
        bool select = !slots.Contains(from);
        foreach (BackupSlot s in Area(from, to))
        {
            if (select) slots.Add(s);
            else slots.Remove(s);
        }
        Refresh();
    }

    /// <summary>
    /// Non-null only while a drag is in progress; PaintCells and EndDrag both check it.
    /// </summary>
    private BackupSlot? dragStart;
    private bool dragSelects;
    /// <summary>
    /// Preview only; slots is not changed until EndDrag.
    /// </summary>
    private HashSet<BackupSlot> dragArea = new();

    private void Cell_Down(object sender, MouseButtonEventArgs e)
    {
        if (Editable && sender is Border { Tag: BackupSlot start })
        {
            dragStart = start;
            // The mode is fixed on press from the pressed cell, so a drag never mixes adding and
            // removing.
            dragSelects = !slots.Contains(start);
            dragArea = new HashSet<BackupSlot> { start };
            PaintCells();
            // Stops the press from going any further.
            e.Handled = true;
        }
    }

    private void Cell_Enter(object sender, MouseEventArgs e)
    {
        if (dragStart is not { } start || sender is not Border { Tag: BackupSlot now }) return;
        // If the button was released outside the window, the release was missed, so entering a
        // cell with no button down commits the drag.
        if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
        dragArea = Area(start, now);
        PaintCells();
    }

    private void EndDrag()
    {
        // Releases outside a drag leave slots alone.
        if (dragStart is null) return;
        // A click with no movement leaves dragArea as just the start cell, so that cell alone is
        // toggled.
        foreach (BackupSlot s in dragArea)
        {
            if (dragSelects) slots.Add(s);
            else slots.Remove(s);
        }
        dragStart = null;
        dragArea = new HashSet<BackupSlot>();
        Refresh();
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (!Editable || sender is not Button { Tag: string preset }) return;
        // Only "clear" empties the set. Both other presets add to the current selection instead of
        // replacing it.
        if (preset == "clear") slots.Clear();
        int days = preset == "weekday" ? 5 : preset == "everyday" ? 7 : 0;
        // "weekday" adds Monday–Friday at 22:00 and "everyday" adds all seven days at 22:00. Any
        // other tag adds nothing.
        for (int d = 0; d < days; d++) slots.Add(new BackupSlot(d, 22));
        Refresh();
    }

    private void Enabled_Changed(object sender, RoutedEventArgs e) => Refresh();

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (!canEdit) return;
        // Read before the picker runs, so the dialog opens at the current destination when that
        // folder exists.
        string start = destination;
        PickButton.IsEnabled = false;
        Task<string?> asking = BrilevioCompanySettingsWindow.PickOffUiThreadAsync(() =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = "バックアップ先のフォルダーを選んでください",
                InitialDirectory = start != null && Directory.Exists(start) ? start : ""
            };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        });
        // ダイアログが閉じない時も役目を片付ける。開いたままでは、次にこの絵を開けなくなる
        bool timedOut = await Task.WhenAny(asking, Task.Delay(BrilevioCompanySettingsWindow.PickLimit)) != asking;
        PickButton.IsEnabled = canEdit;
        Activate();
        // On timeout, cancel or an empty result, the previous destination is kept.
        string picked = timedOut ? null : await asking;
        if (picked is { Length: > 0 })
        {
            destination = picked;
            Refresh();
        }
    }

    private void Refresh()
    {
        bool enabled = EnabledBox.IsChecked == true;
        // Unticking only dims these cards. The picker still follows canEdit, so a destination can
        // be chosen while backup is off.
        CalendarCard.Opacity = enabled ? 1 : 0.5;
        DestinationCard.Opacity = enabled ? 1 : 0.5;
        foreach (Button b in new[] { WeekdayButton, EverydayButton, ClearButton }) b.IsEnabled = Editable;
        PickButton.IsEnabled = canEdit;
        PaintCells();

        // One sorted copy feeds both the chip list and the state box.
        IReadOnlyList<BackupSlot> sorted = Sorted(slots);
        SlotCountText.Text = $"選んだ枠\u3000{sorted.Count} 枠";
        SlotChips.Children.Clear();
        if (sorted.Count == 0)
            SlotChips.Children.Add(new TextBlock { Text = "まだ 1 つも選んでいません", FontSize = 12, Foreground = Res("WarnInk") });
        foreach (BackupSlot s in sorted) SlotChips.Children.Add(Chip(s));

        DestinationText.Text = destination ?? "まだ選んでいません";
        DestinationText.Foreground = destination == null ? Res("InkSub") : Res("Ink");
        DestinationInfo.Visibility = destination == null ? Visibility.Collapsed : Visibility.Visible;
        if (destination != null)
        {
            // A missing or unreachable path is reported here but still kept as the destination.
            bool exists = SafeExists(destination);
            ExistsText.Text = exists ? "あります" : "見つかりません（つながっていない所かもしれません）";
            ExistsText.Foreground = exists ? Res("OkInk") : Res("WarnInk");
            FreeText.Text = FreeSpace(destination);
            // Shows where today's removed files would go, under the chosen destination.
            DeletedFolderText.Text = DeletedFolder(destination, DateTime.Today) + "（例：今日の分）";
        }

        PaintState(enabled, sorted);
    }

    private void PaintCells()
    {
        for (int d = 0; d < 7; d++)
        for (int h = 0; h < 24; h++)
        {
            var slot = new BackupSlot(d, h);
            Border cell = cells[d, h];
            bool on = slots.Contains(slot);
            // ふんでいるあいだの四角は、その場で塗る。指を離したとき（EndDrag）に、ほんとうに slots へ入れる（それまでは画面の塗りだけ）。外すふみかたなのかどうかは、押したときの枠で決めている（Cell_Down）
            bool shaded = dragStart is not null && dragArea.Contains(slot);
            cell.Background = shaded
                ? (dragSelects ? Res("BrandLight") : Res("NgBg"))
                : on ? Res("Brand") : h < 6 ? Res("MutedBg") : Res("CardBg");
            ((TextBlock)cell.Child).Text = on && !shaded ? $"{h:00}:00" : "";   // はっきり見える所に時刻も出す
        }
    }

    /// <summary>
    /// FindResource throws if the key is missing, so every key used here must exist in the window's
    /// resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>下の注意を出すかどうか。今の設定で 1 つでも理由が残れば出す。</summary>
    public static bool ShowsCaution(bool enabled, IReadOnlyCollection<BackupSlot> list, string dest)
        => Problems(enabled, list, dest).Count > 0;

    private void PaintState(bool enabled, IReadOnlyList<BackupSlot> list)
    {
        // Evaluated even before loading, so the caution can appear alongside the waiting state
        // text.
        CautionBox.Visibility = ShowsCaution(enabled, list, destination) ? Visibility.Visible : Visibility.Collapsed;

        if (!known)
        {
            StateBox.Background = Res("MutedBg");
            StateTitle.Foreground = StateReasons.Foreground = Res("MutedInk");
            StateTitle.Text = "いまの状態は、NWSサーバーにつながってから出ます。";
            StateReasons.Text = "";
            StateReasons.Visibility = Visibility.Collapsed;
            return;
        }

        IReadOnlyList<string> problems = Problems(enabled, list, destination);
        StateReasons.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (problems.Count > 0)
        {
            StateBox.Background = Res("WarnBg");
            StateTitle.Foreground = StateReasons.Foreground = Res("WarnInk");
            StateTitle.Text = "まだバックアップがとれない状態です（管理者トップの「お知らせ」にも出ます）";
            StateReasons.Text = string.Join("\n", problems.Select(x => "・" + x));
            return;
        }

        StateBox.Background = Res("OkBg");
        StateTitle.Foreground = Res("OkInk");
        // The list cannot be empty here because Problems would have reported it, so the fallback
        // to list[0] is never the null case.
        BackupSlot next = Next(list, DateTime.Now) ?? list[0];
        StateTitle.Text = $"正常：{list.Count} 枠でバックアップします。次は {DayNames[next.Day]}曜 {next.Hour:00}:00 です。";
    }

    private UIElement Chip(BackupSlot slot)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = SlotText(slot), FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = Res("BrandDark"), VerticalAlignment = VerticalAlignment.Center
        });
        // Chips are rebuilt on every Refresh, so ticking or unticking the checkbox adds or removes
        // these buttons.
        if (Editable)
        {
            var remove = new Button
            {
                Content = "✕", FontSize = 11, Padding = new Thickness(4, 0, 2, 0), Margin = new Thickness(4, 0, 0, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                Foreground = Res("BrandDark"), ToolTip = "外す"
            };
            remove.Click += (_, _) => { slots.Remove(slot); Refresh(); };
            panel.Children.Add(remove);
        }
        var chip = new Border
        {
            Background = Res("BrandLight"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 6, 3), Margin = new Thickness(0, 0, 6, 6)
        };
        chip.Child = panel;
        return chip;
    }

    private static bool SafeExists(string path)
    {
        // Any I/O or permission error is reported as "not found" rather than thrown.
        try { return Directory.Exists(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static string FreeSpace(string path)
    {
        try
        {
            string root = Path.GetPathRoot(path);
            // UNC paths (\\server\share) and relative paths with no root are not measured.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                return "—（共有フォルダーの空きは、バックアップの時に確かめます）";
            var info = new DriveInfo(root);
            if (!info.IsReady) return "—（いま読めません）";
            // Bytes to GiB. Example: 1536 GiB becomes "1.50 TB" and 500 GiB becomes "500 GB".
            double gb = info.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            return gb >= 1024 ? $"{gb / 1024:0.00} TB" : $"{gb:0} GB";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "—（いま読めません）";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!canEdit || client == null) return;
        SaveButton.IsEnabled = false;
        // Sends the working fields exactly as they are, with no completeness check; a setup that
        // cannot run can still be stored.
        AppPermissionResult<string> result = await client.SaveBackupAsync(appCode, EnabledBox.IsChecked == true, slots, destination, CancellationToken.None);
        SaveButton.IsEnabled = true;
        // On failure the edits stay on screen so the user can retry.
        if (!result.Succeeded) { StatusText.Text = result.Message; return; }
        // Reloading replaces shown with the stored values, so HasChanges becomes false after a
        // successful save.
        await LoadAsync();
        StatusText.Text = "保存しました。次の枠から効きます。";
    }

    // 保存していない変更（設定を持っていないときは、閉じるときに聞かない）。曜日・時間は並べてから比べる
    public bool HasChanges => canEdit && shown != null
        && (shown.Enabled != (EnabledBox.IsChecked == true)
            || !string.Equals((shown.Destination ?? "").Trim(), (destination ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            || !Sorted(shown.Slots.Where(IsValid)).SequenceEqual(Sorted(slots)));

    public const string UnsavedText = "保存していない変更があります。保存せずに戻りますか？";

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The default answer is No; the window closes only on an explicit Yes.
        if (HasChanges && BrilevioDialog.Show(this, UnsavedText, "バックアップの設定", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        Close();
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        // Stays visible until HideNotice is called after a successful load.
        NoticeBox.Visibility = Visibility.Visible;
    }

    public void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
