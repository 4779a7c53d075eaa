namespace LandeRia.Wpf;

/// <summary>
/// 会社設定の 1 ページ分（GET api/v3/admin/company/settings の返事）。
/// </summary>
public sealed record CompanySettingsPage(
    CompanySettings Settings,
    IReadOnlyList<CompanyNetwork> Networks,
    IReadOnlyList<CompanyPersonalPcUser> PersonalPcUsers,
    IReadOnlyList<CompanyFirstCode> FirstCodes,
    bool WindowOpen);

/// <summary>個人の PC を使ってよい社員 1 人。</summary>
public sealed record CompanyPersonalPcUser(string Email);

/// <summary>発行した初回コード 1 件（State は Active / Used / Revoked / Expired、期限は UTC の文字）。</summary>
public sealed record CompanyFirstCode(
    string CodeId,
    string GivenTo,
    string State,
    string ExpiresAtUtc);
