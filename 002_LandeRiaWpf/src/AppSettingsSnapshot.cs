namespace LandeRia.Wpf;

/// <summary>
/// アプリ管理の状態一式（AppAdminStatus の各ランプと、使う社員の数・NWSサーバーにつながったか）。
/// お知らせ（AdminNotices.From）と導入の手順（OnboardingFlow.AutoDone）が読む。
/// </summary>
public sealed record AppSettingsSnapshot(
    StatusItem Health,
    StatusItem Contract,
    StatusItem Backup,
    StatusItem Token,
    StatusItem? WithoutAnyApp,
    int UserCount,
    bool Online);
