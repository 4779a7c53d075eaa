/*
 * Supplies the messages shown when a business app cannot be opened, and finds where app
 * executables are. IsInstalled loads the registry through AppLaunchManifest.Load, finds the entry
 * for the app id, and looks for its relative executable path under each folder from Roots: the
 * given base directory, then InstalledRoot. PickNewest chooses among found folders by their
 * version marker. SetupUrl builds a download address, for the project-management app id only, and
 * OpenDownload hands that address to the shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// 起動できなかったときの文と、業務アプリの置き場所。
/// </summary>
/// <remarks>入っているかどうかは登録簿に載っているアプリだけを見る。</remarks>
public static class AppInstallPlaces
{
    /// <summary>プロジェクト管理のセットアップの実行ファイルの名前。</summary>
    public const string ProgressBoardSetupFile = "ixvofen-project-management-setup.exe";

    /// <summary>プロジェクト管理がまだ入っていないときの知らせ。</summary>
    public const string ProgressBoardNotInstalledMessage = "プロジェクト管理が、まだこのパソコンに入っていません。会社の管理者から届いた「プロジェクト管理を入れる」を入れてから、もう一度押してください。";

    /// <summary>プロジェクト管理がまだ入っていないときのアプリ一覧の文。</summary>
    public const string ProgressBoardNotInstalledStatus = "プロジェクト管理が、まだこのパソコンに入っていません。［プロジェクト管理を開く］を押すと、入れ方をご案内します。";

    /// <summary>アプリが正しく入っていないとき。</summary>
    public static string BrokenMessage(bool admin)
        => admin
            ? "このアプリが正しく入っていません。IXVOFEN を入れ直してください。"
            : "このアプリが見つかりません。会社の管理者にご連絡ください。";

    /// <summary>まだ入れていないとき（プロジェクト管理は別の文）。</summary>
    public static string NotInstalledMessage(string appId, string label, bool admin = false)
        => appId == "brilevio.progressboard"
            ? ProgressBoardNotInstalledMessage
            : label + "が、まだこのパソコンに入っていません。IXVOFEN を新しい版にすると入ります。「新しい版があります」の知らせが出ている時は［今すぐ新しくする］を押し、出ていない時は" + (admin ? " IXVOFEN を入れ直してください。" : "会社の管理者にご連絡ください。");

    /// <summary>起動できなかったとき。</summary>
    public static string LaunchFailedMessage(string label)
        => label + "を開けませんでした。パソコンを再起動してから、もう一度押してください。直らない時は、画面の［質問］からお知らせください。";

    /// <summary>
    /// 入っているか調べる。答えが出ないときは <c>null</c>。
    /// </summary>
    /// <remarks>
    /// 登録簿にないアプリと、登録簿を読めなかったときは <c>null</c> を返す。
    /// </remarks>
    public static bool? IsInstalled(string appId, string baseDirectory)
    {
        // Only the listed exception types are turned into null; any other exception from loading
        // or searching reaches the caller.
        try
        {
            var 登録 = AppLaunchManifest.Load(baseDirectory);
            var 一個 = 登録.Apps.FirstOrDefault(x => x.AppId == appId);
            // An app id missing from the registry gives null rather than false, so callers can
            // tell "unknown" from "not present". Otherwise the result is true if the file exists
            // under either folder.
            return 一個 is null ? null : Roots(baseDirectory).Any(root => FileExists(root, 一個.ExecutableRelativePath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>インストール先の最上位（環境変数で指定がなければ既定の場所）。</summary>
    public static string InstalledRoot =>
        Environment.GetEnvironmentVariable("IXVOFEN_INSTALL_ROOT") is { Length: > 0 } 指定
            ? 指定
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "IXVOFEN");

    /// <summary>
    /// アプリを探す置き場所の並び。
    /// </summary>
    public static IEnumerable<string> Roots(string baseDirectory) =>
        [baseDirectory, InstalledRoot];

    /// <summary>
    /// 見つけた置き場所から、いちばん新しい版の印を持つものを選ぶ。
    /// 印がどれにもないときは最初の置き場所を選び、印のあるものとないものが
    /// 混じっていて選べないときは <c>null</c>。
    /// </summary>
    public static string? PickNewest(
        IReadOnlyList<(string Folder, string? Marker)> found)
    {
        // Holds the best folder found so far that has a marker; it stays null until a non-empty
        // marker is seen.
        var 候補 = default((string folder, string marker)?);
        foreach (var f in found)
        {
            // Entries with a null or empty marker never become the candidate.
            if (f.Marker is not { Length: > 0 })
            {
                continue;
            }
            // The candidate is replaced only when IsOlder(current, new) is true, so when two
            // markers compare equal, the earlier entry in the list is kept.
            if (候補 is { marker: var m } && m is { } && !BrilevioUpdate.IsOlder(m, f.Marker))
            {
                continue;
            }
            候補 = f;
        }
        if (候補 is { folder: { } 置き場所 })
        {
            return 置き場所;
        }
        // With no marked folder, the first folder is returned only if every marker is null. An
        // empty list gives null, and so does a mix of null and empty-string markers, because an
        // empty string is not null.
        return found.Count > 0 && found.All(f => f.Marker is null) ? found[0].Folder
            : null;
    }

    /// <summary>置き場所の下に、相対パスのファイルがあるか。</summary>
    public static bool FileExists(string root, string relativePath)
        => File.Exists(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// セットアップの入手先。答えが出ないときは <c>null</c>。
    /// </summary>
    /// <remarks>
    /// プロジェクト管理だけが対象で、サーバーの置き場所から組み立てる。
    /// </remarks>
    public static Uri? SetupUrl(string appId)
    {
        // Any other app id has no download address.
        if (appId != "brilevio.progressboard")
        {
            return null;
        }
        try
        {
            // The relative path is resolved against the server base address. By Uri rules, if that
            // base path does not end in '/', its last segment is replaced. A failure to get the
            // base address gives null.
            return new Uri(ServerEndpointPolicy.FromEnvironment(), $"download/{ProgressBoardSetupFile}");
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>入手先を開く。開けないときは <c>false</c>。</summary>
    public static bool OpenDownload(Uri url)
    {
        try
        {
            // UseShellExecute lets the system open the address with its default handler. Failures
            // of the listed kinds return false instead of throwing.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
