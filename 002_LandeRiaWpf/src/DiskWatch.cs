/*
 * Watches free space on the system drive and on the data storage location, and sorts each reading
 * into Ok, Orange or Red against thresholds that test environment variables can only raise. The
 * readings drive a band over each eligible window, a status line on the admin-top and menu
 * windows, and admin notices. Start resets session state, hooks band attachment for windows, and
 * runs CheckNowAsync at once and then on a timer. Each check reads off the UI thread, stores Last
 * and Records, and raises Changed; windows subscribe through WhenChanged so their band and status
 * redraw on their own dispatcher. Save code calls SaveProblem before writing and FailureText after
 * an exception to pick a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace LandeRia.Wpf;

/// <summary>
/// パソコンのハードディスク（C ドライブ）とデータの保存領域の空き容量を見張り、
/// 画面の上に帯を、管理者画面に知らせと状態の行を出す。
/// </summary>
public static class DiskWatch
{
    /// <summary>
    /// Every threshold override, the probe-fail switch and the interval are read through this
    /// delegate, so replacing it swaps the whole environment lookup.
    /// </summary>
    public static Func<string, string?> Env { get; set; } = Environment.GetEnvironmentVariable;

    /// <summary>一つの場所の空き容量。読めなかったとき null</summary>
    public static Func<string, long?> FreeBytesOf { get; set; } = CompanyFolderRules.FreeBytes;

    /// <summary>データの保存領域の置き場所。会社ログイン中はログイン応答が決めた置き場所を使う</summary>
    public static Func<string?> ShareRoot { get; set; } = () =>
    {
        // With no central session the chosen root is used; with a session, an empty DataFolder
        // becomes null, which ReadShare treats as not configured, so no share reading is produced.
        var session = BrilevioLoginWindow.LastCentralSession;
        if (session is null)
            return AltaRo.BrilevioPaths.ChosenRoot;
        var folder = session.DataFolder;
        return string.IsNullOrEmpty(folder) ? null : folder;
    };

    /// <summary>Explorer / ms-settings を開く口</summary>
    public static Action<string> OpenShell { get; set; } = target =>
    {
        // Only the three listed exception types are swallowed, so a failed launch does nothing
        // visible; any other exception reaches the caller.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                    or InvalidOperationException or IOException) { }
    };

    /// <summary>
    /// Filled by CheckNowAsync with the C reading first and the share reading second when one
    /// exists; it stays empty until the first check finishes, which StatusText shows as still
    /// checking.
    /// </summary>
    public static IReadOnlyList<DiskReading> Last { get; private set; } = Array.Empty<DiskReading>();
    /// <summary>
    /// Records returned by DiskLog.Recent in the last successful check; NoticesNow turns them into
    /// extra notices after the live ones.
    /// </summary>
    public static IReadOnlyList<DiskRecord> Records { get; private set; } = Array.Empty<DiskRecord>();

    /// <summary>
    /// Keyed weakly by window, so each window gets at most one band and the table does not keep a
    /// closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Border> bands = new();
    private static readonly Color NormalInk = Color.FromRgb(68, 75, 85);
    private static readonly Color OrangeInk = Color.FromRgb(194, 94, 0);
    private static readonly Color RedInk = Color.FromRgb(198, 40, 40);
    private static readonly Color BlueInk = Color.FromRgb(26, 86, 196);

    /// <summary>
    /// Created only on the first Start; later Start calls reuse it, so its Interval is fixed from
    /// the value read at that first Start.
    /// </summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// Makes the admin rescue window open at most once per session; only ResetForNewSession clears
    /// it.
    /// </summary>
    private static bool shareRescueShown;
    /// <summary>
    /// Guards Install so the class-wide Loaded handler is registered only once for the process.
    /// </summary>
    private static bool installed;

    /// <summary>
    /// Units are decimal, so GbText(1_500_000_000) gives "1.5 GB" rather than a binary-gigabyte
    /// figure.
    /// </summary>
    public const long GB = 1_000_000_000;
    public const long MB = 1_000_000;
    /// <summary>
    /// Share defaults: Red below 5 GB, Orange below 15 GB, Full below 1 GB. Empty shares the 5 GB
    /// default with Red but has its own override.
    /// </summary>
    public const long ShareRedDefault = 5_000_000_000;
    public const long ShareOrangeDefault = 15_000_000_000;
    public const long ShareFullDefault = 1_000_000_000;
    public const long ShareEmptyDefault = 5_000_000_000;
    /// <summary>
    /// C uses inclusive limits in ClassifyC: Red at or below 2 GB, Orange at or below 10 GB.
    /// RescueDefault is 500 MB. The two Admin values never change a level; they only add status
    /// text and ink for admins.
    /// </summary>
    public const long CRedDefault = 2_000_000_000;
    public const long COrangeDefault = 10_000_000_000;
    public const long RescueDefault = 500_000_000;
    public const long AdminOrangeBytes = 500_000_000_000;
    public const long AdminRedBytes = 100_000_000_000;

    /// <summary>
    /// Each holds a whole number in GB (MB for the rescue value) that Threshold reads; the
    /// probe-fail and interval variables are read directly by ProbeWrite and Interval.
    /// </summary>
    public const string ShareEmptyVariable = "IXVOFEN_DISK_TEST_SHARE_EMPTY_GB";
    public const string ShareRedVariable = "IXVOFEN_DISK_TEST_SHARE_RED_GB";
    public const string ShareOrangeVariable = "IXVOFEN_DISK_TEST_SHARE_ORANGE_GB";
    public const string ShareFullVariable = "IXVOFEN_DISK_TEST_SHARE_FULL_GB";
    public const string CRedVariable = "IXVOFEN_DISK_TEST_C_RED_GB";
    public const string COrangeVariable = "IXVOFEN_DISK_TEST_C_ORANGE_GB";
    public const string RescueVariable = "IXVOFEN_DISK_TEST_RESCUE_MB";
    public const string ProbeFailVariable = "IXVOFEN_DISK_TEST_PROBE_FAIL";
    public const string IntervalVariable = "IXVOFEN_DISK_TEST_INTERVAL_SEC";

    public const string NoSpaceTitle = "空き容量がありません";
    public const string MakeSpaceFirst = "空きを作ってから使ってください";
    public const string SaveFailedMessage = "保存できませんでした：空きがありません。入力した内容は画面に残っています";
    public const string CannotWriteMessage = "保存できませんでした：保存先に書き込めません。入力した内容は画面に残っています";
    public const string ShareFullEmployee = "データの保存領域の空き容量がありません。管理者に連絡してください";
    public const string ShareFullAdmin = "データの保存領域の空き容量がありません。［データの保存領域を整理する］で空きを作ってください";
    public const string StorageButton = "空き容量を確認する";
    public const string OpenShareButton = "共有フォルダーを開く";
    public const string TidyButton = "データの保存領域を整理する";
    public const string StorageSettingsUri = "ms-settings:storagesense";
    public const string AdminTidyText = "いらないファイルを整理してください。整理しても足りない時は、当社にご相談ください。";
    public const string ShareUnreadableText = "データの保存領域の空きを確かめられませんでした（つながっていないか、読めません）。";
    public const string StatusAutomationId = "DISK-STATUS";
    public const string BandAutomationId = "DISK-BAND";

    /// <summary>
    /// Raised after each successful check and on reset. Subscribers added through WhenChanged are
    /// moved onto their window's dispatcher, so the raising thread does not matter to them.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Set by Start. It picks admin wording, band buttons, status marks, status ink and whether a
    /// full share opens the rescue window.
    /// </summary>
    public static bool IsAdmin { get; set; }

    /// <summary>
    /// テスト用の環境変数で閾値を引き上げる。数でないとき、0 以下のとき、
    /// あふれるとき、既定以下のときは既定のまま。
    /// </summary>
    public static long Threshold(string variable, long real, long unit)
    {
        // Worked examples with real 5_000_000_000 and unit GB: "20" gives 20_000_000_000; "3"
        // gives 3_000_000_000, which is not above real, so 5_000_000_000 stays; "abc", "0", "-1"
        // and a missing variable all keep real. The MaxValue / unit check stops gb * unit from
        // overflowing.
        var text = Env(variable)?.Trim();
        return long.TryParse(text, out var gb) && gb > 0 && gb <= long.MaxValue / unit && gb * unit > real
            ? gb * unit : real;
    }

    /// <summary>
    /// Each access re-reads the environment, so a changed variable applies at the next
    /// classification without a restart.
    /// </summary>
    public static long ShareRedBytes => Threshold(ShareRedVariable, ShareRedDefault, GB);
    public static long ShareOrangeBytes => Threshold(ShareOrangeVariable, ShareOrangeDefault, GB);
    public static long ShareFullBytes => Threshold(ShareFullVariable, ShareFullDefault, GB);
    public static long ShareEmptyBytes => Threshold(ShareEmptyVariable, ShareEmptyDefault, GB);

    /// <summary>空きがないか（ShareEmptyBytes を切ったか）</summary>
    public static bool IsShareEmpty(DiskReading? r) =>
        r?.Target == DiskTarget.Share && r.FreeBytes is { } f && f < ShareEmptyBytes;

    /// <summary>パソコンのハードディスク（ドライブ文字の場合）かどうか。共有フォルダー（\\名前\共有）は false</summary>
    public static bool IsLocalPlace(string place) => !(place ?? "").TrimStart().StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>
    /// Admin text names the place and then appends AdminTidyText; employee text gives separate
    /// advice for a local drive and a share. For example, free 4_200_000_000 appears as "残り 4.2
    /// GB".
    /// </summary>
    public static string ShareEmptyText(long free, bool local, bool admin = false) => admin
        ? $"{(local ? "パソコンのハードディスクの" : "データの保存領域（共有フォルダー）の")}{NoSpaceTitle}（残り {GbText(free)}）。{AdminTidyText}"
        : local
            ? $"パソコンのハードディスクの{NoSpaceTitle}（残り {GbText(free)}）。いらないファイルを整理してください。"
            : $"データの保存領域（共有フォルダー）の{NoSpaceTitle}（残り {GbText(free)}）。いらないファイルを整理するか、管理者に相談してください。";

    /// <summary>残り少なし（まだ空きはある）。場所と、社員向け／管理者向けで案内の中身を変える</summary>
    public static string ShareLowText(long free, bool local, bool admin = false) => admin
        ? $"{(local ? "パソコンのハードディスクの" : "データの保存領域（共有フォルダー）の")}空きが少なくなっています（残り {GbText(free)}）。{AdminTidyText}"
        : local
            ? $"パソコンのハードディスクの空きが少なくなっています（残り {GbText(free)}）。いらないファイルを整理してください。"
            : $"データの保存領域（共有フォルダー）の空きが少なくなっています（残り {GbText(free)}）。いらないファイルを整理するか、管理者に相談してください。";

    public static string? LoginWarning() => null;

    /// <summary>
    /// Both C thresholds are overridable in GB; ClassifyC compares against them with &lt;=.
    /// </summary>
    public static long CRedBytes => Threshold(CRedVariable, CRedDefault, GB);
    public static long COrangeBytes => Threshold(COrangeVariable, COrangeDefault, GB);

    /// <summary>
    /// Uses MB as the unit, so the variable set to "800" gives 800_000_000, while "300" stays at
    /// the 500_000_000 default.
    /// </summary>
    public static long RescueBytes => Threshold(RescueVariable, RescueDefault, MB);

    /// <summary>
    /// Limits are strict: exactly 5_000_000_000 is Orange, not Red. An unreadable share (null) is
    /// Ok here; NoticesFor and StatusText report it separately.
    /// </summary>
    public static DiskLevel ClassifyShare(long? free) => free switch
    {
        null => DiskLevel.Ok,
        var f when f < ShareRedBytes => DiskLevel.Red,
        var f when f < ShareOrangeBytes => DiskLevel.Orange,
        _ => DiskLevel.Ok
    };

    /// <summary>
    /// Limits are inclusive, so exactly 2_000_000_000 is Red. An unreadable C drive is Ok, which
    /// keeps it out of the band and the notices.
    /// </summary>
    public static DiskLevel ClassifyC(long? free) => free switch
    {
        null => DiskLevel.Ok,
        var f when f <= CRedBytes => DiskLevel.Red,
        var f when f <= COrangeBytes => DiskLevel.Orange,
        _ => DiskLevel.Ok
    };

    /// <summary>データの保存領域がいっぱいか（ShareFullBytes を切ったか）</summary>
    public static bool IsShareFull(DiskReading? r) =>
        r?.Target == DiskTarget.Share && r.FreeBytes is { } f && f < ShareFullBytes;

    /// <summary>
    /// "0.#" keeps at most one decimal, so 1_000_000_000 gives "1 GB" and 1_250_000_000 gives "1.3
    /// GB". MbText groups thousands, so 1_234_000_000 gives "1,234 MB".
    /// </summary>
    public static string GbText(long bytes) => $"{bytes / 1_000_000_000.0:0.#} GB";
    public static string MbText(long bytes) => $"{bytes / 1_000_000.0:#,0} MB";

    public static string SystemDrive
    {
        get
        {
            // The root of the system directory, such as "C:\"; when the root is null or empty,
            // "C:\\" is used instead.
            var r = Path.GetPathRoot(Environment.SystemDirectory);
            return r is { Length: > 0 } ? r : "C:\\";
        }
    }

    /// <summary>
    /// Turns the listed exceptions from FreeBytesOf into null, so one unreadable place yields an
    /// "unknown" reading instead of ending the check; other exceptions still propagate.
    /// </summary>
    private static long? SafeFree(string place)
    {
        try { return FreeBytesOf(place); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException)
        {
            return null;  // 読めなかったら分からない扱い
        }
    }

    /// <summary>この PC の C ドライブ。共有フォルダーが未設定でも見る</summary>
    public static DiskReading ReadC()
    {
        var free = SafeFree(SystemDrive);
        return new DiskReading(DiskTarget.C, SystemDrive, free, ClassifyC(free));
    }

    /// <summary>データの保存領域。未設定なら null</summary>
    public static DiskReading? ReadShare()
    {
        // A null or empty root means no share reading, so Last then holds only the C reading.
        var root = ShareRoot();
        if (root is not { Length: > 0 })
            return null;
        var free = SafeFree(root);
        return new DiskReading(DiskTarget.Share, root, free, ClassifyShare(free));
    }

    /// <summary>書き込み試験に失敗したか、C の空きが RescueBytes を切ったら救済が要る</summary>
    public static bool NeedsRescue(long? cFree, bool probeWorked) =>
        !probeWorked || cFree is { } free && free < RescueBytes;

    /// <summary>フォルダーに小さなファイルを書いて消し、書けるかを確かめる</summary>
    public static bool ProbeWrite(string folder)
    {
        // The value "1" forces a failed probe without touching the disk; any other value runs the
        // real probe.
        if (Env(ProbeFailVariable) == "1")
            return false;

        // The GUID makes the name unique, so FileMode.CreateNew does not collide with an earlier
        // or concurrent probe file.
        var path = Path.Combine(folder, ".ixvofen-書けるか-" + Guid.NewGuid().ToString("N"));
        try
        {
            // WriteThrough together with Flush(flushToDisk: true) pushes the 4096 zero bytes to
            // the device, so a lack of space is reported during the probe.
            using (var write = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       4096, FileOptions.WriteThrough))
            {
                write.Write(new byte[4096]);
                write.Flush(flushToDisk: true);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException)
        {
            // The listed exceptions mean the folder is not writable; any other exception escapes
            // after the finally block has run.
            return false;
        }
        finally
        {
            // Cleanup runs on success and on failure. A delete error is ignored, so it never
            // changes the probe result.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Probes the temp folder rather than the drive root and returns the C reading through the out
    /// parameter, so the caller can show the amount.
    /// </summary>
    public static bool NeedsRescueNow(out DiskReading c)
    {
        c = ReadC();
        return NeedsRescue(c.FreeBytes, ProbeWrite(Path.GetTempPath()));
    }

    /// <summary>保存の前に、保存できない理由があればその文を返す。なければ null</summary>
    public static string? SaveProblem(string? folder)
    {
        // Checks run in a fixed order: rescue mode, then a Red C drive, then a write probe of the
        // folder. A missing or empty folder skips the probe and yields null.
        if (LandeRia.Storage.RescueMode.IsOn)
            return SaveFailedMessage;

        var c = ReadC();
        // Level is Red only when the free space was read, because ClassifyC(null) is Ok; the
        // pattern just unwraps the amount for the message.
        if (c.Level == DiskLevel.Red && c.FreeBytes is { } cFree)
            return $"この PC の C ドライブの空きが残り {GbText(cFree)} です。{MakeSpaceFirst}。入力した内容は画面に残っています。";

        // When the probe fails, the message depends on space: 2 GB free (at least RescueBytes)
        // gives CannotWriteMessage; 300 MB free or an unreadable amount gives SaveFailedMessage.
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder) && !ProbeWrite(folder))
            return SafeFree(folder) is { } free && free >= RescueBytes ? CannotWriteMessage : SaveFailedMessage;

        return null;
    }

    /// <summary>例外がディスクの空き不足によるものか（内側の例外もたどる）</summary>
    public static bool IsDiskFull(Exception ex)
    {
        // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL
        if (ex is IOException { HResult: unchecked((int)0x80070027) or unchecked((int)0x80070070) })
            return true;
        // SQLITE_FULL
        if (ex is SqliteException { SqliteErrorCode: 13 })
            return true;
        // Recurses through InnerException until a match or a null inner; only the single
        // InnerException chain is followed.
        return ex.InnerException is { } inner && IsDiskFull(inner);
    }

    /// <summary>
    /// A disk-full cause anywhere in the chain gives the no-space message; any other failure gives
    /// the cannot-write message.
    /// </summary>
    public static string FailureText(Exception ex) => IsDiskFull(ex) ? SaveFailedMessage : CannotWriteMessage;

    /// <summary>管理者向けの知らせを測った値から作る</summary>
    public static IReadOnlyList<AdminNotice> NoticesFor(IReadOnlyList<DiskReading> readings)
    {
        // An unreadable share becomes an Orange notice; an unreadable C drive is skipped because
        // its Level is Ok. Readings at Ok add nothing.
        var notices = new List<AdminNotice>();
        foreach (var r in readings)
        {
            if (r.Target == DiskTarget.Share && r.FreeBytes is null)
            {
                notices.Add(new AdminNotice(NoticeLevel.Orange, ShareUnreadableText,
                    "空きが十分とは限りません。つながっていないか、読めない状態です。",
                    "データの保存領域の空き", NoticeAction.DiskSpace,
                    IsLocalPlace(r.Place) ? StorageButton : OpenShareButton));
                continue;
            }
            if (r.FreeBytes is not { } free || r.Level == DiskLevel.Ok)
                continue;

            // Red uses the empty-space wording, and Orange uses the low-space wording plus the
            // share Red limit, so with defaults the Orange detail says 5 GB.
            var red = r.Level == DiskLevel.Red;
            var level = red ? NoticeLevel.Red : NoticeLevel.Orange;
            if (r.Target == DiskTarget.Share)
            {
                var local = IsLocalPlace(r.Place);
                notices.Add(new AdminNotice(level,
                    red ? ShareEmptyText(free, local, true) : ShareLowText(free, local, true),
                    red ? "空きが無くなると、社員が保存できなくなります。"
                        : "残り " + GbText(ShareRedBytes) + " を切ると、保存できなくなるおそれがあります。早めに整理してください。",
                    local ? "パソコンのハードディスクの空き" : "データの保存領域の空き",
                    NoticeAction.DiskSpace,
                    local ? StorageButton : OpenShareButton));
            }
            else
            {
                // C notices are worded for this PC and always offer the guide button, whatever the
                // drive letter.
                notices.Add(new AdminNotice(level,
                    red ? "この PC の C ドライブの空きが残り " + GbText(free) + " です。空きを作ってから使ってください"
                        : "この PC の C ドライブの空きが残り " + GbText(free) + " です",
                    red ? "空きが無いと、保存ができません。保存する操作を止めています。"
                        : "10 GB を切りました。早めに空きを作ってください。",
                    "この PC の空き",
                    NoticeAction.DiskSpace,
                    "空きの作り方を見る"));
            }
        }
        return notices;
    }

    /// <summary>今の測った値と記録から作った知らせ</summary>
    public static IReadOnlyList<AdminNotice> NoticesNow() =>
        [.. NoticesFor(Last), .. DiskLog.Notices(Records)];

    /// <summary>
    /// Only the share reading feeds this line; the C reading never appears here.
    /// </summary>
    public static string StatusText(IReadOnlyList<DiskReading> readings, bool admin)
    {
        if (readings.Count == 0) return "データの保存領域の空き：確かめています…";
        var share = readings.FirstOrDefault(r => r.Target == DiskTarget.Share);
        if (share is null) return admin ? "データの保存領域：まだ決まっていません（IXVOFEN 設定で決めます）" : "データの保存領域：まだ決まっていません（管理者にご相談ください）";
        var place = IsLocalPlace(share.Place) ? "パソコンのハードディスクの空き" : "データの保存領域の空き";
        if (share.FreeBytes is not { } free) return place + "：確かめられませんでした（つながっていないか、読めません）";
        // Examples with defaults: admin at 80 GB gets the 100 GB mark, admin at 300 GB gets the
        // 500 GB mark, an employee at 80 GB gets no mark, and anyone at 4 GB gets the no-space
        // mark.
        var mark = free < ShareRedBytes ? "空きがありません"
                 : free < ShareOrangeBytes ? "少なくなっています"
                 : admin && free < AdminRedBytes ? "100 GB を切っています。いらないファイルを整理してください。整理しても足りない時は、当社にご相談ください。"
                 : admin && free < AdminOrangeBytes ? "500 GB を切っています。500 GB 以上が必要です"
                                                    : "";
        return $"{place}：残り {GbText(free)}{(mark.Length > 0 ? $"（{mark}）" : "")}";
    }

    /// <summary>帯に出す行を作る</summary>
    public static IReadOnlyList<BandLine> BandLines(IReadOnlyList<DiskReading> readings, bool admin)
    {
        // A C reading adds a line only at Red. A share reading adds one line at Orange or Red,
        // with the Full case checked first so it takes precedence over the level.
        var lines = new List<BandLine>();
        foreach (var r in readings)
        {
            if (r.FreeBytes is not { } free || r.Level == DiskLevel.Ok)
                continue;

            if (r.Target == DiskTarget.C)
            {
                if (r.Level == DiskLevel.Red)
                    lines.Add(new BandLine("この PC の C ドライブの空きが残り " + GbText(free) + " です。空きを作ってから使ってください",
                        BandButton.Guide, false));
                continue;
            }

            var local = IsLocalPlace(r.Place);
            // A local place offers the storage settings; a UNC share offers the folder only to
            // admins, and employees get no button.
            var button = local ? BandButton.Storage : admin ? BandButton.OpenShare : BandButton.None;
            // Full is judged against ShareFullBytes, which may be raised above the Red limit, so a
            // full share can show the Full message even at Orange level.
            if (IsShareFull(r))
                lines.Add(admin
                    ? new BandLine(ShareFullAdmin, BandButton.ShareTidy, false)
                    : new BandLine(ShareFullEmployee, BandButton.Report, false));
            else if (r.Level == DiskLevel.Red)
                lines.Add(new BandLine(ShareEmptyText(free, local, admin), button, false));
            else
                lines.Add(new BandLine(ShareLowText(free, local, admin), button, true));
        }
        return lines;
    }

    /// <summary>C ドライブの空きを作る（「ストレージ」の設定）</summary>
    public static void OpenStorageSettings() => OpenShell(StorageSettingsUri);

    /// <summary>共有フォルダーを開く</summary>
    public static void OpenShareFolder(string place) => OpenShell(place);

    /// <summary>測る間隔。テスト用の環境変数で 10 秒以上 1 時間未満に縮められる</summary>
    public static TimeSpan Interval =>
        int.TryParse(Env(IntervalVariable), out var seconds) && seconds >= 10 && seconds < 3600
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.FromHours(1);

    /// <summary>
    /// Clears readings, records and the rescue flag, then notifies subscribers so open bands
    /// collapse and status lines show that readings are being checked.
    /// </summary>
    public static void ResetForNewSession()
    {
        Last = Array.Empty<DiskReading>();
        Records = Array.Empty<DiskRecord>();
        shareRescueShown = false;
        Changed?.Invoke();
    }

    /// <summary>見張りを始める。帯を付け、すぐに一度測り、あとは一定の間隔で測る</summary>
    public static void Start(bool admin)
    {
        // IsAdmin is set before the reset so handlers fired by it use the new role, and Install
        // runs before the first check so bands exist when its results arrive.
        IsAdmin = admin;
        ResetForNewSession();
        Install();
        DiskLog.FlushPending();
        // 古い記録の掃除は裏で動かす。失敗しても起動は止めない
        Task.Run(() =>
        {
            // Retention cleanup runs on the thread pool; only IO and access errors are swallowed.
            try { IxvofenCleanup.ApplyRetention(IxvofenCleanup.DefaultPlaces, DateTime.Now); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
        if (timer is null)
        {
            timer = new DispatcherTimer { Interval = Interval };
            // The handler is async void, so each tick starts a check without waiting for the
            // previous one.
            timer.Tick += async (_, _) => await CheckNowAsync();
            timer.Start();
        }
        // Fire-and-forget; exceptions other than the listed ones would stay in the discarded task.
        _ = CheckNowAsync();
    }

    /// <summary>測って、帯と知らせを新しくする</summary>
    public static async Task CheckNowAsync()
    {
        // Both readings and log records are gathered in one background task, so Last and Records
        // are always updated together.
        List<DiskReading> readings;
        IReadOnlyList<DiskRecord> records;
        try
        {
            (readings, records) = await Task.Run(() =>
            {
                var list = new List<DiskReading> { ReadC() };
                if (ReadShare() is { } share) list.Add(share);
                return (list, DiskLog.Recent(DateTimeOffset.Now, 7));
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The listed failures leave Last and Records unchanged; the next tick tries again.
            return;  // 次の回で測り直す
        }
        Last = readings;
        Records = records;
        Changed?.Invoke();
        // An automatic report is started for each reading without waiting for it to finish.
        foreach (var record in readings) DiskReport.AutoReportAsync(record);
        if (IsAdmin && !shareRescueShown)  // データの保存領域がいっぱいなら、管理者に 1 回だけ窓を開く
        {
            if (readings.FirstOrDefault(r => r.Target == DiskTarget.Share) is var share
                && share is not null && IsShareFull(share))
            {
                // The flag is set before the window opens, so a tick arriving while it is shown
                // does not open a second one.
                shareRescueShown = true;
                BrilevioRescueWindow.ShowFor(share, FrontDialog.PickOwner());
            }
        }
    }

    /// <summary>対処法を案内する。データの保存領域の帯からは共有フォルダーの案内、パソコンのハードディスクの帯からは C の案内を開く</summary>
    public static void OpenGuide(Window? owner, DiskTarget target)
    {
        // Falls back in order: the share reading when asked for Share, then the C reading in Last,
        // then a fresh ReadC when Last is still empty.
        var reading = (target == DiskTarget.Share ? Last.FirstOrDefault(x => x.Target == DiskTarget.Share) : null)
                   ?? Last.FirstOrDefault(x => x.Target == DiskTarget.C)
                   ?? ReadC();
        BrilevioRescueWindow.ShowFor(reading, owner);
    }

    /// <summary>管理者向けの知らせから、直せる画面を開く</summary>
    public static void OpenGuideForNotice(Window? owner)
    {
        // A share that is low but not full has a direct fix: the storage settings for a local
        // drive, or the folder for a UNC share.
        var shareReading = Last.FirstOrDefault(r => r.Target == DiskTarget.Share && r.Level != DiskLevel.Ok);
        if (shareReading is not null && !IsShareFull(shareReading))
        {
            if (IsLocalPlace(shareReading.Place))
            {
                OpenStorageSettings();
                return;
            }
            OpenShareFolder(shareReading.Place);
            return;
        }
        // Reaching here with a non-Ok share means that share is full, so the share guide opens;
        // otherwise the C guide opens.
        OpenGuide(owner, Last.Any(r => r.Target == DiskTarget.Share && r.Level != DiskLevel.Ok)
            ? DiskTarget.Share : DiskTarget.C);
    }

    /// <summary>測った値が変わったら、窓の UI スレッドで動かす。窓を閉じたら外す</summary>
    public static void WhenChanged(Window w, Action action)
    {
        // Runs inline on the window's own thread; otherwise BeginInvoke queues the action without
        // waiting.
        Action handler = () =>
        {
            if (w.Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            w.Dispatcher.BeginInvoke(action);
        };
        Changed += handler;
        // Unsubscribing on Closed stops the static event from keeping closed windows and their
        // bands alive.
        w.Closed += (_, _) => Changed -= handler;
    }

    /// <summary>これから開く窓と、もう開いている窓に帯を付ける</summary>
    public static void Install()
    {
        if (installed)
            return;
        installed = true;
        // The class handler catches every window loaded from now on; the loop below covers windows
        // already loaded before Install.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Window window)
                AttachBand(window);
        }));
        if (Application.Current is { } app)
        {
            foreach (Window window in app.Windows)
            {
                if (window.IsLoaded)
                    AttachBand(window);
            }
        }
    }

    /// <summary>
    /// Excludes the four listed window types and bare Window instances (exact type match); any
    /// other derived window gets a band.
    /// </summary>
    public static bool ShouldBand(Window w) =>
        w is not (BrilevioLoginWindow or BrilevioRescueWindow or BrilevioQuestionWindow or ServerEmployeeNoticeAuthWindow)
        && w.GetType() != typeof(Window);

    public static void AttachBand(Window w)
    {
        // Skipped when the window is excluded, already banded, or has content that is not a
        // UIElement, such as null or a plain string.
        if (!ShouldBand(w) || bands.TryGetValue(w, out _) || w.Content is not UIElement content)
            return;

        // Starts collapsed; Fill shows it only when BandLines returns lines.
        var band = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            Padding = new Thickness(14, 8, 14, 8),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(band, BandAutomationId);
        // Registered before the layout is rebuilt, so a second Loaded event for the same window
        // returns early instead of wrapping again.
        bands.Add(w, band);

        var status = ShouldStatus(w)
            ? new TextBlock
            {
                FontSize = 12,
                Padding = new Thickness(14, 3, 14, 3),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(NormalInk),
                Background = new SolidColorBrush(Color.FromRgb(241, 243, 245))
            }
            : null;
        if (status is not null)
            AutomationProperties.SetAutomationId(status, StatusAutomationId);

        // The old content must leave the window before the grid adopts it, because an element can
        // have only one logical parent.
        w.Content = null;
        var grid = new Grid();
        // Row 0 holds the band, row 1 the optional status line, and row 2 the original content,
        // which takes the remaining height.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(band, 0);
        Grid.SetRow(content, 2);
        grid.Children.Add(content);
        grid.Children.Add(band);
        if (status is not null)
        {
            Grid.SetRow(status, 1);
            grid.Children.Add(status);
        }
        w.Content = grid;

        // Recomputes the text and ink from Last; the line is bold whenever the ink is anything but
        // the normal colour.
        void UpdateStatus()
        {
            if (status is null)
                return;
            status.Text = StatusText(Last, IsAdmin);
            status.Foreground = new SolidColorBrush(StatusInk(Last, IsAdmin));
            status.FontWeight = StatusInk(Last, IsAdmin) == NormalInk ? FontWeights.Normal : FontWeights.Bold;
        }

        // Fills once from the current Last, so a window opened after a check shows its state
        // immediately, then redraws on each Changed.
        Fill(w, band);
        UpdateStatus();
        WhenChanged(w, () =>
        {
            Fill(w, band);
            UpdateStatus();
        });
    }

    public static Color Normal => NormalInk;
    public static Color Orange => OrangeInk;
    public static Color Red => RedInk;
    public static Color Blue => BlueInk;

    /// <summary>状態の行の文字色</summary>
    public static Color StatusInk(IReadOnlyList<DiskReading> readings, bool admin)
    {
        // For admins a Red C drive wins first. After that only the share counts: unreadable gives
        // normal ink, and with defaults an admin at 300 GB gets blue, at 80 GB orange, while an
        // employee at 80 GB gets normal ink.
        if (admin && readings.Any(r => r.Target == DiskTarget.C && r.Level == DiskLevel.Red))
            return RedInk;
        if (readings.FirstOrDefault(r => r.Target == DiskTarget.Share)?.FreeBytes is not { } free)
            return NormalInk;
        if (free < ShareRedBytes)
            return RedInk;
        if (free < ShareOrangeBytes || admin && free < AdminRedBytes)
            return OrangeInk;
        if (admin && free < AdminOrangeBytes)
            return BlueInk;
        return NormalInk;
    }

    /// <summary>
    /// Only these two window types get the status line under the band.
    /// </summary>
    public static bool ShouldStatus(Window w) => w is BrilevioAdminTopWindow or BrilevioMenuWindow;

    /// <summary>
    /// Guide and None both fall to the default text, so the C band's Guide button reads as the
    /// how-to-make-space label.
    /// </summary>
    public static string ButtonText(BandButton b) => b switch
    {
        BandButton.ShareTidy => TidyButton,
        BandButton.Report => "BRILEVIO に知らせる",
        BandButton.Storage => StorageButton,
        BandButton.OpenShare => OpenShareButton,
        _ => "空きの作り方を見る"
    };

    /// <summary>
    /// Rebuilds the whole band from Last on every call; with no lines it collapses and drops the
    /// old children.
    /// </summary>
    private static void Fill(Window w, Border band)
    {
        var lines = BandLines(Last, IsAdmin);
        if (lines.Count == 0)
        {
            band.Visibility = Visibility.Collapsed;
            band.Child = null;
            return;
        }

        // The first colour is used only when every line is Orange; a single Red-level line
        // switches the band to the second colour.
        var color = lines.All(l => l.Orange) ? Color.FromRgb(194, 65, 12) : Color.FromRgb(185, 28, 28);
        band.Background = new SolidColorBrush(color);
        var stack = new StackPanel();
        foreach (var line in lines)
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 2) };
            if (line.Button != BandButton.None)
            {
                var button = new Button
                {
                    Content = ButtonText(line.Button),
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(12, 0, 0, 0),
                    FontWeight = FontWeights.Bold,
                    Background = Brushes.White,
                    Foreground = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetAutomationId(button, "DISK-BAND-" + line.Button);
                // Captured per row so each click handler acts on its own button kind.
                var kind = line.Button;
                // Report disables the button while sending and enables it again afterwards; the
                // other kinds open settings, the folder or the guide.
                button.Click += async (_, _) =>
                {
                    if (kind == BandButton.Report)
                    {
                        button.IsEnabled = false;
                        var result = await DiskReport.SendNowAsync("low",
                            Last.FirstOrDefault(x => x.Target == DiskTarget.Share) ?? ReadC(), "BRILEVIO に知らせる", null);
                        if (result == DiskReportResult.Sent)
                            BrilevioDialog.Show(w, DiskReport.ResultText(result), "BRILEVIO に知らせる",
                                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                        else
                            EmergencyHelp.Show(w, "BRILEVIO に知らせることができませんでした。データの保存領域の空き容量がありません。", "BrilevioRescueWindow");
                        button.IsEnabled = true;
                    }
                    else if (kind == BandButton.Storage)
                    {
                        OpenStorageSettings();
                    }
                    else if (kind == BandButton.OpenShare
                             && Last.FirstOrDefault(x => x.Target == DiskTarget.Share) is { } share)
                    {
                        OpenShareFolder(share.Place);
                    }
                    else
                    {
                        OpenGuide(w, kind == BandButton.ShareTidy ? DiskTarget.Share : DiskTarget.C);
                    }
                };
                // Docked right, so LastChildFill gives the text the remaining width and the text
                // wraps beside the button.
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
            }
            row.Children.Add(new TextBlock
            {
                Text = line.Text,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(row);
        }
        // The new stack replaces the previous child, so lines from earlier checks never pile up.
        band.Child = stack;
        band.Visibility = Visibility.Visible;
    }
}
