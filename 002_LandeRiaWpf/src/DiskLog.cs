/*
 * Keeps a tab-separated log of disk-space recoveries in a local folder and, once reported, in a
 * shared folder, and reads both back as home-screen notices. RecordRecovery writes the local line
 * first and holds the record in one static pending slot. FlushPending then copies it to the share
 * and posts a "recovered" report. It clears the slot before sending, so each record is sent once.
 * Line and Parse convert a record to and from six tab-separated fields, and Recent merges both
 * logs, dropping duplicates, entries older than the window and future-dated ones.
 */
namespace LandeRia.Wpf;

using System.IO;

public sealed record DiskRecord(
    DateTimeOffset At, string Pc, DiskTarget Target, long FreeMb, string Buttons, string Removed);

/// 戻した知らせを残す。正本はデータ保存のフォルダの「空きの記録.log」（月ごとに分けない・7 日たつまで）
public static class DiskLog
{
    /// <summary>
    /// The local and shared folders use the same file name, so Read handles both the same way.
    /// </summary>
    public const string FileName = "空きの記録.log";

    public static string LocalFolder { get; set; } =
        Path.Combine(LocalUserData.Root(), "IXVOFEN", AltaRo.BrilevioPaths.FolderNameOf("共通ログイン"), "ログ");

    /// <summary>
    /// Returns null when DiskWatch.ShareRoot gives null or empty. Read then returns an empty list
    /// and FlushPending skips the shared write.
    /// </summary>
    public static string? ShareFolder()
    {
        var root = DiskWatch.ShareRoot();
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, AltaRo.BrilevioPaths.FolderNameOf("共通ログイン"));
    }

    /// <summary>
    /// Tabs and line breaks become spaces because tab separates fields and newline separates
    /// records, so "a\tb" is stored as "a b".
    /// </summary>
    static string Clean(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// This string is also the DistinctBy key in Recent, so a record present in both folders
    /// appears once.
    /// </summary>
    public static string Line(DiskRecord r) =>
        string.Join('\t', r.At.ToString("yyyy-MM-ddTHH:mm:sszzz"), Clean(r.Pc),
            DiskReport.TargetCode(r.Target), r.FreeMb, Clean(r.Buttons), Clean(r.Removed));

    /// <summary>
    /// Needs at least six fields with a parsable time and free MB, or it returns null, which Read
    /// drops. Fields past the sixth are ignored, and any target code other than "share" reads back
    /// as C.
    /// </summary>
    public static DiskRecord? Parse(string line)
    {
        var f = line.Split('\t');
        return f.Length >= 6
            && DateTimeOffset.TryParse(f[0], out var at)
            && long.TryParse(f[3], out var free)
                ? new DiskRecord(at, f[1], f[2] == "share" ? DiskTarget.Share : DiskTarget.C, free, f[4], f[5])
                : null;
    }

    public static bool Append(string folder, string line)
    {
        // In rescue mode nothing is written and the caller gets false.
        if (LandeRia.Storage.RescueMode.IsOn) return false;
        try
        {
            Directory.CreateDirectory(folder);
            // Each call appends one line and creates the file if it is missing. The listed I/O
            // errors return false instead of throwing.
            File.AppendAllText(Path.Combine(folder, FileName), line + Environment.NewLine, System.Text.Encoding.UTF8);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>
    /// A null or blank folder, a missing file or a read error all give an empty list.
    /// </summary>
    public static IReadOnlyList<DiskRecord> Read(string? folder)
    {
        try
        {
            var path = Path.Combine(folder ?? "", FileName);
            return string.IsNullOrWhiteSpace(folder) || !File.Exists(path)
                ? Array.Empty<DiskRecord>()
                : [.. File.ReadLines(path).Select(Parse).OfType<DiskRecord>()];
        }
        catch (IOException) { return Array.Empty<DiskRecord>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<DiskRecord>(); }
        catch (ArgumentException) { return Array.Empty<DiskRecord>(); }
        catch (NotSupportedException) { return Array.Empty<DiskRecord>(); }
    }

    /// いま見える記録（7 日たった物と、取り込むには先の日付の物は見せない・在る物は消さない）
    public static IReadOnlyList<DiskRecord> Recent(DateTimeOffset now, int days = 7) =>
        [.. Read(LocalFolder).Concat(Read(ShareFolder()))
               .Where(r => now - r.At <= TimeSpan.FromDays(days) && r.At <= now.AddMinutes(5))
               .DistinctBy(Line).OrderByDescending(r => r.At)];

    /// <summary>
    /// Used by Notices to name which disk ran out.
    /// </summary>
    public static string TargetText(DiskRecord r) =>
        r.Target == DiskTarget.C
            ? $"PC（{r.Pc}）の C ドライブ"
            : "データの保存領域";

    /// ホームの「知らせ」へ出す行
    public static IReadOnlyList<AdminNotice> Notices(IEnumerable<DiskRecord> records) =>
        [.. records.Take(3).Select(r => new AdminNotice(
            NoticeLevel.Orange,
            $"{r.At.ToLocalTime():MM/dd HH:mm} に、{TargetText(r)}の空きが無くなっていました",
            $"その時の残り {r.FreeMb:#,0} MB。押したボタン：{(r.Buttons.Length == 0 ? "なし" : r.Buttons)}。消した物：{(r.Removed.Length == 0 ? "なし" : r.Removed)}。",
            "空きの記録"))];

    /// <summary>
    /// Holds only the latest record, so a second RecordRecovery before a flush replaces the unsent
    /// one.
    /// </summary>
    static DiskRecord? pending;
    public static void RecordRecovery(DiskRecord r)
    {
        Append(LocalFolder, Line(r));
        pending = r;
        // Sends at once only when a session handle exists. Otherwise the record waits for a later
        // FlushPending.
        if (!string.IsNullOrWhiteSpace(ServerHttp.CurrentHandle())) FlushPending();
    }

    /// 繋がりが戻ったら知らせる（在る記録は消さない・共用の場所が塞がっていても送る）
    public static void FlushPending()
    {
        var r = pending;
        if (r is null) return;
        // In rescue mode the record stays pending, so a later call can still send it.
        if (LandeRia.Storage.RescueMode.IsOn) return;
        pending = null;   // 次の記録まで送信を繰り返さない
        var share = ShareFolder();
        // The result of the shared write is not checked, so the report goes out even when that
        // write fails.
        if (share is not null) Append(share, Line(r));
        // Free bytes are rebuilt as FreeMb times MB so that Body divides back to the same MB. The
        // level is fixed at Red, and the task is not awaited.
        _ = DiskReport.SendBodyAsync(DiskReport.Body(
            "recovered", new DiskReading(r.Target, "", r.FreeMb * DiskWatch.MB, DiskLevel.Red),
            r.Buttons, r.Removed, r.At));
    }
}
