namespace AltaRo;

/// <summary>
/// The folder settings of project management (フォルダ設定.json in its folder on the data storage
/// root). Only the backup folder is read here.
/// </summary>
public sealed class BrilevioFolders
{
    /// <summary>Where project management puts its backups; null or empty when not set.</summary>
    public string? BackupFolder { get; set; }
}
