namespace LandeRia.Wpf;

/// <summary>公司選單的一列：交易代碼＋公司名稱。顯示照搬站台字串（標籤不翻譯）；
/// 拿來再登入的是 OrganizationCode，不是顯示的縮寫。</summary>
public sealed record CompanyChoice(string OrganizationCode, string Name)
{
    /// <summary>
    /// Name is already backfilled from the code when blank.
    /// </summary>
    public override string ToString() => Name;   // ComboBox 顯示用，免一個 converter
}
