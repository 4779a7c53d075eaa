/*
 * Builds the admin notice that offers to import a newer project-management version into the
 * company share. CheckAsync requires a company folder and gets the server version from a 10-minute
 * cache or from ServerVersion. It compares that version with the version already in the share, or
 * with the local version when the share has none, and returns a blue notice with the import action
 * only when an import would help. Separately, an interlocked flag lets one import run at a time:
 * TryBeginImport claims it and EndImport releases it.
 */
using System.IO;
using System.Net.Http;

namespace LandeRia.Wpf;

/// <summary>
/// プロジェクト管理の新しい版があるか（管理者への知らせ）。
/// 共有フォルダに取り込んだ版とサーバーの最新の版を比べ、追いついていなければ『取り込む』を出す。
/// 何も取り込んでいない時は、手元の版がサーバーの版より古い時だけ出す。
/// </summary>
public static class UpdateNotice
{
    /// <summary>『取り込む』の押しボタンの文。</summary>
    public const string ActionLabel = "新しい版を取り込む";

    /// <summary>サーバーの版の控え（10 分）。</summary>
    private static (DateTime At, string? Version)? cache;

    // 取り込みを同時に二つ動かさないための印。
    private static int 取り込み中;

    /// <summary>取り込みを一つだけ始める。動いている間は false。</summary>
    public static bool TryBeginImport() => Interlocked.CompareExchange(ref 取り込み中, 1, 0) == 0;

    /// <summary>取り込みの終わり（成功でも失敗でも必ず呼ぶ）。</summary>
    public static void EndImport() => Interlocked.Exchange(ref 取り込み中, 0);

    /// <summary>取り込みが動いているか。</summary>
    public static bool Importing => Volatile.Read(in 取り込み中) == 1;

    /// <summary>サーバーの版の控えを捨てる。</summary>
    public static void Forget() => cache = null;

    /// <summary>サーバーの最新の版の確認先（既定＝SharedUpdate.ServerVersionAsync・差し替え可）。</summary>
    public static Func<CancellationToken, Task<string?>> ServerVersion { get; set; } = SharedUpdate.ServerVersionAsync;

    /// <summary>取り込み（既定＝SharedUpdate.ImportToShareAsync・差し替え可）。</summary>
    public static Func<CentralSessionContext, CancellationToken, Task<(bool Succeeded, string Detail)>> Import { get; set; } = SharedUpdate.ImportToShareAsync;

    /// <summary>手元の版（既定＝DesktopStatus.ProjectManagementVersion・差し替え可）。</summary>
    public static Func<string?> LocalVersion { get; set; } = DesktopStatus.ProjectManagementVersion;

    /// <summary>サーバーの版が取り込んだ版より新しいか（取り込んだ版がなければ、サーバーの版が正しければ新しいと読む）。</summary>
    public static bool IsNewer(string? serverVersion, string? shareVersion)
        => AltaRo.BrilevioVersion.IsValid(serverVersion) && (shareVersion == null || AltaRo.BrilevioUpdate.IsOlder(shareVersion, serverVersion));

    /// <summary>知らせを一つ造る（会社がない・サーバーに聞けない・取り込んだ版が追いついている・手元が新しい時は null）。</summary>
    public static async Task<AdminNotice?> CheckAsync(string? companyFolder)
    {
        if (string.IsNullOrWhiteSpace(companyFolder))
        {
            return null;
        }
        string? server;
        // Cached at t, a check at t plus 9 minutes reuses the value, and one at t plus 10 minutes
        // asks the server again.
        if (cache is { } hit && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(10))
        {
            server = hit.Version;
        }
        else
        {
            try
            {
                // Exceptions other than the three filtered ones propagate to the caller.
                server = await ServerVersion(CancellationToken.None);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
            {
                server = null;
            }
            cache = (DateTime.UtcNow, server);
        }
        // An unknown or invalid server version never produces a notice.
        if (!AltaRo.BrilevioVersion.IsValid(server))
        {
            return null;
        }
        var share = SharedUpdate.ShareVersion(companyFolder);
        if (!IsNewer(server, share))
        {
            return null;
        }
        // 取り込んだ版がなく、手元の版がサーバーの版より古くない時は出さない。
        if (share == null)
        {
            // With an empty share, the notice shows only when the local version is empty or older
            // than the server's.
            var own = LocalVersion();
            if (!string.IsNullOrEmpty(own) && !AltaRo.BrilevioUpdate.IsOlder(own, server!))
            {
                return null;
            }
        }
        return new AdminNotice(
            NoticeLevel.Blue,
            "プロジェクト管理の新しい版（" + server + "）があります",
            "取り込むと、社員が次にプロジェクト管理を開いた時に、新しい版に入れ替わります。",
            "新しい版",
            NoticeAction.ImportUpdate,
            ActionLabel);
    }
}
