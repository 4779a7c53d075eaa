namespace LandeRia.Wpf;

/// <summary>
/// 「前にログインした人」＝最後に共通ログインした人の email を、この PC の置き場に 1 行で控える。
/// </summary>
public static class LastLoginEmail
{
    public const string FileName = "前にログインした人.txt";

    /// <summary>控えた email を読む（無い・読めない・email らしくない時は null）</summary>
    public static string? Read()
    {
        try
        {
            string p = Path.Combine(Folder(), FileName);
            if (!File.Exists(p)) return null;
            string s = File.ReadAllText(p).Trim();
            // Files that are empty, 256 characters or longer, lack an @ or span lines are treated
            // as no saved address.
            return s.Length > 0 && s.Length < 256 && s.Contains('@') && !s.Contains('\n') ? s : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string email)
    {
        // A null email is treated as empty and rejected, so nothing is written.
        string s = (email ?? "").Trim();
        if (s.Length == 0 || !s.Contains('@') || s.Contains('\n')) return;   // email でない物は書かない＝前の控えを残す
        try { Directory.CreateDirectory(Folder()); File.WriteAllText(Path.Combine(Folder(), FileName), s); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Write("前にログインした人：書けなかった " + ex.GetType().Name); }
    }

    /// <summary>
    /// Folder can be replaced so the file goes elsewhere; by default it goes under Root()/IXVOFEN.
    /// </summary>
    public static Func<string> Folder { get; set; } =
        () => Path.Combine(LocalUserData.Root(), "IXVOFEN");
}
