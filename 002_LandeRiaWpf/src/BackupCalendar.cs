/*
 * Builds a 7-day by 24-hour grid of Border cells for choosing backup hours. The chosen hours are
 * kept in a set of BackupSlot values, and every cell is repainted from that set. A mouse press
 * starts a drag that records the start cell and whether the drag adds or removes. Moving the mouse
 * recomputes the area between the start and the current cell, and releasing or leaving the grid
 * applies that area in EndDrag. Apply, Preset and Set change the set directly, and each ends in
 * Paint. Apply, Preset and EndDrag also raise Changed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace LandeRia.Wpf;

/// <summary>バックアップのスケジュール入力。
/// 7 日 × 24 時間のグリッド。クリックで時間帯を切り替え、マウスドラッグで範囲を一度に塗る。
/// 時間帯は 1 時間単位。</summary>
public sealed class BackupCalendar
{
    /// <summary>
    /// The chosen hours; the HashSet holds each day-and-hour once, and Slots returns them through
    /// the settings window's sort helper.
    /// </summary>
    private readonly HashSet<BackupSlot> slots = [];
    /// <summary>
    /// Indexed as [day, hour]; filled by the constructor and recolored by Paint.
    /// </summary>
    private readonly Border[,] cells = new Border[7, 24];
    private readonly System.Windows.Controls.Grid grid = new();
    /// <summary>
    /// Null while no drag is running; dragSelects records whether the drag adds hours or removes
    /// them, and dragArea is the preview that is not yet written to slots.
    /// </summary>
    private BackupSlot? dragStart;
    private bool dragSelects;
    private HashSet<BackupSlot> dragArea = [];
    private bool editable = true;

    public FrameworkElement Root { get; }

    /// <summary>いまの予定。</summary>
    public IReadOnlyList<BackupSlot> Slots => BrilevioBackupSettingsWindow.Sorted(slots);

    public bool Editable
    {
        get => editable;
        set
        {
            editable = value;
            // Setting Editable only dims the grid. The mouse handlers, Apply and Preset check the
            // flag themselves and ignore input while it is false.
            grid.Opacity = value ? 1 : 0.5;
        }
    }

    /// <summary>予定を画面へ入れる (読込・既定の予定)。</summary>
    public void Set(IEnumerable<BackupSlot> list)
    {
        slots.Clear();
        // Slots rejected by IsValid are dropped. Set repaints but does not raise Changed.
        foreach (var slot in list.Where(BrilevioBackupSettingsWindow.IsValid))
        {
            slots.Add(slot);
        }

        Paint();
    }

    /// <summary>範囲の 2 端を指定して塗る。起点が未選択なら範囲を選び、選択済みなら外す。</summary>
    public void Apply(BackupSlot from, BackupSlot to)
    {
        if (!editable)
        {
            return;
        }

        // The from slot alone decides the mode: if it is unselected, every slot in the area is
        // added; otherwise every slot in the area is removed.
        var select = !slots.Contains(from);
        foreach (var slot in BrilevioBackupSettingsWindow.Area(from, to))
        {
            if (select) slots.Add(slot); else slots.Remove(slot);
        }

        Paint();
        Changed?.Invoke();
    }

    /// <summary>既定の予定: clear は全消去、weekday は 5 日・everyday は 7 日の 22 時を足し、saturday24 は 6 日目の 0 時を足す。</summary>
    public void Preset(string what)
    {
        if (!editable)
        {
            return;
        }

        if (what == "clear")
        {
            slots.Clear();
        }

        // Only weekday and everyday add 22:00 slots, so clear and saturday24 give 0 nights.
        // Presets other than clear add to the existing schedule; for example, weekday adds hour 22
        // on days 0 through 4 and keeps what was already chosen.
        var nights = what == "weekday" ? 5 : what == "everyday" ? 7 : 0;
        if (what == "saturday24")
        {
            slots.Add(new BackupSlot(6, 0));
        }

        for (var d = 0; d < nights; d++)
        {
            slots.Add(new BackupSlot(d, 22));
        }

        Paint();
        Changed?.Invoke();
    }

    /// <summary>予定が変わったら呼ばれる (行先未入力・保存ボタンの無効化を追随させるため)。</summary>
    public event Action? Changed;

    private void EndDrag()
    {
        if (dragStart is null)
        {
            return;
        }

        // The preview area reaches slots only here, when the drag ends, not while the mouse is
        // moving.
        foreach (var slot in dragArea)
        {
            if (dragSelects) slots.Add(slot); else slots.Remove(slot);
        }

        // Clearing dragStart stops Paint from showing preview colors and makes later MouseEnter
        // events return early.
        dragStart = null;
        dragArea = [];
        Paint();
        Changed?.Invoke();
    }

    private void Paint()
    {
        for (var d = 0; d < 7; d++)
        {
            for (var h = 0; h < 24; h++)
            {
                var slot = new BackupSlot(d, h);
                var inDrag = dragStart is not null && dragArea.Contains(slot);
                // Drag preview colors come first, then Brand for chosen hours, then a muted
                // background for unchosen hours 0 to 5. SetResourceReference keeps the colors tied
                // to the current resources.
                cells[d, h].SetResourceReference(Border.BackgroundProperty,
                    inDrag ? (dragSelects ? "BrandLight" : "NgBg") :
                    slots.Contains(slot) ? "Brand" :
                    h < 6 ? "MutedBg" : "CardBg");
            }
        }
    }

    public BackupCalendar()
    {
        // Column 0 and row 0 hold the hour labels and day headers, so cell (d, h) sits in column d
        // + 1 and row h + 1.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        for (var d = 0; d < 7; d++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        for (var h = 0; h < 24; h++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
        }

        for (var d = 0; d < 7; d++)
        {
            var head = new TextBlock
            {
                Text = BrilevioBackupSettingsWindow.DayNames[d],
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Grid.SetColumn(head, d + 1);
            grid.Children.Add(head);
        }

        for (var h = 0; h < 24; h++)
        {
            // A label every three hours (00:00, 03:00 … 21:00) spans two rows and is lifted by a
            // negative margin so it lines up with the hour line.
            if (h % 3 == 0)
            {
                var label = new TextBlock
                {
                    Text = $"{h:00}:00",
                    FontSize = 9,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, -4, 4, 0),
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "MutedInk");
                Grid.SetRow(label, h + 1);
                Grid.SetRowSpan(label, 2);
                grid.Children.Add(label);
            }

            for (var d = 0; d < 7; d++)
            {
                var slot = new BackupSlot(d, h);
                var cell = new Border
                {
                    BorderThickness = new Thickness(1, 1, 0, 0),
                    Cursor = Cursors.Hand,
                    Tag = slot,
                };
                cell.SetResourceReference(Border.BorderBrushProperty, "Line");
                cell.MouseLeftButtonDown += (_, e) =>
                {
                    if (!editable)
                    {
                        return;
                    }

                    // The pressed cell sets the mode: an unselected cell starts an adding drag and
                    // a selected one starts a removing drag. Handled stops the press from going
                    // further up the element tree.
                    dragStart = slot;
                    dragSelects = !slots.Contains(slot);
                    dragArea = [slot];
                    Paint();
                    e.Handled = true;
                };
                cell.MouseEnter += (_, e) =>
                {
                    if (dragStart is not { } start)
                    {
                        return;
                    }

                    if (e.LeftButton != MouseButtonState.Pressed)
                    {
                        // ウィンドウの外でボタンを離した時も確定する。
                        EndDrag();
                        return;
                    }

                    // The area is rebuilt from the fixed start to the current cell on every move,
                    // so moving back shrinks it.
                    dragArea = BrilevioBackupSettingsWindow.Area(start, slot);
                    Paint();
                };
                Grid.SetRow(cell, h + 1);
                Grid.SetColumn(cell, d + 1);
                grid.Children.Add(cell);
                cells[d, h] = cell;
            }
        }

        // Both a release over the grid and leaving it apply the drag; EndDrag returns at once when
        // no drag is running.
        grid.MouseLeftButtonUp += (_, _) => EndDrag();
        grid.MouseLeave += (_, _) => EndDrag();

        AutomationProperties.SetAutomationId(grid, "M10-BACKUP-CALENDAR");
        Root = grid;
        // Paints the empty schedule so that every cell has a background before any slots are set.
        Paint();
    }
}
