/*
 * Moves an older copy of the app, left in the other of two install roots, out of the way after a
 * newer version has been launched. Run reads the mark the launcher leaves (version, UTC time, exe
 * path) and checks that the marked exe is the running one in one root and reports the marked
 * version. It then uses AppFolder to find the app folder in the other root and compares versions.
 * An older copy is moved, or copied and deleted, into the keep folder under the installed root's
 * apps. A tries file beside the mark keeps a failure count and the last report across runs, and
 * RunHere connects Run to this process.
 */
using System.IO;
using System.Text.Json;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// プロジェクト管理を新しい版へ入れ替えた後に、旧い版の置き場を片付ける。
///
/// 更新作業は開いているアプリの箱を消せないので、入れ替えた時は旧い版を
/// 横へ逃がすだけにしている。片付ける役目はそれを知っている入口（このアプリ）が持つ。
///
/// その場を決める見出しは入口が置いてゆくだけで、置いていない時は何もしない。
/// 片付ける先が分からない時は触らない。
///
/// 片付けに失敗した回数と最後の結果は記録に残す。
/// </summary>
public static class OldProjectManagement
{
    /// <summary>見出しの置き場。土台の道具の住まい（ローカルのデータ）の中。片付けの記録も同じ場所</summary>
    public static Func<string> LocalFolder { get; set; } = () => Path.Combine(LocalUserData.Root(), "IXVOFEN");

    /// <summary>入口が置いてゆく見出しの名前</summary>
    public const string MarkFile = "プロジェクト管理_開けた版.txt";

    /// <summary>片付けに失敗した回数と最後の結果を残す場所（見出しの置き場と同じ）</summary>
    public const string TriesFile = "プロジェクト管理_片付け.txt";

    /// <summary>古い版は消さずに、ここへ移す。動かなくなった時に手で戻せるように</summary>
    public const string KeepFolder = "一時保存";

    /// <summary>一時保存へ移した古い版の名前の先頭</summary>
    public const string OldPrefix = "ProgressBoard_";

    /// <summary>結果の報告に使う文言</summary>
    public const string DoneText = "古い版：片付け済み";
    /// <summary>
    /// Run passes one of the three Reason constants below as the reason.
    /// </summary>
    public static string LeftText(string reason) => "古い版：残っています（" + reason + "。次に開いた時に片付けます）";
    public const string ReasonOpen = "開いているため";
    public const string ReasonDenied = "書き換える権限が無いため";
    public const string ReasonMissing = "見つからないため";

    /// <summary>入口が置いてゆく見出し：版、書いた時刻（UTC）、実行ファイルの場所</summary>
    public sealed record Mark(string Version, DateTime AtUtc, string ExePath);

    /// <summary>片付けの結果。移した時は移した元と先を持つ</summary>
    public sealed record Result(State State, string? Report, string? MovedFrom = null, string? MovedTo = null);

    /// <summary>
    /// Run returns AlreadyDone only when the old folder or exe is gone and the tries file still
    /// holds an earlier report.
    /// </summary>
    public enum State { Nothing, Moved, AlreadyDone, Left }  // AlreadyDone = 古い版はもう無く、前の記録がある

    /// <summary>見出しを読む。無い、分からない、中身がおかしい時は無しにする</summary>
    public static Mark? ReadMark()
    {
        try
        {
            var path = Path.Combine(LocalFolder(), MarkFile);
            if (!File.Exists(path)) return null;
            // Each line is trimmed and loses a leading BOM, and blank lines are dropped, so the
            // three fields are taken by position among the non-empty lines.
            var lines = File.ReadAllLines(path).Select(x => x.Trim().TrimStart('\uFEFF'))
                .Where(x => x.Length > 0).ToArray();
            if (lines.Length < 3 || !BrilevioVersion.IsValid(lines[0])) return null;
            // RoundtripKind keeps a trailing Z or offset, so a UTC time stays UTC. A time written
            // without a zone is Unspecified, and ToUniversalTime below treats it as local.
            if (!DateTime.TryParse(lines[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)) return null;
            return new Mark(lines[0], at.ToUniversalTime(), lines[2]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>実行ファイルの相対パスから apps の下のアプリの箱を返す。apps の外を指す時や一時保存の時は無し</summary>
    public static string? AppFolder(string root, string relativeExe)
    {
        // For example, "apps\board\bin\x.exe" splits into apps, board, bin and x.exe, so folder
        // becomes "board". Three parts are the minimum: apps, a folder, and something inside it.
        var parts = relativeExe.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !string.Equals(parts[0], "apps", StringComparison.OrdinalIgnoreCase)
            || parts[1] is "." or "..")
            return null;
        var folder = parts[1];
        // The keep folder is never treated as an app folder, so a mark pointing into it cannot
        // make Run move the keep folder itself.
        if (folder == KeepFolder) return null;
        var apps = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var path = Path.GetFullPath(Path.Combine(apps, "apps", folder));
        // The resolved path must be a child of root/apps. Because of the trailing separator, apps
        // itself or anything outside it gives null.
        return path.StartsWith(Path.Combine(apps, "apps") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// Converts the separators and resolves a full path, so the result can be compared, ignoring
    /// case, with the mark's ExePath.
    /// </summary>
    private static string ExeIn(string root, string relativeExe)
        => Path.GetFullPath(Path.Combine(root, relativeExe.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// 見出しの実行ファイルが二つの置き場のどちらかのもので、もう一方の置き場に
    /// 見出しより古い版が残っている時だけ、旧い版を入れた置き場の apps の一時保存へ移す。
    /// </summary>
    public static Result Run(string baseDirectory, string installedRoot, string relativeExe,
                             Func<string, string> versionOf, DateTime nowUtc)
    {
        var mark = ReadMark();
        // The last report is read first so that every early return carries the previous outcome.
        var (_, lastError) = ReadTries();
        if (mark is null) return new Result(State.Nothing, lastError);
        var roots = new[] { baseDirectory, installedRoot };
        // running is 0 when the marked exe sits under baseDirectory, 1 under installedRoot and -1
        // under neither. When both roots match, FindIndex returns 0.
        var running = Array.FindIndex(roots, r => string.Equals(ExeIn(r, relativeExe), Path.GetFullPath(mark.ExePath), StringComparison.OrdinalIgnoreCase));
        // The marked exe must exist and report exactly the marked version, so a mark left by an
        // earlier version does nothing.
        if (running < 0 || !File.Exists(mark.ExePath) || !string.Equals(versionOf(mark.ExePath), mark.Version, StringComparison.OrdinalIgnoreCase))
            return new Result(State.Nothing, lastError);
        // 1 - running picks the other root: 0 gives 1, and 1 gives 0.
        var oldRoot = roots[1 - running]; var oldApp = AppFolder(oldRoot, relativeExe);
        var thisApp = AppFolder(roots[running], relativeExe);
        // Equal folders mean both roots resolve to the same place, and moving that folder would
        // take away the running app.
        if (oldApp is null || thisApp is null || string.Equals(oldApp, thisApp, StringComparison.OrdinalIgnoreCase))
            return new Result(State.Nothing, lastError);
        var oldExe = ExeIn(oldRoot, relativeExe);
        // With nothing left to move, an earlier report turns the result into AlreadyDone; without
        // one the result is Nothing.
        if (!Directory.Exists(oldApp) || !File.Exists(oldExe))
            return new Result(lastError is null ? State.Nothing : State.AlreadyDone, lastError);
        var version = versionOf(oldExe);
        // The copy is moved only when IsOlder says its version is below the marked one. Equal or
        // newer copies stay.
        if (!BrilevioUpdate.IsOlder(version, mark.Version))
            return new Result(State.Nothing, lastError);
        var bytes = 0L;
        try
        {
            // The size is used only in the log line, where it is divided into whole MB. If
            // counting fails it stays 0.
            bytes = new DirectoryInfo(oldApp).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 数えられなくても動かす */ }
        var time = File.GetLastWriteTimeUtc(oldExe);
        // The keep folder is always under installedRoot, even when the old copy came from
        // baseDirectory.
        var keep = Path.Combine(Path.GetFullPath(installedRoot), "apps", KeepFolder);
        var to = Path.Combine(keep, OldPrefix + time.ToLocalTime().ToString("yyyyMMdd_HHmmss"));
        // The name comes from the old exe's last write time in local time. If that name is taken,
        // _2, _3 and so on are appended until a free name is found.
        for (var n = 2; Directory.Exists(to) || File.Exists(to); n++)
            to = Path.Combine(keep, OldPrefix + time.ToLocalTime().ToString("yyyyMMdd_HHmmss") + "_" + n);
        AppLog.Write($"古いプロジェクト管理を片付ける：{oldApp}（版 {version}・{bytes / 1048576} MB）→ {to}（今の版 {mark.Version}）");
        try
        {
            Directory.CreateDirectory(keep);
            // Directory.Move cannot cross volumes, so when the drive roots differ the copy is made
            // first and the original deleted afterwards.
            if (string.Equals(Path.GetPathRoot(oldApp), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
                Directory.Move(oldApp, to);  // ※ 同じ入れ物の上なので、動かすだけで終わる
            else
            {
                CopyAll(oldApp, to);
                // If this delete fails after the copy, the copy stays in the keep folder and the
                // catch records a failure.
                Directory.Delete(oldApp, true);
            }
            // Success resets the failure count to 0 and stores the done report.
            WriteTries(0, DoneText);
            AppLog.Write("古いプロジェクト管理を片付けた：" + to);
            return new Result(State.Moved, DoneText, oldApp, to);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // UnauthorizedAccessException maps to denied, DirectoryNotFoundException to missing,
            // and any other IOException is reported as the files being open.
            var reason = e is UnauthorizedAccessException ? ReasonDenied : (e is DirectoryNotFoundException ? ReasonMissing : ReasonOpen);
            // Each failed run adds one to the stored count.
            var tries = ReadTries().Tries;
            WriteTries(tries + 1, LeftText(reason));
            AppLog.Write($"古いプロジェクト管理を片付けられなかった（{tries + 1} 回目）：{e.GetType().Name}");
            return new Result(State.Left, LeftText(reason));
        }
    }

    /// <summary>フォルダーの中身を、上書きせずに丸ごとコピーする（IXVOFEN 設定の［ファイルを移動］も使う）。</summary>
    internal static void CopyAll(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Overwrite is false, so an existing target file throws. Subfolders are copied by
        // recursion.
        foreach (var f in Directory.EnumerateFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), false);
        foreach (var d in Directory.EnumerateDirectories(from)) CopyAll(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // ※ 記録が無い、読めない時は 0 回・無しにする
    private static (int Tries, string? LastError) ReadTries()
    {
        try
        {
            var path = Path.Combine(LocalFolder(), TriesFile);
            if (!File.Exists(path)) return (0, null);
            var lines = File.ReadAllLines(path);
            // A first line that is not a number counts as 0. A blank second line gives null.
            return (lines.Length > 0 && int.TryParse(lines[0], out var n) ? n : 0,
                    lines.Length > 1 && lines[1].Trim().Length > 0 ? lines[1].Trim() : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (0, null); }
    }

    private static void WriteTries(int tries, string last)
    {
        try
        {
            // The folder is created first so the record can be written even on the first run.
            // Write failures are only logged.
            Directory.CreateDirectory(LocalFolder());
            File.WriteAllLines(Path.Combine(LocalFolder(), TriesFile), new[] { tries.ToString(), last });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { AppLog.Write("古いプロジェクト管理の片付けの記録を書けなかった：" + e.GetType().Name); }
    }

    /// <summary>このアプリの置き場で片付ける。片付けだけで、壊れても開くほうは止めない</summary>
    public static Result RunHere()
    {
        try
        {
            // The manifest entry is looked up by its fixed app id; with no entry, nothing is done.
            // Errors from the manifest, install paths or Run become Nothing, so startup goes on.
            var entry = AppLaunchManifest.Load(AppContext.BaseDirectory).Apps.FirstOrDefault(a => a.AppId == "brilevio.progressboard");
            return entry is null ? new Result(State.Nothing, null)
                : Run(AppContext.BaseDirectory, AppInstallPlaces.InstalledRoot, entry.ExecutableRelativePath,
                      SharedUpdate.InstalledVersion, DateTime.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                   or JsonException or ArgumentException or NotSupportedException)
        { return new Result(State.Nothing, null); }
    }
}
