namespace LandeRia.Wpf;

/// <summary>
/// 初回コードを出した結果。コードそのもの（PlainCode）は、出したこの時だけ手元にある。
/// </summary>
public sealed record IssuedFirstCode(
    bool Issued,
    string Result,
    string Message,
    string? CodeId)
{
    /// <summary>相手に伝える初回コード（サーバーが返さなければ空）。</summary>
    public string PlainCode { get; init; } = "";
}
