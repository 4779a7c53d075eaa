namespace LandeRia.Wpf;

/// <summary>
/// 覚えたスキルの一覧（AppPermissionClient.LoadSkillsAsync が返す形）。
/// </summary>
public sealed record SkillPage(
    bool Enabled,
    IReadOnlyList<SkillItem> Items,
    int CompanyCount,
    int PersonalMax);

/// <summary>
/// 覚えたスキル 1 件（認めた時刻は手元の時刻）。
/// </summary>
public sealed record SkillItem(
    Guid Id,
    string Scope,
    string Text,
    string ApprovedBy,
    DateTime ApprovedAtLocal,
    int UsedCount);
