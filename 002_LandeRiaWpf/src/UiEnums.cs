namespace LandeRia.Wpf;

/// <summary>
/// Unknown and Limited are kept separate from No.
/// </summary>
public enum AiReach { Yes, No, Unknown, Limited }

public enum AppPermissionFailure { Offline, NotAllowed, NotReady, Refused }

public enum BandButton { None, Guide, ShareTidy, Report, Storage, OpenShare }

public enum DiskLevel { Ok, Orange, Red }

public enum DiskReportResult { Sent, NotSupported, Failed, NoServer }

/// <summary>
/// C stands for the local drive and Share for the shared folder.
/// </summary>
public enum DiskTarget { C, Share }

public enum NoticeAction
{
    /// <summary>
    /// None means a notice has no action button.
    /// </summary>
    None, AppSettings, Backup, AppUsers, TokenUsage, Company, Users,
    ProductPage, DiskSpace, ImportUpdate, Devices, UpdateSelf,
}

/// <summary>
/// These are listed from most to least urgent.
/// </summary>
public enum NoticeLevel { Red, Orange, Blue }

public enum SetupStep { Folder, Employees, Ready }

/// <summary>
/// Warn is a caution (for example a contract that ends within 7 days); only Bad raises a notice.
/// </summary>
public enum StatusColor { Ok, Unknown, Bad, Warn }
