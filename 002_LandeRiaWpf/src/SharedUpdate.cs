/*
 * Reinstalls the application's setup program, either by copying it from a shared company data
 * folder or by downloading it from a server, and lets an administrator import the server's setup
 * into that folder. Version strings are read from the first line of small text files: one beside
 * the installed executable, one beside the shared setup, and one at the server setup URL plus
 * VersionSuffix. These are compared to decide whether a newer version exists and whether the
 * installed one is below a forced-update floor. No setup is started until its SHA-256 matches the
 * session's expected hash or a hash fetched from the server. The started process is kept in
 * LastStarted, and running setups are otherwise found by process name, session and owner SID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AltaRo;
using Microsoft.Win32.SafeHandles;

namespace LandeRia.Wpf;

/// <summary>共有の更新ファイル（正しい版のセットアップと版）から入れ直すこと。
/// 共有側から入れ直せない時は、NWSサーバーから取って入れ直す。</summary>
public static class SharedUpdate
{
    /// <summary>
    /// Name of the subfolder under the company data folder that holds the shared setup;
    /// UpdateFolder builds its full path.
    /// </summary>
    public const string UpdateFolderName = "更新";
    /// <summary>
    /// Suffix used in two places: after the setup file name for the share's version file, and after
    /// the server setup URL for the server's version file. Each of these files holds the version on
    /// its first line.
    /// </summary>
    public const string VersionSuffix = ".version.txt";
    /// <summary>
    /// Floor for MustUpdate: installed versions that BrilevioUpdate.IsOlder ranks below this one
    /// must update, and the prompts then say cancelling will not open the app.
    /// </summary>
    public const string MustUpdateBefore = "A03.0930.A0035";
    public const string MustUpdateText = "今の版のままでは、ほかのパソコンの全体チャットを消してしまうため、開けません。もう一度［プロジェクト管理を開く］を押し、［入れ直す］ボタンを押して新しい版を入れてください。";
    public const string ReinstallButton = "入れ直す";
    public const string CouldNotCheckText = "新しい版の有る無しを確かめられませんでした（回線）。今の版で開いています。時間をおいて、もう一度［プロジェクト管理を開く］を押すと確かめ直します。";
    public const string SetupUnknownMessage = "新しい版を入れている途中か、確かめられませんでした。少し待ってから、もう一度押してください。続く時は、パソコンを再起動してください。";
    /// <summary>
    /// Command-line argument that StartSetup passes to every setup it launches.
    /// </summary>
    public const string FromLoginArgument = "/from-login";
    public const string SetupRunningMessage = "新しい版を入れている途中です。「入れました」の知らせが出てから、もう一度押してください。";
    public const string CloseFirstMessage = "新しい版があります。入れ直すには、開いているプロジェクト管理を閉じてから、もう一度「プロジェクト管理」を押してください。";
    public const string MismatchMessage = "会社のフォルダーの更新ファイルが、正しい版と合いません。IXVOFEN を閉じて、もう一度ログインしてください。それでも出る時は、会社の管理者に、管理者トップのお知らせの［新しい版を取り込む］をもう一度押してもらってください。";
    public const string ImportedText = "取り込みました。社員が次にプロジェクト管理を開くと、入れ直しの案内が出ます。";
    public const string AlreadyImportedText = "もう取り込んであります。";
    public const string VersionUnknownText = "版を確かめられませんでした。もう一度押してください。";
    public const string ImportingText = "新しい版を取り込んでいます…（数分かかることがあります）";

    /// <summary>
    /// Name of the setup both in the share folder and in each temp folder; without its extension it
    /// is also the process name searched for by SetupStateFor.
    /// </summary>
    private const string SetupFileName = "ixvofen-project-management-setup.exe";
    /// <summary>
    /// Key passed to AppInstallPlaces.SetupUrl to locate the server setup; every server request in
    /// this class builds its URL from the result.
    /// </summary>
    private const string ServerKey = "brilevio.progressboard";
    private const string TempFolderName = "IXVOFEN-update";
    private const string NotConfirmedText = "正しい版をNWSサーバーで確かめられませんでした。時間をおいて、もう一度お試しください。";
    private const string NoServerText = "NWSサーバーの場所が分かりません。デスクトップの「IXVOFEN」のアイコンから開き直してください。";
    private const string StillOpensText = "［やめる］を押すと、今の版で開きます。";
    private const string WillNotOpenText = "今の版のままでは、ほかのパソコンの全体チャットを消してしまうため、［やめる］では開けません。";

    /// <summary>
    /// Limited-information access right, which is enough for QueryFullProcessImageName to read
    /// another process's image path.
    /// </summary>
    private const int ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// Query-only token access, which is enough for OwnerOf to build a WindowsIdentity from the
    /// token.
    /// </summary>
    private const uint TokenQuery = 8;

    /// <summary>
    /// Server version stored by PrefetchServerVersion together with the UTC time it was read.
    /// ServerVersionWithRetryAsync returns it without a network call while it is younger than
    /// PrefetchFresh. It is written from a background task.
    /// </summary>
    private static (DateTime At, string Version)? prefetched;

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(int access, bool inherit, int processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint size);

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Settable reader for the server version. ServerVersionWithRetryAsync compares it with
    /// ServerVersionAsync to tell whether the real network reader is in place.
    /// </summary>
    public static Func<CancellationToken, Task<string?>> ReadServerVersion { get; set; } = ServerVersionAsync;

    /// <summary>
    /// Pause between the first failed read and the single retry in ServerVersionWithRetryAsync.
    /// </summary>
    public static TimeSpan RetryWait { get; set; } = TimeSpan.FromSeconds(5);

    public static TimeSpan PrefetchFresh { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True only after both reads in ServerVersionWithRetryAsync produced no version. It is reset
    /// at the start of each check and by ForgetCheck.
    /// </summary>
    public static bool LastCheckFailed { get; private set; }

    /// <summary>
    /// Setup process most recently started by StartSetup; CurrentSetupState checks it before
    /// scanning other processes.
    /// </summary>
    public static Process? LastStarted { get; private set; }

    public static string? UpdateFolder(string dataFolder)
    {
        // A blank or whitespace-only data folder yields null, so callers treat the share as
        // unavailable.
        return string.IsNullOrWhiteSpace(dataFolder) ? null : Path.Combine(dataFolder, UpdateFolderName);
    }

    private static string? FirstLine(string file)
    {
        try
        {
            // Returns the trimmed first line with any leading U+FEFF removed. A missing file gives
            // null, and so does an empty file, through FirstOrDefault.
            return File.Exists(file) ? File.ReadLines(file).FirstOrDefault()?.Trim().TrimStart('\uFEFF') : null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // A file that cannot be read is treated the same as a missing one.
            return null;
        }
    }

    public static string? ShareVersion(string dataFolder)
    {
        var folder = UpdateFolder(dataFolder);
        return folder == null ? null : FirstLine(Path.Combine(folder, SetupFileName + VersionSuffix));
    }

    public static string? InstalledVersion(string executablePath)
    {
        // When the executable path has no directory part, the file name is combined with an empty
        // string and resolved relative to the current directory.
        return FirstLine(Path.Combine(Path.GetDirectoryName(executablePath) ?? "", "バージョン.txt"));
    }

    public static bool MustUpdate(string installedVersion)
    {
        // An empty or null installed version never forces an update.
        return !string.IsNullOrEmpty(installedVersion) && BrilevioUpdate.IsOlder(installedVersion, MustUpdateBefore);
    }

    public static string AskShareText(string version, bool mustUpdate)
    {
        return "新しい版（" + version + "）があります。会社のフォルダーから入れ直しますか？\n\n今のデータと設定は、そのまま残ります。\n\n"
            + (mustUpdate ? WillNotOpenText : StillOpensText);
    }

    public static string CancelButton(bool mustUpdate)
    {
        return mustUpdate ? "やめる（開きません）" : "やめる";
    }

    public static string AskServerText(string version, bool mustUpdate)
    {
        return "新しい版（" + version + "）があります。NWSサーバーから取って入れ直しますか？\n\n今のデータと設定は、そのまま残ります。\n\n［入れ直す］を押すと、入れ直しが始まります（1 分ほど）。\n"
            + (mustUpdate ? WillNotOpenText : StillOpensText);
    }

    public static bool HasNewerOnShare(string dataFolder, string executablePath)
    {
        // Compares the installed version with the share's version. Both may be null, and what null
        // means is left to BrilevioUpdate.IsOlder.
        return BrilevioUpdate.IsOlder(InstalledVersion(executablePath), ShareVersion(dataFolder));
    }

    public static async Task<string?> ServerVersionAsync(CancellationToken cancel)
    {
        // Without a server URL, returns null without making any network call.
        var url = AppInstallPlaces.SetupUrl(ServerKey);
        if (url == null)
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The version file's URL is the setup URL's AbsoluteUri with VersionSuffix appended.
            // The 5-second timeout keeps the check short.
            var text = await http.GetStringAsync(new Uri(url.AbsoluteUri + VersionSuffix), cancel);
            // Only the first line is used, trimmed of whitespace and U+FEFF; an empty result
            // becomes null.
            var version = text.Split('\n')[0].Trim().Trim('\uFEFF');
            return version.Length > 0 ? version : null;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException || e is UriFormatException)
        {
            // Network errors, timeouts and cancellation map to null; any other exception
            // propagates to the caller.
            return null;
        }
    }

    public static void ForgetCheck()
    {
        // Clears only the failure flag; the prefetched version is left as it is.
        LastCheckFailed = false;
    }

    public static void PrefetchServerVersion()
    {
        // Fire-and-forget: the caller does not wait. Only a non-empty version replaces the cache,
        // so a failed read leaves any earlier prefetch in place.
        Task.Run(async () =>
        {
            try
            {
                var version = await ReadServerVersion(CancellationToken.None);
                if (!string.IsNullOrEmpty(version))
                {
                    prefetched = (DateTime.UtcNow, version);
                }
            }
            catch (Exception e)
            {
                // An exception from the reader is logged by its type name and swallowed inside the
                // background task.
                AppLog.Write("版の先読み：止まった " + e.GetType().Name);
            }
        });
    }

    public static void SetPrefetchedForTest(string? version)
    {
        // Null clears the cache; any other value is stamped with the current time, so it counts as
        // fresh.
        prefetched = version != null ? (DateTime.UtcNow, version) : null;
    }

    public static async Task<string?> ServerVersionWithRetryAsync(CancellationToken cancel)
    {
        // Reset first, so an earlier failure is not reported when the prefetched answer is used.
        LastCheckFailed = false;
        // With PrefetchFresh at 10 minutes, a version prefetched 3 minutes ago is returned at
        // once. One prefetched 11 minutes ago falls through to the network reads.
        if (prefetched is { } early && DateTime.UtcNow - early.At < PrefetchFresh)
        {
            AppLog.Write("版の読み：先読みの版 " + early.Version + "（押した時は待たない）");
            return early.Version;
        }
        // When the real reader is in place but no server URL exists, returns null at once and
        // skips the wait and retry. LastCheckFailed stays false, so a missing server location is
        // not reported as a failed check.
        if (ReadServerVersion == (Func<CancellationToken, Task<string?>>)ServerVersionAsync && AppInstallPlaces.SetupUrl(ServerKey) == null)
        {
            return null;
        }
        var version = await ReadServerVersion(cancel);
        if (version == null)
        {
            try
            {
                // Cancellation during the wait is swallowed, but the second read receives the
                // same, already cancelled, token.
                await Task.Delay(RetryWait, cancel);
            }
            catch (TaskCanceledException)
            {
            }
            version = await ReadServerVersion(cancel);
        }
        // The flag becomes true only when both reads returned null.
        LastCheckFailed = version == null;
        AppLog.Write(version == null ? "版の読み：NWSサーバーの版を 2 回とも読めなかった → 今の版で開く" : "版の読み：NWSサーバーの版 " + version);
        return version;
    }

    public static bool IsNewerOnServer(string serverVersion, string executablePath)
    {
        // An empty server version is never treated as newer.
        return !string.IsNullOrEmpty(serverVersion) && BrilevioUpdate.IsOlder(InstalledVersion(executablePath), serverVersion);
    }

    public static bool IsRunning(string executablePath)
    {
        // Candidates are found by the executable's name without its extension. The full-path check
        // then excludes programs with the same name in other folders.
        var name = Path.GetFileNameWithoutExtension(executablePath);
        // The path is expanded to its long form so that 8.3 short names compare equal to the long
        // path the OS reports.
        var full = LongPath(Path.GetFullPath(executablePath));
        foreach (var process in Process.GetProcessesByName(name))
        {
            try
            {
                var path = ProcessPath(process);
                if (path != null)
                {
                    if (string.Equals(LongPath(path), full, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (StillAlive(process.Id))
                {
                    return true;
                }
            }
            finally
            {
                // Each Process from GetProcessesByName is disposed; the finally block also runs on
                // the early return.
                process.Dispose();
            }
        }
        return false;
    }

    private static bool StillAlive(int id)
    {
        // GetProcessById throws ArgumentException when no process has that id, which means not
        // alive. Other query errors count as alive.
        try
        {
            using var process = Process.GetProcessById(id);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
        {
            return true;
        }
    }

    private static string? ProcessPath(Process process)
    {
        try
        {
            // An invalid handle, such as when access is refused, gives null, and IsRunning then
            // falls back to StillAlive.
            using var handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
            if (handle.IsInvalid)
            {
                return null;
            }
            // A 32768-character buffer holds long paths. On success, size is updated to the number
            // of characters written, which the substring uses.
            var builder = new StringBuilder(32768);
            var size = builder.Capacity;
            return QueryFullProcessImageName(handle, 0, builder, ref size) ? builder.ToString(0, size) : null;
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
        {
            return null;
        }
    }

    private static string LongPath(string path)
    {
        var builder = new StringBuilder(32768);
        // GetLongPathName returns 0 on failure, or the needed size when the buffer is too small.
        // In both cases the original path is kept.
        var length = GetLongPathName(path, builder, (uint)builder.Capacity);
        if (length == 0 || length >= builder.Capacity)
        {
            return path;
        }
        return builder.ToString();
    }

    public static bool SetupRunning()
    {
        return CurrentSetupState() == SetupState.Running;
    }

    public static SetupState CurrentSetupState()
    {
        // The property is read once into a local, so later checks use the same process.
        var started = LastStarted;
        if (started != null)
        {
            try
            {
                // A setup started by this process that has not exited is Running without any scan.
                // If its state cannot be read, the code falls back to the scan.
                if (!started.HasExited)
                {
                    return SetupState.Running;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
        // Otherwise scans for setups in this process's session that belong to the current user's
        // SID.
        return SetupStateFor(Process.GetCurrentProcess().SessionId, WindowsIdentity.GetCurrent().User);
    }

    public static bool SetupRunningIn(int sessionId)
    {
        return SetupStateFor(sessionId, WindowsIdentity.GetCurrent().User) == SetupState.Running;
    }

    public static bool SetupRunningFor(int sessionId, SecurityIdentifier user)
    {
        return SetupStateFor(sessionId, user) == SetupState.Running;
    }

    public static SetupState SetupStateFor(int sessionId, SecurityIdentifier? user)
    {
        // Collects the session and owner of every process named like the setup, then lets Decide
        // judge them.
        var setups = new List<(int, SecurityIdentifier?)>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SetupFileName)))
        {
            try
            {
                // A process whose session cannot be read raises InvalidOperationException and is
                // left out of the list.
                setups.Add((process.SessionId, OwnerOf(process)));
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        return Decide(setups, sessionId, user);
    }

    /// <summary>
    /// Only setups in the given session count. An owner equal to the user returns Running at once.
    /// A null owner or null user sets Unknown unless a later match returns Running. Other owners
    /// leave None. For example, [(1,null),(1,A)] for session 1 and user A gives Running, while
    /// [(2,A)] gives None.
    /// </summary>
    public static SetupState Decide(IEnumerable<(int, SecurityIdentifier?)> setups, int sessionId, SecurityIdentifier? user)
    {
        var state = SetupState.None;
        foreach (var (setupSession, owner) in setups)
        {
            if (setupSession != sessionId)
            {
                continue;
            }
            if (owner == null || user == null)
            {
                state = SetupState.Unknown;
            }
            else if (owner.Equals(user))
            {
                return SetupState.Running;
            }
        }
        return state;
    }

    public static SecurityIdentifier? OwnerOf(Process process)
    {
        // Starts at zero so that the finally block closes only a token that was actually opened.
        nint token = IntPtr.Zero;
        try
        {
            // process.Handle can throw when access is denied; that case and the other listed
            // exceptions return null.
            if (!OpenProcessToken(process.Handle, TokenQuery, out token))
            {
                return null;
            }
            using var identity = new WindowsIdentity(token);
            return identity.User;
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            return null;
        }
        finally
        {
            // The raw token is closed whether or not the identity was built.
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
            }
        }
    }

    private static void StartSetup(string local)
    {
        // Process.Start may return null, in which case LastStarted is null and CurrentSetupState
        // relies on the scan alone.
        LastStarted = Process.Start(new ProcessStartInfo(local) { UseShellExecute = true, Arguments = FromLoginArgument });
    }

    private static string NewTempSetupPath()
    {
        // A new folder named by a GUID in 32-hex-digit "N" form per call, so no two downloads or
        // copies share a path.
        return Path.Combine(Path.GetTempPath(), TempFolderName, Guid.NewGuid().ToString("N"), SetupFileName);
    }

    public static string Sha256Of(string file)
    {
        using var stream = File.OpenRead(file);
        // Produces 64 uppercase hex digits.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The file's hash is accepted if it equals either candidate, case-insensitively. A candidate
    /// that is null or not 64 characters long is ignored, so two nulls reject.
    /// </summary>
    public static bool Accepts(string fileSha, string? sessionSha, string? freshSha)
    {
        return (sessionSha != null && sessionSha.Length == 64 && string.Equals(fileSha, sessionSha, StringComparison.OrdinalIgnoreCase))
            || (freshSha != null && freshSha.Length == 64 && string.Equals(fileSha, freshSha, StringComparison.OrdinalIgnoreCase));
    }

    public static string? ServerSha256()
    {
        var url = AppInstallPlaces.SetupUrl(ServerKey);
        if (url == null)
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // Blocks synchronously on the request. The hash is read from the setup URL plus
            // ".sha256", and its first whitespace-separated token is taken, as in the "hash  name"
            // line that ImportToShareAsync writes.
            var text = http.GetStringAsync(new Uri(url.AbsoluteUri + ".sha256")).GetAwaiter().GetResult();
            var sha = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Must be exactly 64 hex digits; it is normalized to uppercase. Anything else gives
            // null.
            return sha.Length == 64 && sha.All(Uri.IsHexDigit) ? sha.ToUpperInvariant() : null;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException || e is UriFormatException)
        {
            return null;
        }
    }

    public static bool Matches(string file, string? expected)
    {
        // A bad expected value returns false without reading the file; otherwise the file is
        // hashed, and IO errors propagate.
        return expected != null && expected.Length == 64 && string.Equals(Sha256Of(file), expected, StringComparison.OrdinalIgnoreCase);
    }

    public static (bool Started, string? Message) RunFromShare(CentralSessionContext session)
    {
        // A null session or blank data folder returns (false, null), meaning nothing to report
        // rather than an error.
        var folder = session == null ? null : UpdateFolder(session.DataFolder);
        if (folder == null)
        {
            return (false, null);
        }
        var shared = Path.Combine(folder, SetupFileName);
        try
        {
            if (!File.Exists(shared))
            {
                return (false, null);
            }
            // A non-null problem text from DiskWatch.SaveProblem is returned as it is, and nothing
            // is copied.
            var problem = DiskWatch.SaveProblem(null);
            if (problem != null)
            {
                return (false, problem);
            }
            // Without a 64-character expected hash from the session, nothing is copied.
            var expected = session.ProjectManagementSetupSha256;
            if (expected == null || expected.Length != 64)
            {
                return (false, NotConfirmedText);
            }
            var local = NewTempSetupPath();
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // The share file is copied into a fresh temp path and the copy is hashed, so the bytes
            // that were checked are the bytes that get started.
            File.Copy(shared, local, false);
            // The copy is accepted against the session hash or the server's current hash.
            // ServerSha256 is fetched here on every call and returns null when unreachable, which
            // leaves only the session hash.
            if (!Accepts(Sha256Of(local), expected, ServerSha256()))
            {
                return (false, MismatchMessage);
            }
            StartSetup(local);
            return (true, null);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Win32Exception)
        {
            // Copy, access and start failures, including Win32Exception from Process.Start, all
            // return one message about the company folder.
            return (false, "会社のフォルダーの更新ファイルを開けませんでした。社内のネットワークにつないでから、もう一度お試しください。");
        }
    }

    public static async Task<(bool Started, string? Message)> DownloadAndRunAsync(CentralSessionContext session, CancellationToken cancel = default)
    {
        // A null session gives a null expected hash, which returns the not-confirmed message.
        var expected = session?.ProjectManagementSetupSha256;
        if (expected == null || expected.Length != 64)
        {
            return (false, NotConfirmedText);
        }
        var url = AppInstallPlaces.SetupUrl(ServerKey);
        if (url == null)
        {
            return (false, NoServerText);
        }
        var problem = DiskWatch.SaveProblem(null);
        if (problem != null)
        {
            return (false, problem);
        }
        var local = NewTempSetupPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // Ten-minute timeout. ResponseHeadersRead streams the body to the file instead of
            // buffering all of it in memory.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return (false, "NWSサーバーから取れませんでした。時間をおいて、もう一度お試しください。");
                }
                // The file is disposed at the end of the using block, before hashing, so the hash
                // covers the complete download.
                await using var file = File.Create(local);
                await response.Content.CopyToAsync(file, cancel);
            }
            var sha = Sha256Of(local);
            // The session hash is tried first; the server hash is fetched only when that fails.
            if (!Accepts(sha, expected, null) && !Accepts(sha, null, ServerSha256()))
            {
                return (false, "取ったファイルが正しい版と合いませんでした。もう一度お試しください。");
            }
            StartSetup(local);
            return (true, null);
        }
        catch (Win32Exception)
        {
            return (false, "取ったファイルを動かせませんでした。Windows に止められた時は、会社の管理者にご連絡ください。");
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpRequestException || e is TaskCanceledException)
        {
            return (false, "NWSサーバーから取れませんでした。ネットワークをご確認ください。");
        }
    }

    public static async Task<(bool Done, string Message)> ImportToShareAsync(CentralSessionContext session, CancellationToken cancel)
    {
        var folder = session == null ? null : UpdateFolder(session.DataFolder);
        if (folder == null)
        {
            return (false, "先に［IXVOFEN 設定］で、データの保存領域を決めて保存してください。");
        }
        var expected = session.ProjectManagementSetupSha256;
        if (expected == null || expected.Length != 64)
        {
            return (false, "NWSサーバーに配る版がまだありません。時間をおいて、もう一度お試しください。");
        }
        var url = AppInstallPlaces.SetupUrl(ServerKey);
        if (url == null)
        {
            return (false, NoServerText);
        }
        // Unlike the other paths, the disk check here is passed the share folder, because that is
        // where files are written.
        var problem = DiskWatch.SaveProblem(folder);
        if (problem != null)
        {
            return (false, problem);
        }
        var temp = NewTempSetupPath();
        try
        {
            // Reads the version with a 1-minute timeout. HTTP errors and timeouts leave version
            // null. A cancellation requested by the caller is not caught here and reaches the
            // outer catch.
            string? version = null;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
            {
                try
                {
                    using var response = await http.GetAsync(new Uri(url.AbsoluteUri + VersionSuffix), cancel);
                    if (response.IsSuccessStatusCode)
                    {
                        var text = await response.Content.ReadAsStringAsync(cancel);
                        // Trims the whole text, then takes the first line; U+FEFF is not stripped
                        // here, and BrilevioVersion.IsValid decides whether the result is usable.
                        version = text.Trim().Split('\n')[0].Trim();
                    }
                }
                catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !cancel.IsCancellationRequested))
                {
                }
            }
            if (version == null || !BrilevioVersion.IsValid(version))
            {
                return (false, VersionUnknownText);
            }

            var target = Path.Combine(folder, SetupFileName);
            // Skips the download when the share already has the setup, its version file matches,
            // and its hash matches the expected hash.
            if (File.Exists(target) && string.Equals(ShareVersion(session.DataFolder), version, StringComparison.OrdinalIgnoreCase) && Matches(target, expected))
            {
                return (true, AlreadyImportedText);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return (false, "NWSサーバーから取り込めませんでした。時間をおいて、もう一度お試しください。");
                }
                await using var file = File.Create(temp);
                await response.Content.CopyToAsync(file, cancel);
            }
            // The download must match the session hash; there is no fallback to the server hash
            // here.
            if (!Matches(temp, expected))
            {
                return (false, "取り込んだファイルが正しい版と合いませんでした。もう一度お試しください。");
            }

            Directory.CreateDirectory(folder);
            if (File.Exists(target))
            {
                // The existing setup is already correct and only its version file differed or was
                // missing, so only that file is rewritten.
                if (Matches(target, expected))
                {
                    await File.WriteAllTextAsync(target + VersionSuffix, version + Environment.NewLine, cancel);
                    return (true, AlreadyImportedText);
                }
                // Otherwise the old setup and its sidecar files are moved into a backup folder
                // named by local time to the second.
                var backup = Path.Combine(folder, "一時保存", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(backup);
                File.Move(target, Path.Combine(backup, SetupFileName));
                var shaFile = target + ".sha256";
                if (File.Exists(shaFile))
                {
                    File.Move(shaFile, Path.Combine(backup, Path.GetFileName(shaFile)));
                }
                var versionFile = target + VersionSuffix;
                if (File.Exists(versionFile))
                {
                    File.Move(versionFile, Path.Combine(backup, Path.GetFileName(versionFile)));
                }
            }

            // Copied under a temporary name and verified before renaming, so the target name only
            // ever holds a verified file. Overwriting replaces a leftover from an earlier attempt.
            var importing = target + ".取り込み中";
            File.Copy(temp, importing, true);
            if (!Matches(importing, expected))
            {
                return (false, "データの保存領域へコピーする途中で失敗しました。もう一度お試しください。");
            }
            // The target is absent at this point, because it was moved to the backup or never
            // existed.
            File.Move(importing, target);
            // Written as "hash  name", the format whose first token ServerSha256 parses.
            await File.WriteAllTextAsync(target + ".sha256", expected + "  " + SetupFileName + Environment.NewLine, cancel);
            await File.WriteAllTextAsync(target + VersionSuffix, version + Environment.NewLine, cancel);
            return (true, ImportedText);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpRequestException || e is TaskCanceledException)
        {
            return (false, "取り込めませんでした。会社のフォルダーに書けるか、ネットワークをご確認ください。");
        }
    }

    /// <summary>
    /// None means no setup in the session. Running means a setup owned by the user. Unknown means a
    /// setup in the session whose owner, or the user, could not be determined.
    /// </summary>
    public enum SetupState
    {
        None = 0,
        Running = 1,
        Unknown = 2,
    }
}
