namespace LandeRia.Wpf;

/// <summary>
/// 利用側がこの PC に保存する物の置き場の根＝アプリケーション データ・ローカル
/// </summary>
public static class LocalUserData
{
    /// <summary>
    /// 環境変数 IXVOFEN_TEST_LOCAL が空でなければそれを、無ければアプリケーション データ・ローカルを返す
    /// </summary>
    public static string Root()
        => Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL") is { Length: > 0 } testRoot
            ? testRoot
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// この PC の中の置き場を表す短い名前（置き場を選ぶ部品の名札「RADIO-CODE-…」に付ける）。
    /// </summary>
    public static string LocalCode => "local";
}
