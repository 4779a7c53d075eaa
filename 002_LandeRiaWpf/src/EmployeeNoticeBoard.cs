namespace LandeRia.Wpf;

/// <summary>
/// 社員へのお知らせの掲示板。NWSサーバーがセッションの問い合わせ（SessionGate）で返した知らせを、次の返事まで持つ。
/// </summary>
public static class EmployeeNoticeBoard
{
    private static IReadOnlyList<(string Kind, string Text)> server = Array.Empty<(string, string)>();

    /// <summary>サーバーからの知らせ（種類と文）。まだ無ければ空。</summary>
    public static IReadOnlyList<(string Kind, string Text)> Server => Volatile.Read(ref server);

    /// <summary>サーバーからの知らせを入れ替える（写しを持つ）。</summary>
    public static void SetServer(IReadOnlyList<(string Kind, string Text)> notices) =>
        Volatile.Write(ref server, notices.ToArray());
}
