namespace LandeRia.Wpf;

/// <summary>
/// ローカルアプリの登録簿の一行。
/// </summary>
public sealed record AppManifestEntry(
    string AppId,
    string ExecutableRelativePath,
    string Sha256,
    int MinimumContractVersion,
    string CapabilityMarker);

/// <summary>アプリの起動を試してよいかを決める。</summary>
public static class AppLaunchGate
{
    /// <summary>起動を試してよいか。</summary>
    /// <remarks>
    /// ローカルの契約があり、サーバーの情報があるときはそれも起動を許していることが条件。
    /// </remarks>
    public static bool CanAttempt(bool localEntitled, CentralSessionContext? central, string appId, DateTimeOffset now)
        => localEntitled && (central?.CanLaunch(appId, now) ?? true);
}
