/*
 * Reports whether an update marker file in the given directory should block startup. The first
 * line must be a process id and the second a timestamp. The marker counts only when both parse,
 * the timestamp is at most 30 minutes old and that process is still running. A missing file, a
 * short or bad file, a read error or a dead process all give false, and Text is the message shown
 * while it counts.
 */
using System.IO;

namespace LandeRia.Wpf;

/// <summary>
/// アップデートの最中に開いていた端末への知らせ。管理版が作った印（処理の番号と時刻）を読み、
/// 印が新しく、その処理が生きている間だけ止まる。
/// </summary>
public static class UpdateInProgress
{
    /// <summary>印の名前。</summary>
    public const string FileName = "IXVOFEN_入れ替え中.txt";

    /// <summary>新しさの上限（30 分）。</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(30);

    /// <summary>印が指す処理が生きているか（差し替え可）。</summary>
    public static Func<int, bool> ProcessAlive { get; set; } = pid =>
    {
        try
        {
            // A process id with no running process throws ArgumentException, which is read as not
            // alive.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    };

    /// <summary>印が新しい分だけ見る（なし・古い・壊れた印・死んだ処理＝止まらない）。</summary>
    public static bool Active(string baseDirectory, DateTime? nowUtc = null)
    {
        var path = Path.Combine(baseDirectory, FileName);
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            var lines = File.ReadAllLines(path);
            // Fewer than two lines or a non-integer first line is treated as no marker.
            if (lines.Length < 2 || !int.TryParse(lines[0].Trim(), out var pid))
            {
                return false;
            }
            if (!DateTime.TryParse(lines[1].Trim(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at))
            {
                return false;
            }
            // Written 10 minutes ago gives 10 ≤ 30, so the process is checked, while 31 minutes
            // ago gives false. A timestamp in the future gives a negative age and passes.
            if (((nowUtc ?? DateTime.UtcNow) - at.ToUniversalTime()) > Limit)
            {
                // 古い印では止まらない
                return false;
            }
            return ProcessAlive(pid);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>止める時の本文。</summary>
    public const string Text =
        "新しい版に入れ替えています。終わると IXVOFEN が自動で開き直します。少し待ってください（開き直さない時は、1 分ほど待ってからもう一度開いてください）。";
}
