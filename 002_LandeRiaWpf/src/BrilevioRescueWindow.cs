/*
 * Shows a modal window that walks the user through freeing space when the C drive or the shared
 * data area runs short, and reports whether space came back. The reading taken at open time is
 * kept in `first` for the recovery record, while `reading` is measured again after cleanup steps
 * and by the recheck button. On load, PlanAsync builds a cleanup plan off the UI thread.
 * CleanupAsync carries it out, adds what it removed to removedAll, then measures and plans again.
 * Each step button appends a marker to `pressed`, and Recheck joins these markers with the removal
 * summary into a recovery record before closing with Recovered set.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// 空きがありません（C ドライブ・データの保存領域）の時に開く案内
/// </summary>
public sealed class BrilevioRescueWindow : Window
{
    /// <summary>
    /// 画面の見出し
    /// </summary>
    public const string Heading = "空き容量がありません";

    /// <summary>
    /// メールに入れる今の様子
    /// </summary>
    private const string Situation = "空きがありません（困った時の画面）";

    /// <summary>
    /// Fixed for the window's lifetime: RunAtStartup passes Startup, and ShowFor passes Share for a
    /// shared-area reading and Guide otherwise. It decides window placement, the extra tidy
    /// section, the closing note and whether rescue mode is switched off on recovery.
    /// </summary>
    private readonly Mode mode;

    /// <summary>
    /// この画面を開いた時点の測り方（記録には最初のものを使う）
    /// </summary>
    private readonly DiskReading first;

    /// <summary>
    /// いまの測り方。「もう一度確かめる」で測り直す
    /// </summary>
    private DiskReading reading;

    /// <summary>
    /// The same places go to both RescuePlan and Execute, so execution works on the locations the
    /// plan was built from.
    /// </summary>
    private readonly CleanupPlaces places = IxvofenCleanup.DefaultPlaces;
    /// <summary>
    /// These controls are created in the constructor before Build runs, so Build can place them and
    /// later handlers can update them.
    /// </summary>
    private readonly TextBlock whatText;
    private readonly TextBlock cleanupNote;
    private readonly TextBox resultBox;
    private readonly Border contactBox;
    private readonly StackPanel shareList;
    private readonly Button cleanupButton;

    /// <summary>
    /// Taken when the window is created and used as the timestamp of the recovery record, not the
    /// moment of recovery.
    /// </summary>
    private readonly DateTimeOffset startedAt = DateTimeOffset.Now;
    /// <summary>
    /// Step markers in press order with repeats kept; Recheck removes repeats with Distinct before
    /// joining them.
    /// </summary>
    private readonly List<string> pressed = new();
    /// <summary>
    /// Collects every item removed by step ① and by the old-backup tidy across repeated presses;
    /// its summary goes into the report and the recovery record.
    /// </summary>
    private readonly List<CleanupItem> removedAll = new();
    /// <summary>
    /// Starts empty, so pressing ① before PlanAsync finishes reports that there is nothing to
    /// clean.
    /// </summary>
    private IReadOnlyList<CleanupItem> plan = Array.Empty<CleanupItem>();

    /// <summary>
    /// もとに戻って閉じたか
    /// </summary>
    public bool Recovered { get; private set; }

    /// <summary>
    /// Startup is used before the normal screen opens; Guide and Share are used when the window is
    /// opened by an interruption, and Share also adds the shared-area tidy section.
    /// </summary>
    public enum Mode
    {
        Startup,
        Guide,
        Share,
    }

    /// <summary>
    /// Fills the total size and item count of the recycle bins; a null root path queries the bins
    /// on all drives, and a return of 0 means success.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? rootPath, ref SHQUERYRBINFO info);

    /// <summary>
    /// A null root path empties the bins on all drives; EmptyBin treats a return of 0 as success.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(nint hwnd, string? rootPath, uint flags);

    /// <summary>
    /// The returned path buffer is allocated by the shell and must be released with CoTaskMemFree,
    /// which DownloadsFolder does in its finally block.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    /// <summary>
    /// EmptyBin sets cbSize to the marshalled size of this layout before the query, because the
    /// shell reads that field first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    public BrilevioRescueWindow(DiskReading reading, Mode mode)
    {
        // Both fields start as the same reading; Remeasure later replaces `reading`, but `first`
        // never changes.
        first = this.reading = reading;
        this.mode = mode;

        Title = Heading;
        Width = 760;
        SizeToContent = SizeToContent.Height;
        // Caps the height to the work area; taller content scrolls inside the ScrollViewer that
        // Build returns.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        // 起動時は画面の中央。中断で開いた時は親の中央に出す
        WindowStartupLocation = mode == Mode.Startup ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        FontFamily = new FontFamily("Yu Gothic UI, Meiryo UI");

        // Starts empty and is filled by ShowWhat(null) once Build has run.
        whatText = Big("", 18);
        // Holds a waiting text until PlanAsync replaces it with the estimate.
        cleanupNote = Note("調べています…");
        // Hidden until the first ShowResult call; each later call replaces the previous text.
        resultBox = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            MinHeight = 60,
            MaxHeight = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed,
            Margin = new(0, 12, 0, 0),
        };
        // Shown only after a report attempt whose result is not Sent.
        contactBox = new()
        {
            BorderBrush = Red,
            BorderThickness = new(2),
            Padding = new(14),
            Margin = new(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // Filled only by ShowShareAsync, and added to the layout only in Share mode.
        shareList = new() { Visibility = Visibility.Collapsed, Margin = new(0, 8, 0, 0) };

        // Created here rather than inside Build because CleanupAsync disables and re-enables it.
        cleanupButton = Step("① IXVOFEN の不要なファイルを消す", "RESCUE-1");

        Content = Build();
        ShowWhat(null);
        // Planning starts only after the window has loaded, so the note text updates on a visible
        // window.
        Loaded += async (_, _) => await PlanAsync();
    }

    /// <summary>
    /// ふだんの画面を開く前に 1 回だけ
    /// </summary>
    /// <returns>起動してよい時は true（空きが足りている・もとに戻った）。
    /// 戻らずに閉じた時は false</returns>
    public static bool RunAtStartup()
    {
        // When no rescue is needed the window is never created, and startup goes ahead.
        if (!DiskWatch.NeedsRescueNow(out var reading))
        {
            return true;
        }

        // 困った時の状態にしてから開く
        RescueMode.IsOn = true;
        var window = new BrilevioRescueWindow(reading, Mode.Startup);
        window.ShowDialog();
        // Recovered stays false unless Recheck succeeded, so closing the window any other way
        // makes this return false.
        return window.Recovered;
    }

    /// <summary>
    /// 中断で開く案内。データの保存領域が足りない時は整理もできる
    /// </summary>
    public static void ShowFor(DiskReading r, Window? owner)
    {
        var window = new BrilevioRescueWindow(r, r.Target == DiskTarget.Share ? Mode.Share : Mode.Guide);
        // An owner that is not yet loaded is not assigned, so the window opens without an owner in
        // that case.
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
        }
        window.ShowDialog();
    }

    /// <summary>
    /// 何が足りないかの 1 文
    /// </summary>
    public static string WhatText(DiskReading r)
    {
        // For the shared area a null FreeBytes means the free space could not be read; for the C
        // drive it means the write check failed, so each target has a wording for both cases.
        if (r.Target == DiskTarget.Share)
        {
            return r.FreeBytes is { } free
                ? $"データの保存領域（{CompanyFolderRules.Describe(r.Place)}）の空きが残り {DiskWatch.MbText(free)} です。このままでは保存できません。"
                : $"データの保存領域（{CompanyFolderRules.Describe(r.Place)}）の空きを確かめられません。このままでは保存できません。";
        }
        return r.FreeBytes is { } c
            ? $"この PC の C ドライブの空きが残り {DiskWatch.MbText(c)} です。このままでは保存できません。"
            : "この PC の C ドライブに書き込めません。空きが無いおそれがあります。このままでは保存できません。";
    }

    /// <summary>
    /// Shared static brushes; Red marks the heading bar, the contact border and old backups in the
    /// share list.
    /// </summary>
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(185, 28, 28));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(17, 24, 39));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(75, 85, 99));

    private static TextBlock Big(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeights.Bold,
        Foreground = Ink,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(2, 4, 0, 14),
    };

    /// <summary>
    /// Every numbered step gets the same look plus an automation id, so UI Automation can find each
    /// button by id.
    /// </summary>
    private static Button Step(string label, string id)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Height = 46,
            MinWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new(16, 0, 16, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>
    /// Children are added in display order, so the numbered steps ① to ⑥ appear top to bottom.
    /// </summary>
    private UIElement Build()
    {
        var panel = new StackPanel();

        panel.Children.Add(new Border
        {
            Background = Red,
            Padding = new(20, 14, 20, 14),
            Child = new TextBlock
            {
                Text = Heading,
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
            },
        });

        var body = new StackPanel { Margin = new(24, 16, 24, 20) };

        body.Children.Add(whatText);
        body.Children.Add(Note(mode == Mode.Startup
            ? "上から順にお試しください。空きができたら「⑥ もう一度確かめる」を押すと、ふだんの画面に戻ります。"
            : "上から順にお試しください。空きができたら「⑥ もう一度確かめる」を押してください。"));

        cleanupButton.Click += async (_, _) => await CleanupAsync();
        body.Children.Add(cleanupButton);
        body.Children.Add(cleanupNote);

        var settings = Step("② Windows の片付けを開く", "RESCUE-2");
        settings.Click += (_, _) =>
        {
            // The marker is recorded before the attempt, so a step counts as tried even if opening
            // fails.
            pressed.Add("②");
            Open("ms-settings:storagesense", "Windows の設定を開けませんでした。スタート →「設定」→「システム」→「ストレージ」を開いてください。");
        };
        body.Children.Add(settings);
        body.Children.Add(Note("Windows の「設定」→「ストレージ」を開きます。消す物は、ご自分で選んでください。"));

        var bin = Step("③ ごみ箱を空にする", "RESCUE-3");
        bin.Click += (_, _) => EmptyBin();
        body.Children.Add(bin);
        body.Children.Add(Note("ごみ箱の中の物を消します。消す前に確認が出ます。"));

        var downloads = Step("④ ダウンロードのフォルダーを開く", "RESCUE-4");
        downloads.Click += (_, _) =>
        {
            pressed.Add("④");
            Open(DownloadsFolder(), "ダウンロードのフォルダーを開けませんでした。");
        };
        body.Children.Add(downloads);
        body.Children.Add(Note("ダウンロードのフォルダーを開きます。いらない物を、ご自分で選んで消してください。"));

        var report = Step("⑤ BRILEVIO に知らせる", "RESCUE-5");
        report.Click += async (_, _) =>
        {
            pressed.Add("⑤");
            report.IsEnabled = false;
            // The button is disabled during the await so a second click cannot start a parallel
            // send; the current reading and the summary of all removals so far are sent.
            var result = await DiskReport.SendNowAsync("rescue", reading, "BRILEVIO に知らせる", IxvofenCleanup.Summary(removedAll));
            report.IsEnabled = true;
            ShowResult(DiskReport.ResultText(result));
            // A successful send hides the contact details again, and any other result shows them.
            contactBox.Visibility = result == DiskReportResult.Sent ? Visibility.Collapsed : Visibility.Visible;
        };
        body.Children.Add(report);
        body.Children.Add(Note("BRILEVIO に、空きが無いことを知らせます（PC の名前・残りの空き・時刻だけを送ります）。"));

        var contact = new StackPanel();
        contact.Children.Add(Big("BRILEVIO へのご連絡先", 16));
        contact.Children.Add(Big("メール：support@helpdesk.example", 20));

        var copy = new Button
        {
            Content = "宛先と今の様子をコピーする",
            Margin = new(0, 8, 0, 0),
            Padding = new(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(copy, "RESCUE-COPY");
        copy.Click += (_, _) =>
        {
            try
            {
                // If the clipboard throws a COMException the click shows no message.
                Clipboard.SetText(EmergencyHelp.MailText(Situation));
                ShowResult("コピーしました。メールに貼り付けて、support@helpdesk.example へ送ってください。");
            }
            catch (COMException)
            {
            }
        };
        contact.Children.Add(copy);

        var guide = new Button
        {
            Content = "自分で確かめる手順を開く",
            Margin = new(0, 6, 0, 0),
            Padding = new(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(guide, "RESCUE-GUIDE");
        guide.Click += (_, _) =>
        {
            // A null return means there is nothing to tell the user; any other text goes to the
            // result box.
            var message = EmergencyHelp.OpenSelfCheck();
            if (message is not null)
            {
                ShowResult(message);
            }
        };
        contact.Children.Add(guide);

        var ai = new Button
        {
            Content = "AI に聞く",
            Margin = new(0, 6, 0, 0),
            Padding = new(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetAutomationId(ai, "RESCUE-AI");
        ai.Click += (_, _) => EmergencyHelp.Show(this, Situation, nameof(BrilevioRescueWindow));

        contactBox.Child = contact;
        body.Children.Add(contactBox);
        body.Children.Add(ai);

        var retry = Step("⑥ もう一度確かめる", "RESCUE-6");
        retry.Margin = new(0, 12, 0, 0);
        retry.Click += (_, _) => Recheck();
        body.Children.Add(retry);
        // For the shared area the text says "more than" ShareRedBytes, which matches the strict >
        // in IsBackToNormal.
        body.Children.Add(Note(reading.Target == DiskTarget.Share
            ? $"空きを測り直します。データの保存領域の空きが {DiskWatch.GbText(DiskWatch.ShareRedBytes)} より多くなれば、ふだんの画面に戻ります。"
            : $"空きを測り直します。{DiskWatch.MbText(DiskWatch.RescueBytes)} 以上になれば、ふだんの画面に戻ります。"));

        // Only shared-area rescues get the large-file list and the old-backup tidy.
        if (mode == Mode.Share)
        {
            var tidy = Step("データの保存領域を整理する", "RESCUE-SHARE");
            tidy.Click += async (_, _) => await ShowShareAsync();
            body.Children.Add(tidy);
            body.Children.Add(Note("データの保存領域の中の大きいファイルを、大きい順に出します。消せるのは古いバックアップだけで、新しい 2 回分は残します。"));
            body.Children.Add(shareList);
        }

        body.Children.Add(resultBox);

        if (mode == Mode.Startup)
        {
            body.Children.Add(Note("この画面を閉じると、IXVOFEN が終了します。"));
        }

        panel.Children.Add(body);

        // The ScrollViewer lets the content grow past MaxHeight without being cut off.
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
    }

    /// <summary>
    /// Appended after the removed-items heading so the user can tell when practice mode moved files
    /// instead of deleting them; empty otherwise.
    /// </summary>
    private static string PracticeNote() =>
        IxvofenCleanup.IsPractice ? "（練習：消さずに移しました）" : "";

    private void ShowWhat(string? more)
    {
        // The sentence is always rebuilt from the current `reading`, so each Remeasure refreshes
        // it; extra text goes on a new line.
        whatText.Text = WhatText(reading) + (more is null ? "" : "\n" + more);
    }

    private void ShowResult(string text)
    {
        resultBox.Text = text;
        resultBox.Visibility = Visibility.Visible;
    }

    private async Task PlanAsync()
    {
        try
        {
            // Runs on the thread pool with the current time and whether setup is running; IO and
            // access errors give an empty plan, and any other exception is not caught here.
            plan = await Task.Run(() => IxvofenCleanup.RescuePlan(places, DateTime.Now, SharedUpdate.SetupRunning()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            plan = Array.Empty<CleanupItem>();
        }

        // The estimate shown is the plan total as formatted by SizeText.
        var bytes = IxvofenCleanup.Total(plan);
        cleanupNote.Text = plan.Count == 0
            ? "IXVOFEN が作った物で、片付けられる物はありません。②〜④をお試しください。"
            : $"押すと、約 {IxvofenCleanup.SizeText(bytes)} 空きます。IXVOFEN が自分で作った物（古い版・更新の一時ファイル・古い記録・一時保存）だけを消します。社員のデータ・データの保存領域のデータは消しません。";
    }

    private async Task CleanupAsync()
    {
        // The marker is recorded even when nothing can be cleaned or the user declines.
        pressed.Add("①");

        if (plan.Count == 0)
        {
            ShowResult("片付けられる物はありませんでした。②〜④をお試しください。");
            return;
        }

        // No is the default button, so pressing Enter does not delete anything.
        var answer = BrilevioDialog.Show(this,
            $"IXVOFEN が作った物だけを消します（約 {IxvofenCleanup.SizeText(IxvofenCleanup.Total(plan))} 空きます）。\n" +
            "社員のデータ・データの保存領域のデータは消しません。\n\n消しますか？",
            "IXVOFEN の片付け", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Stays disabled through execution, measuring and replanning, so a second press always
        // uses a fresh plan.
        cleanupButton.IsEnabled = false;

        // Execute returns removed and failed items separately; removed ones are kept before the
        // text is built.
        var (removed, failed) = await Task.Run(() => IxvofenCleanup.Execute(plan, places));
        removedAll.AddRange(removed);

        // For example, with nothing removed and two failures the text reads "nothing could be
        // removed" followed by the list of the two failed items.
        var text = (removed.Count == 0 ? "消せた物はありませんでした。"
            : $"消した物（合わせて {IxvofenCleanup.SizeText(IxvofenCleanup.Total(removed))}）{PracticeNote()}：\n{IxvofenCleanup.ListText(removed)}")
            + (failed.Count == 0 ? "" : "\n\n消せなかった物（使っている途中など）：\n" + IxvofenCleanup.ListText(failed));
        ShowResult(text);

        // Measuring first updates the headline, and replanning refreshes the estimate note for
        // what is left.
        Remeasure();
        await PlanAsync();
        cleanupButton.IsEnabled = true;
    }

    private void Remeasure()
    {
        // A shared reading that cannot be taken (null) keeps the previous reading, while the C
        // drive reading is always replaced.
        reading = reading.Target == DiskTarget.Share
            ? DiskWatch.ReadShare() ?? reading
            : DiskWatch.ReadC();
        ShowWhat(null);
    }

    /// <summary>
    /// もとに戻ったか。C ドライブは DiskWatch.NeedsRescue で、データの保存領域は
    /// 空きが DiskWatch.ShareRedBytes より多いかで決める
    /// </summary>
    public static bool IsBackToNormal(DiskReading r, bool probeWorked)
    {
        // The shared area needs a known free size strictly above ShareRedBytes; an unknown size or
        // a size exactly equal to it stays not recovered. The C drive is judged by NeedsRescue
        // together with the write-probe result.
        if (r.Target == DiskTarget.Share)
        {
            return r.FreeBytes is { } free && free > DiskWatch.ShareRedBytes;
        }
        return !DiskWatch.NeedsRescue(r.FreeBytes, probeWorked);
    }

    private void Recheck()
    {
        pressed.Add("⑥");
        Remeasure();

        // C ドライブは書き込めるかも確かめる
        if (!IsBackToNormal(reading, reading.Target == DiskTarget.Share || DiskWatch.ProbeWrite(Path.GetTempPath())))
        {
            ShowWhat(reading.Target == DiskTarget.Share
                ? $"まだ空きが足りません。データの保存領域の空きが {DiskWatch.GbText(DiskWatch.ShareRedBytes)} より多くなるまで、整理を続けてください。"
                : $"まだ空きが足りません。{DiskWatch.MbText(DiskWatch.RescueBytes)} 以上の空きが必要です。");
            return;
        }

        // 起動時に開いた時だけ、困った時の状態を解く
        if (mode == Mode.Startup)
        {
            RescueMode.IsOn = false;
        }

        // 起動時に開いた時か、データの保存領域が足りなかった時は、戻った記録を残す
        if (mode == Mode.Startup || DiskWatch.IsShareFull(first))
        {
            // Built from `first`, so the record shows the state when the window opened; free space
            // is converted to MB by integer division, with -1 when it was unknown.
            DiskLog.RecordRecovery(new DiskRecord(
                startedAt,
                Environment.MachineName,
                first.Target,
                first.FreeBytes is { } firstFree ? firstFree / DiskWatch.MB : -1,
                string.Join("・", pressed.Distinct()),
                IxvofenCleanup.Summary(removedAll)));
        }

        // Set before Close so that RunAtStartup reads true once ShowDialog returns.
        Recovered = true;

        // 中断で開いた時は、測り直しを頼む
        if (mode != Mode.Startup)
        {
            // Not awaited; it only starts a fresh measurement while this window closes.
            DiskWatch.CheckNowAsync();
        }

        Close();
    }

    private void Open(string target, string failed)
    {
        try
        {
            // UseShellExecute lets the shell open settings URIs and folder paths through their
            // associations; the listed failures show the given fallback text.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            ShowResult(failed);
        }
    }

    /// <summary>
    /// ゴミ箱を空にする（Shell32 のごみ箱操作を直接使う・確認はこの画面で出す）
    /// </summary>
    private void EmptyBin()
    {
        pressed.Add("③");

        // 量を先に調べて、「何 MB 空きます」まで言えるようにする
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A nonzero result leaves `queried` false, and the user is then asked without counts or
        // sizes.
        var queried = SHQueryRecycleBinW(null, ref info) == 0;

        // Stops early only when the query worked and reported zero items.
        if (queried && info.i64NumItems == 0)
        {
            ShowResult("ごみ箱は空です。");
            return;
        }

        // "#,0" adds thousands separators, so 1234 items show as "1,234".
        var detail = queried ? $"（{info.i64NumItems:#,0} 個・約 {IxvofenCleanup.SizeText(info.i64Size)}）" : "";
        var answer = BrilevioDialog.Show(this,
            $"ごみ箱の中の物{detail}を消します。消した物は元に戻せません。\n\n空にしますか？",
            "ごみ箱を空にする", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // SHERB_NOCONFIRMATION = 0x1（確認はこの画面で済ませた）・SHERB_NOSOUND = 0x4（音なし）
        var result = SHEmptyRecycleBinW(new System.Windows.Interop.WindowInteropHelper(this).Handle, null, 0x00000001 | 0x00000004);
        // The window handle is passed as the parent for any shell UI.
        ShowResult(result == 0
            ? "ごみ箱を空にしました。" + (queried ? $"約 {IxvofenCleanup.SizeText(info.i64Size)} 空きました。" : "")
            : "ごみ箱を空にできませんでした。デスクトップの「ごみ箱」を右クリックして「ごみ箱を空にする」を選んでください。");

        // Measures again only after a successful empty, so the headline shows the new free space.
        if (result == 0)
        {
            Remeasure();
        }
    }

    /// <summary>
    /// ダウンロードのフォルダー（Shell32 の既知のフォルダー API で引く・引けない時は `UserProfile\Downloads`）
    /// </summary>
    private static string DownloadsFolder()
    {
        try
        {
            // FOLDERID_Downloads
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // On success the string is copied, and the buffer is freed in finally even when the
            // method returns from inside the try.
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var buffer) == 0)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(buffer);
                    // An empty path falls through to the profile-based default.
                    if (!string.IsNullOrEmpty(path))
                    {
                        return path;
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
        }
        // Used when the known-folder call fails, throws one of the caught errors, or returns an
        // empty path.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// データの保存領域の大きいファイルを出す（データの保存領域が足りない時だけ）
    /// </summary>
    private async Task ShowShareAsync()
    {
        // Recorded before the guard, so the press counts even when it returns early.
        pressed.Add("データの保存領域の整理");
        // Requires a shared-area reading with a place to scan.
        if (reading.Target != DiskTarget.Share || string.IsNullOrWhiteSpace(reading.Place))
        {
            return;
        }
        // Captured once, so the tidy button below works on this root even after Remeasure replaces
        // `reading`.
        var root = reading.Place;

        shareList.Visibility = Visibility.Visible;
        // Cleared on each run so repeated clicks do not stack lists.
        shareList.Children.Clear();
        shareList.Children.Add(Note("データの保存領域の中を調べています…（数分かかることがあります）"));

        IReadOnlyList<ShareItem> big;
        try
        {
            // Asks Biggest for 12 items under root with no cancellation; read errors give an empty
            // list and the same "could not read" note.
            big = await Task.Run(() => IxvofenCleanup.Biggest(root, 12, default));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            big = Array.Empty<ShareItem>();
        }

        shareList.Children.Clear();
        if (big.Count == 0)
        {
            shareList.Children.Add(Note("データの保存領域の中を読めませんでした。社内のネットワークにつながっているか、ご確認ください。"));
            return;
        }

        foreach (var item in big)
        {
            // A local copy per row, so each button's handler opens its own path.
            var path = item.Path;
            var row = new DockPanel { Margin = new(0, 2, 0, 2) };
            var open = new Button
            {
                Content = "場所を開く",
                Padding = new(10, 2, 10, 2),
                Margin = new(8, 0, 0, 0),
            };
            open.Click += (_, _) =>
            {
                try
                {
                    // The /select switch opens Explorer with the item highlighted.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    ShowResult("場所を開けませんでした。");
                }
            };
            // Docked right and added first, so the text block fills the remaining width.
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            // TrimEnd drops a trailing backslash so folders still show a name, e.g. `X:\a\backup\`
            // shows "backup".
            row.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path.TrimEnd('\\')) + "　" + IxvofenCleanup.SizeText(item.Bytes) + (item.IsOldBackup ? "　（古いバックアップ・整理できます）" : ""),
                FontSize = 14,
                Foreground = item.IsOldBackup ? Red : Ink,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = path,
            });
            shareList.Children.Add(row);
        }

        // Without old backups in the list no tidy button is offered.
        if (big.Count(i => i.IsOldBackup) == 0)
        {
            shareList.Children.Add(Note("整理できる古いバックアップはありません（直近 2 回は残します）。"));
            return;
        }

        // A new button is built on each listing, so a new list also brings back an enabled button.
        var tidy = Step("古いバックアップを消す", "RESCUE-SHARE-TIDY");
        tidy.Margin = new(0, 8, 0, 0);
        tidy.Click += async (_, _) =>
        {
            var answer = BrilevioDialog.Show(this,
                "古いバックアップを消します（直近 2 回は残します）。消した物は元に戻せません。\n\n整理しますか？",
                "データの保存領域の整理", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
            pressed.Add("整理する");
            tidy.IsEnabled = false;

            // Runs on the thread pool on the captured root; its removals also go into removedAll
            // for the report and recovery record.
            var (removed, failed) = await Task.Run(() => IxvofenCleanup.RemoveOldBackups(root));
            removedAll.AddRange(removed);
            var text = (removed.Count == 0
                ? "消せた物はありませんでした。"
                : $"消した古いバックアップ（合わせて {IxvofenCleanup.SizeText(IxvofenCleanup.Total(removed))}）{PracticeNote()}：\n{IxvofenCleanup.ListText(removed)}")
                + (failed.Count == 0 ? "" : $"\n\n消せなかった物：\n{IxvofenCleanup.ListText(failed)}");
            ShowResult(text);

            // 整理した量を記録に残す（共有の記録の場所が無い時はこの PC に）
            var share = DiskLog.ShareFolder() ?? DiskLog.LocalFolder;
            DiskLog.Append(share, DiskLog.Line(new DiskRecord(
                DateTimeOffset.Now,
                Environment.MachineName,
                DiskTarget.Share,
                reading.FreeBytes is { } free ? free / DiskWatch.MB : -1,
                "データの保存領域の整理",
                IxvofenCleanup.Summary(removed))));

            // Measures again after the record is written, so the headline shows the space freed by
            // the tidy.
            Remeasure();
        };
        shareList.Children.Add(tidy);
    }
}
