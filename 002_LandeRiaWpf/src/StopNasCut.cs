/*
 * Makes one decision on dropping a NAS connection that has no drive letter before an update, logs
 * the outcome in Japanese, and keeps it in LastResult. Decide holds all the checks and returns at
 * the first one that settles the case. RunOnce only adds the logging and the recording.
 */
namespace LandeRia.Wpf;

/// <summary>アップデートの前に、NAS のドライブ文字の無いつなぎを切る。</summary>
public static class StopNasCut
{
    /// <summary>切った結果。</summary>
    public enum Result
    {
        /// <summary>つなぎを切った。</summary>
        Cut,
        /// <summary>つなぎは無かった。</summary>
        NotConnected,
        /// <summary>資格が IXVOFEN の物ではない。</summary>
        NotIxvofen,
        /// <summary>保存領域が決まっていない。</summary>
        NoFolder,
        /// <summary>管理者の PC。</summary>
        Admin,
        /// <summary>切れなかった。</summary>
        Refused,
    }

    /// <summary>一度だけ判断して切り、結果を記録する。</summary>
    public static Result RunOnce(bool isAdmin, string? folder)
    {
        Result outcome = Decide(isAdmin, folder);

        // The discard arm covers NoFolder, the only value without its own arm.
        string detail = outcome switch
        {
            Result.Cut        => "アップデートの停止：NAS のドライブ文字の無いつなぎ（IXVOFEN の物）を切った",
            Result.Refused    => "アップデートの停止：NAS のつなぎを切れなかった（開いているファイルがある等＝1 分後にもう一度）",
            Result.NotConnected => "アップデートの停止：NAS のドライブ文字の無いつなぎは無かった",
            Result.NotIxvofen   => "アップデートの停止：NAS の資格が IXVOFEN の物ではないので、つなぎは切らない",
            Result.Admin      => "アップデートの停止：管理者の PC なので NAS のつなぎは切らない",
            _                 => "アップデートの停止：会社の保存領域が決まっていないので NAS のつなぎは切らない",
        };
        AppLog.Write(detail);

        // LastResult stays null until RunOnce has run at least once.
        LastResult = outcome;

        return outcome;
    }

    public static Result? LastResult { get; private set; }

    /// <summary>
    /// Checks run in this order, and only a non-admin PC with a known root and server, held by
    /// Ixvofen or Delivered and currently connected, is disconnected.
    /// </summary>
    public static Result Decide(bool isAdmin, string? folder)
    {
        if (isAdmin) return Result.Admin;

        string? root = ShareCredentials.RootOf(folder);
        // The server is looked up only when a non-empty root was found, so a missing root never
        // reaches ServerOf.
        string? server = root is null || root.Length == 0 ? null : ShareCredentials.ServerOf(folder);

        if (root is null || root.Length == 0 || server is null || server.Length == 0) return Result.NoFolder;
        // Any holder other than Ixvofen or Delivered counts as NotIxvofen, including any holder
        // value not named here.
        if (ShareCredentials.HolderOf(server) is not (ShareCredentials.Holder.Ixvofen or ShareCredentials.Holder.Delivered)) return Result.NotIxvofen;
        if (!ShareCredentials.Connected(server)) return Result.NotConnected;
        // A false from Disconnect becomes Refused, and the log text for Refused suggests trying
        // again later.
        return ShareCredentials.Disconnect(root) ? Result.Cut : Result.Refused;
    }
}
