namespace AltaRo;

/// <summary>
/// Where the suite keeps its files on this PC: the local IXVOFEN folder, the data storage root the
/// user chose (remembered in one file) and the common-login folder under it.
/// </summary>
public static class BrilevioPaths
{
    /// <summary>IXVOFEN_TEST_LOCAL, when set, stands in for the local application data folder.</summary>
    private static string LocalRoot => Path.Combine(
        Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL") is { Length: > 0 } test
            ? test
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXVOFEN");

    /// <summary>The file that remembers the chosen data storage root.</summary>
    public static string ChosenRootFile =>
        Path.Combine(Path.GetDirectoryName(LocalRoot)!, "IXVOFEN_データ保存領域", "選んだ場所.txt");

    /// <summary>The chosen data storage root, or null while none is chosen.</summary>
    public static string? ChosenRoot =>
        File.Exists(ChosenRootFile) && File.ReadAllText(ChosenRootFile).Trim() is { Length: > 0 } root ? root : null;

    public static void SetChosenRoot(string root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ChosenRootFile)!);
        File.WriteAllText(ChosenRootFile, root.Trim());
    }

    /// <summary>The common login's folder (landeria.db): under the chosen root, else on this PC.</summary>
    public static string AuthFolder => Path.Combine(ChosenRoot ?? LocalRoot, FolderNameOf("共通ログイン"));

    public static string UserDataFolder(string appName) => Path.Combine(LocalRoot, FolderNameOf(appName));

    /// <summary>The numbered folder name of an app, such as A01_共通ログイン; other names stay as they are.</summary>
    public static string FolderNameOf(string appName) => appName switch
    {
        "共通ログイン" => "A01_共通ログイン",
        "エラー" => "A03_エラー",
        "AIメール" => "A09_AIメール",
        _ => appName
    };
}
