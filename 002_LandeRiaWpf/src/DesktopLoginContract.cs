/*
 * Holds the desktop login endpoint path and a fixed mapping between app codes and manifest app
 * ids, with lookups in both directions.
 */
namespace LandeRia.Wpf;

/// <summary>Desktop専用ログイン契約。サーバ列挙値ではなくクライアント契約値。</summary>
public static class DesktopLoginContract
{
    public const string Path = "api/v3/desktop/login";
    public const string EntranceAppCode = "";
    public static string? ManifestAppId(string appCode) => ManifestAppIdByAppCode.TryGetValue(appCode, out var v) ? v : null;
    /// <summary>
    /// This is a linear search. When no value matches, the default pair has a null key and the
    /// method returns an empty string.
    /// </summary>
    public static string AppCodeOf(string manifestAppId) =>
        ManifestAppIdByAppCode.FirstOrDefault(x => x.Value == manifestAppId).Key ?? "";

    public static readonly IReadOnlyDictionary<string, string> ManifestAppIdByAppCode = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["project-management"] = "brilevio.progressboard",
        ["partner-management"] = "brilevio.partnerboard",
        ["customer-mail-ai"] = "brilevio.customer-mail-ai",
        ["pc-diagnostic"] = "brilevio.pc-diagnostic",
    };
    /// <summary>
    /// Built from the dictionary during type initialisation, which relies on the dictionary field
    /// being declared, and so initialised, first.
    /// </summary>
    public static readonly HashSet<string> AllowedAppCodes = new(ManifestAppIdByAppCode.Keys, StringComparer.Ordinal);
}
