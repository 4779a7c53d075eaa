using System.Windows;

namespace LandeRia.Wpf;

/// <summary>
/// データの保存領域が決まるまで、管理者トップのほかの操作を止める門。
/// </summary>
public static class CompanyFolderGate
{
    /// <summary>
    /// 今のデータの保存領域（会社ログイン中はログインの返事が決めた場所、そうでなければこの PC で選んだ場所）。
    /// 決まっていなければ null。
    /// </summary>
    public static string? CurrentFolder() => DiskWatch.ShareRoot() is { Length: > 0 } folder ? folder : null;

    /// <summary>
    /// 開発・試験の PC か（環境変数 IXVOFEN_TEST_LOCAL が空でない）。その時は保存領域が無くても先へ進める。
    /// </summary>
    public static bool IsDeveloperPc() => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL"));

    /// <summary>保存領域がまだ決まっていない時の知らせ。決まっている（か開発の PC の）時は null。</summary>
    public static AdminNotice? NoticeNow() =>
        CurrentFolder() is not null || IsDeveloperPc()
            ? null
            : new AdminNotice(NoticeLevel.Red,
                "IXVOFEN のデータを保管する場所が決まっていません",
                SetupStages.FolderFirst + "。決めて保存するまで、社員の登録やアプリは使えません。",
                "データの保存領域が未設定",
                NoticeAction.Company, "IXVOFEN 設定を開く");

    /// <summary>止めた理由を、持ち主の窓の上に出す。</summary>
    public static void Notify(Window owner, string message) =>
        BrilevioDialog.Show(owner, message, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Information);
}
