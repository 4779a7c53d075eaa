namespace LandeRia.Wpf;

/// <summary>
/// POST api/v3/desktop/login の本文（JSON は camelCase）。
/// organizationCode は空でもよい（前回の会社を使う）。firstCode・knownNasUpdatedAt・commonLoginVersion は無ければ null。
/// </summary>
public sealed record DesktopLoginRequest(
    string? OrganizationCode,
    string Identifier,
    string Password,
    string PcName,
    string AppCode,
    string OperationId,
    DeviceFacts Device,
    string? FirstCode,
    string? KnownNasUpdatedAt,
    string? CommonLoginVersion)
{
    /// <summary>
    /// 送ってよい形か。身分とパスワードと PC の名前が空でなく、操作番号が GUID で、
    /// App Code が入口（空）か決まった工具の代号のどれかである時だけ true。
    /// </summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Identifier)
        && !string.IsNullOrEmpty(Password)
        && !string.IsNullOrWhiteSpace(PcName)
        && Guid.TryParse(OperationId, out var operation) && operation != Guid.Empty
        && (AppCode == DesktopLoginContract.EntranceAppCode || DesktopLoginContract.AllowedAppCodes.Contains(AppCode))
        && Device is not null;
}
