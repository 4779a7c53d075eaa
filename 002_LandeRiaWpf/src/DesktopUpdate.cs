using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// IXVOFEN（共通ログイン）自身を新しい版にすること。NWSサーバーの版と比べて管理者トップに知らせ、
/// 押されたらセットアップを取り、SHA-256 を確かめてから動かす（SharedUpdate のサーバーからの入れ直しと同じ形）。
/// 入れられない時は、もう一度試す → 当社へ知らせる の順に次の手を出す。
/// </summary>
public static class DesktopUpdate
{
    /// <summary>お知らせのボタンを次に押した時にすること。</summary>
    public enum NextStep { Install, Retry, Report, None }

    /// <summary>NWSサーバーの IXVOFEN のセットアップ（版は .version.txt、値は .sha256 を横に置く）。</summary>
    public const string SetupPath = "download/" + SetupFile;
    private const string SetupFile = "ixvofen-setup.exe";
    private const string ManualFile = "ixvofen-update-manual.pdf";
    private const string NotConfirmedText = "正しい版をNWSサーバーで確かめられませんでした。";
    private const string OfflineText = "NWSサーバーにつながりませんでした。ネットワークをご確認ください。";

    /// <summary>サーバーの版と要点の控え（10 分）。</summary>
    private static (DateTime At, string? Version, IReadOnlyList<string> Changes)? cache;

    /// <summary>次に押した時にすること（入れられなかった回数で進む）。</summary>
    public static NextStep Next { get; private set; } = NextStep.Install;

    /// <summary>入れ替えのあと開き直した時に出す文の控え（この PC のローカル）。</summary>
    private static string PendingFile => Path.Combine(LocalUserData.Root(), "IXVOFEN", "IXVOFEN の更新の結果.txt");

    /// <summary>
    /// 開き直した時に下の欄へ出す、更新の結果の文（無ければ null）。null を入れると消す。
    /// 待った版にまだなっていない時は、入らなかったと出す。
    /// </summary>
    public static string? PendingBanner
    {
        get
        {
            try
            {
                if (!File.Exists(PendingFile)) return null;
                var lines = File.ReadAllLines(PendingFile);
                if (lines.Length < 2) return null;
                return BrilevioUpdate.IsOlder(BrilevioVersion.Current, lines[0])
                    ? "IXVOFEN を新しい版（" + lines[0] + "）にできませんでした。お知らせの［" + LabelFor(NextStep.Install) + "］を、もう一度押してください。"
                    : string.Join("\n", lines.Skip(1));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        set => SavePending("", value);
    }

    /// <summary>控えを書く（version は待つ版・空なら比べない）。text が null なら消す。</summary>
    private static void SavePending(string version, string? text)
    {
        try
        {
            if (text == null) { File.Delete(PendingFile); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
            File.WriteAllText(PendingFile, version + Environment.NewLine + text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("IXVOFEN の更新：結果の控えを書けなかった " + ex.GetType().Name);
        }
    }

    /// <summary>サーバーの版を読む（サーバーが決まっていない・読めない・版の形でない時は null）。</summary>
    private static async Task<string?> ServerVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(5));
            var text = await http.GetStringAsync(SetupPath + SharedUpdate.VersionSuffix, cancellationToken);
            var version = text.Split('\n')[0].Trim().TrimStart('\uFEFF').Trim();
            return BrilevioVersion.IsValid(version) ? version : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>サーバーの版と比べる（サーバーが無い・読めない時は null）。新しい版があれば要点も添える。</summary>
    public static async Task<DesktopUpdateCheck?> CheckAsync(string currentVersion, CancellationToken cancellationToken)
    {
        // A failed read is cached too, so an offline PC asks at most once every 10 minutes.
        if (cache is not { } hit || DateTime.UtcNow - hit.At >= TimeSpan.FromMinutes(10))
        {
            var version = await ServerVersionAsync(cancellationToken);
            var changes = BrilevioUpdate.IsOlder(currentVersion, version) ? await UpdateOneClick.Changes(cancellationToken) : Array.Empty<string>();
            cache = hit = (DateTime.UtcNow, version, changes);
        }
        return hit.Version == null ? null : new DesktopUpdateCheck(currentVersion, hit.Version, hit.Changes);
    }

    /// <summary>新しい版がある時の知らせ（無い・読めなかった時は null）。</summary>
    public static AdminNotice? NoticeFor(DesktopUpdateCheck? check)
    {
        if (check == null || !BrilevioUpdate.IsOlder(check.CurrentVersion, check.ServerVersion)) return null;
        if (Next == NextStep.None) Next = NextStep.Install;
        var why = "押すと、NWSサーバーから新しい版を取って入れ直します（1 分ほど）。IXVOFEN はいったん閉じ、入れ終わると開き直します。今のデータと設定は、そのまま残ります。"
                  + (check.Changes.Count > 0 ? "\n" + UpdateOneClick.ChangesHead + "\n" + string.Join("\n", check.Changes.Select(c => "・" + c)) : "");
        return new AdminNotice(NoticeLevel.Blue, "IXVOFEN の新しい版（" + check.ServerVersion + "）があります", why,
            "IXVOFEN の新しい版", NoticeAction.UpdateSelf, LabelFor(Next));
    }

    /// <summary>
    /// お知らせのボタンを押した時の分（Next に従う）。入れる前に確かめ、やめた時は null。
    /// </summary>
    public static async Task<DesktopUpdateResult?> PressAsync(Window owner, string currentVersion, CancellationToken cancellationToken)
    {
        if (Next == NextStep.Report) return await ReportAsync(cancellationToken);
        // 押した時は控えを使わず、サーバーの版を読み直す。
        var server = await ServerVersionAsync(cancellationToken);
        cache = null;
        if (server == null) return Failed(null, OfflineText);
        if (!BrilevioUpdate.IsOlder(currentVersion, server))
        {
            Next = NextStep.None;
            return new DesktopUpdateResult(DesktopUpdateOutcome.UpToDate, server);
        }
        if (!ConfirmDialog.Show(owner, "IXVOFEN を新しい版にする",
                ["IXVOFEN を新しい版（" + server + "）に入れ替えます（1 分ほど）。", "IXVOFEN はいったん閉じ、入れ終わると自動で開き直します。今のデータと設定は、そのまま残ります。"],
                "開いているプロジェクト管理などは、先に保存して閉じてください。", LabelFor(Next), "やめる"))
            return null;
        var (started, message) = await DownloadAndStartAsync(cancellationToken);
        if (!started) return Failed(server, message ?? NotConfirmedText);
        AppLog.Write("IXVOFEN の更新：" + server + " のセットアップを動かした");
        SavePending(server, "IXVOFEN を新しい版（" + server + "）にしました。");
        return new DesktopUpdateResult(DesktopUpdateOutcome.Installed, server);
    }

    /// <summary>入れられなかった時：次の手を進め、次の様子の知らせに結果を乗せる。</summary>
    private static DesktopUpdateResult Failed(string? version, string detail)
    {
        Next = Next == NextStep.Install ? NextStep.Retry : NextStep.Report;
        DesktopStatus.PendingUpdateResult = "IXVOFEN の新しい版" + (version == null ? "" : "（" + version + "）") + "を入れられなかった：" + detail;
        AppLog.Write("IXVOFEN の更新：入れられなかった " + detail);
        return new DesktopUpdateResult(DesktopUpdateOutcome.Failed, version, detail);
    }

    /// <summary>入れられなかったことを、この PC の様子として NWSサーバーへ送る。</summary>
    private static async Task<DesktopUpdateResult> ReportAsync(CancellationToken cancellationToken)
    {
        Next = NextStep.Install;
        var session = BrilevioLoginWindow.LastCentralSession;
        var sent = false;
        if (!string.IsNullOrEmpty(session?.SessionHandle))
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                sent = await DesktopStatus.Send(DesktopStatus.Body(session.SessionHandle, Environment.MachineName,
                    DesktopStatus.CommonLoginVersion(), DesktopStatus.ProjectManagementVersion(), updateResult: DesktopStatus.PendingUpdateResult));
            }
            catch (Exception ex)
            {
                AppLog.Write("IXVOFEN の更新：知らせる途中で止まった " + ex.GetType().Name);
            }
        }
        if (sent) DesktopStatus.PendingUpdateResult = null;
        return new DesktopUpdateResult(sent ? DesktopUpdateOutcome.Reported : DesktopUpdateOutcome.NotReported, null);
    }

    /// <summary>セットアップを取り、サーバーの SHA-256 と合う時だけ動かす。</summary>
    private static async Task<(bool Started, string? Message)> DownloadAndStartAsync(CancellationToken cancellationToken)
    {
        var problem = DiskWatch.SaveProblem(null);
        if (problem != null) return (false, problem);
        // 毎回 Temp\IXVOFEN-update の下の新しいフォルダーに取る（片付けの対象）。
        var local = Path.Combine(Path.GetTempPath(), IxvofenCleanup.UpdateTempName, Guid.NewGuid().ToString("N"), SetupFile);
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromMinutes(10));
            // The first token is the hash, so both a bare hash and "hash  filename" are read.
            var expected = (await http.GetStringAsync(SetupPath + ".sha256", cancellationToken))
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (expected == null || expected.Length != 64 || !expected.All(Uri.IsHexDigit)) return (false, NotConfirmedText);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            using (var response = await http.GetAsync(SetupPath, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode) return (false, "NWSサーバーから取れませんでした。時間をおいて、もう一度お試しください。");
                await using var file = File.Create(local);
                await response.Content.CopyToAsync(file, cancellationToken);
            }
            if (!SharedUpdate.Matches(local, expected)) return (false, "取ったファイルが正しい版と合いませんでした。");
            using var started = Process.Start(new ProcessStartInfo(local) { UseShellExecute = true, Arguments = SharedUpdate.FromLoginArgument });
            return started != null ? (true, null) : (false, "取ったファイルを動かせませんでした。");
        }
        catch (Win32Exception)
        {
            return (false, "取ったファイルを動かせませんでした。Windows に止められた時は、会社の管理者にご連絡ください。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return (false, OfflineText);
        }
    }

    /// <summary>手順書の置き場（online＝NWSサーバーの道、そうでなければ同梱の docs の中）。</summary>
    public static string ManualPath(bool online)
        => online ? "download/" + ManualFile : Path.Combine(AppContext.BaseDirectory, "docs", ManualFile);

    /// <summary>手順書があるか（サーバーの道は、取れるかを見出しだけで確かめる）。</summary>
    public static async Task<bool> ManualExists(string path, CancellationToken cancellationToken)
    {
        if (Path.IsPathRooted(path)) return File.Exists(path);
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(5));
            using var response = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException or UriFormatException)
        {
            return false;
        }
    }

    /// <summary>手順書を開く（サーバーの道はブラウザーで）。開けない時は false。</summary>
    public static bool OpenManual(string path)
    {
        if (Path.IsPathRooted(path))
        {
            try
            {
                using var started = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                return false;
            }
        }
        try
        {
            return OpenUrl(new Uri(ServerEndpointPolicy.FromEnvironment(), path));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UriFormatException)
        {
            return false;
        }
    }

    /// <summary>ブラウザーで開く。開けない時は false。</summary>
    public static bool OpenUrl(Uri url) => AppInstallPlaces.OpenDownload(url);

    /// <summary>押したあとにボタンの上へ出す文（next は次に押した時にすること）。</summary>
    public static string BannerFor(DesktopUpdateResult result, NextStep next) => result.Outcome switch
    {
        DesktopUpdateOutcome.Installed => "新しい版（" + result.Version + "）を入れています。IXVOFEN はまもなく閉じ、入れ終わると開き直します。",
        DesktopUpdateOutcome.UpToDate => "IXVOFEN は、もう新しい版（" + result.Version + "）です。",
        DesktopUpdateOutcome.Reported => "入れられなかったことを当社へ知らせました。時間をおいて、もう一度［" + LabelFor(next) + "］を押してください。",
        DesktopUpdateOutcome.NotReported => "当社へ知らせられませんでした。お手数ですが、" + DiskReport.SupportMail + " へメールでお知らせください。",
        _ => "新しい版を入れられませんでした。" + result.Detail
             + (next == NextStep.Retry ? "［" + LabelFor(next) + "］を押してください。"
                : next == NextStep.Report ? "［" + LabelFor(next) + "］を押すと、入れられなかったことを当社へ知らせます。" : ""),
    };

    /// <summary>次にすることのボタンの文。</summary>
    public static string LabelFor(NextStep next) => next switch
    {
        NextStep.Install => "今すぐ新しくする",
        NextStep.Retry => "もう一度試す",
        NextStep.Report => "当社へ知らせる",
        _ => "",
    };

    /// <summary>セットアップを動かしたあと、文を読めるだけ待ってから IXVOFEN を閉じる（閉じると Program が引き渡しを消して終える）。</summary>
    public static void CloseSoonForUpdate(Dispatcher dispatcher)
    {
        _ = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Normal, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            var app = Application.Current;
            if (app?.MainWindow is { } main) main.Close();
            else app?.Shutdown();
        }, dispatcher);
    }
}

/// <summary>押した結果。</summary>
public enum DesktopUpdateOutcome { Installed, UpToDate, Failed, Reported, NotReported }

/// <summary>押した結果と、その時の版（読めなかった時は null）・入れられなかった理由。</summary>
public sealed record DesktopUpdateResult(DesktopUpdateOutcome Outcome, string? Version, string? Detail = null);

/// <summary>版の比べ（今の版・サーバーの版・新しくなったことの要点）。</summary>
public sealed record DesktopUpdateCheck(string CurrentVersion, string ServerVersion, IReadOnlyList<string> Changes);
