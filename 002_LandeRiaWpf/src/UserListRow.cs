/*
 * Holds one display row of the user list. From builds it from a stored user, an optional
 * registration notification and an optional profile. It turns the role into 管理者 or 利用者, the status
 * and last login into text, and a missing notification into a null id with state 対象外. The computed
 * properties give the sort keys and the shown labels.
 */
namespace LandeRia.Wpf;

/// <summary>ユーザー一覧の一行。セルの翻訳はここで行う。</summary>
public sealed record UserListRow(
    int Id,
    string UserName,
    string DisplayName,
    string RoleText,
    string StatusText,
    string? LastLoginText,
    Guid? NotificationId,
    string NotificationState,
    string InviteSentText = "—",
    string ConnectionText = "—",
    string PositionTitle = "—")
{
    /// <summary>
    /// Which of the display name and the user name is shown is decided by
    /// BrilevioUserDetailWindow.ShownName.
    /// </summary>
    public string ShownName => BrilevioUserDetailWindow.ShownName(DisplayName, UserName);

    /// <summary>
    /// Gives the shown name followed by the status in full-width parentheses.
    /// </summary>
    public override string ToString() => ShownName + "（" + StatusText + "）";

    /// 管理者を上に。同じなら登録の古い順
    public int RoleRank => RoleText == "管理者" ? 0 : 1;

    /// <summary>
    /// Rows with Id 0 or below, such as server-only users, get int.MaxValue and sort after every
    /// registered user. Id 5, for example, sorts at 5.
    /// </summary>
    public int RegisteredOrder => Id <= 0 ? int.MaxValue : Id;

    /// 社員番号＝この PC の台帳の番号。NWSサーバーにだけいる行（Id 0）は「—」
    public string EmployeeCode => Id > 0 ? Id.ToString() : "—";

    // 役職（PositionTitle）は台帳のプロフィールの役職。所属部門・席・打合せ開始・最終条件の確定は台帳に無いので、
    // 一覧の欄の FallbackValue の「—」が出る。

    /// 登録メールの状態（NotificationState）を画面の言葉に。登録メールが無ければ「対象外」のまま
    public string RoleLabel => NotificationState switch
    {
        nameof(Storage.UserRegistrationNotificationState.Pending) => "まだ送っていない",
        nameof(Storage.UserRegistrationNotificationState.Sending) => "送っている途中",
        nameof(Storage.UserRegistrationNotificationState.Sent) => "送った",
        nameof(Storage.UserRegistrationNotificationState.Failed) => "送れなかった",
        _ => NotificationState,
    };

    /// NWSサーバーから見た、この社員のつながり（DesktopStatus.WithConnections が入れる）
    public string IdentityStatus => ConnectionText;

    /// <summary>
    /// Without a notification the id stays null and the state reads "対象外". The invite and
    /// connection cells keep their "—" defaults, and so does 役職 when the profile has none.
    /// </summary>
    public static UserListRow From(
        Storage.StoredUser user,
        DateTime now,
        Storage.UserRegistrationNotificationView? notification = null,
        Storage.UserProfile? profile = null)
        => new(
            user.Id,
            user.UserName,
            user.DisplayName,
            user.Role == UserRole.Admin ? "管理者" : "利用者",
            user.StatusTextAt(now),
            LocalTimeText(user.LastLoginAt),
            notification?.NotificationId,
            notification?.State.ToString() ?? "対象外",
            PositionTitle: profile is { Title.Length: > 0 } p ? p.Title : "—");

    /// 一覧へ書く日時。DBは協定時刻（UTC）で持つので、見え方へ変えるのはここだけ。無い時は「—」
    public static string? LocalTimeText(DateTime? at)
        => at is not { } t ? "—"
            : DateTime.SpecifyKind(t, t.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc)
                      .ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
