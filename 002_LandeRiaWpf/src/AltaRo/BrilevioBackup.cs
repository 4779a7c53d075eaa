namespace AltaRo;

/// <summary>
/// The backups under one backup folder: every sub-folder is one generation.
/// </summary>
public static class BrilevioBackup
{
    /// <summary>
    /// The names of the generation folders directly under <paramref name="backupRoot"/>, newest
    /// first (by last write time, then by name). A missing or unreadable folder gives none.
    /// </summary>
    public static IEnumerable<string> Generations(string backupRoot)
    {
        try
        {
            if (!Directory.Exists(backupRoot)) return [];
            return new DirectoryInfo(backupRoot).GetDirectories()
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .ThenByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => d.Name)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }
}
