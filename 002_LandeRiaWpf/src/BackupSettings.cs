namespace LandeRia.Wpf;

/// <summary>
/// アプリのバックアップの設定（AppPermissionClient.LoadBackupAsync が返す形。最後に取った時刻は手元の時刻）。
/// </summary>
public sealed record BackupSettings(
    bool Enabled,
    IReadOnlyList<BackupSlot> Slots,
    string? Destination,
    DateTime? LastRunLocal,
    string? LastRunResult);

/// <summary>
/// バックアップを取る枠 1 つ：曜日（月=0 … 日=6）と時（0–23）。サーバーとは {day, hour} でやり取りする。
/// </summary>
public sealed record BackupSlot(int Day, int Hour);
