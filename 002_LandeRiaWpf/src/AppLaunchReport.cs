/*
 * Keeps one pending launch message in a static slot; Take returns it and empties the slot, so each
 * stored message is read at most once.
 */
namespace LandeRia.Wpf;

/// <summary>
/// アプリを開いた結果の知らせ文を一つ控えておき、次に見る所で一度だけ取り出す
/// </summary>
public static class AppLaunchReport
{
    public const string Updating = "新しい版を入れています。「入れました」の知らせが出てから、もう一度［プロジェクト管理を開く］を押してください。";

    public static string? Last { get; set; }

    /// <summary>控えた文を取り出して消す</summary>
    public static string? Take()
    {
        string? s = Last;
        Last = null;
        return s;
    }

    public static string Opened(string label) =>
        label + "を開きました。窓が出るまで少しかかることがあります。";
}
