/*
 * Shows an administrator the company's employees by merging the local SQLite user store with the
 * server's employee list, and lets the administrator add, edit, stop or re-enable, unlock, delete
 * and bring back employees, resend invites and send registration mail. The constructor checks the
 * role first; a non-admin gets a message and the window closes, leaving every store field null. A
 * full reload runs ReloadAllAsync, then ReloadAllCoreAsync, which fills rows from the local store,
 * then MergeServerAsync, which replaces them with the merged list. Changes to one employee go
 * through RefreshOneAsync, which falls back to a full reload when it cannot check that employee.
 * The sets serverEmails and lockedEmails and the list serverUsers are refreshed by those reads and
 * feed UpdateButtons and the static rule helpers. The chosen sort column is remembered in a small
 * text file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf.Controls;

namespace LandeRia.Wpf;

public partial class BrilevioUsersWindow : Window
{
    /// <summary>
    /// Several of these texts are also status or role values that rows are compared against
    /// (ServerStoppedStatus, ServerOnlyStatus, InviteExpiredStatus, LockedStatus, AdminRoleText),
    /// so editing their wording changes which rows match those checks, not only what the user
    /// reads.
    /// </summary>
    public const string DeleteTitle = "社員を消す";
    public const string DeleteYes = "消す（バックアップを取ってから）";
    public const string DeleteRed = "消すと、この社員はすぐに IXVOFEN もプロジェクト管理も使えなくなります。";
    public const string DeleteCanRestore = "消す前にバックアップを取ります。あとで［消した社員を戻す］から戻せます。";
    public const string RestoreTitle = "消した社員を戻す";
    public const string NoDeletedText = "消した社員は、いません。";
    public const bool EmployeeDeleteShown = true;
    public const string PcNotRestoredText = "この社員の PC の登録は戻りません。この社員が次にログインする時に、もう一度 PC の登録が要ります。初回コードは、［社員の詳細］の［再出力］ボタンで出せます。";
    public const string LocalBackupFailedText = "この PC にバックアップを書けなかったので、何も消していません。この PC の空きと、IXVOFEN のフォルダーに書けるかを確かめてから、もう一度お試しください。";
    public const string RestorePickText = "戻す社員を選んで［戻す］を押してください。";
    /// <summary>
    /// Marks the heading TextBlock of the restore window so AfterRestored can find it again by
    /// walking the logical tree, because that window is built in code and has no named elements.
    /// </summary>
    private const string RestoreHeadTag = "restore-head";
    public const string ServerReadFailedNote = "（NWSサーバーから社員の一覧を読めませんでした。つながっている時に、もう一度管理者トップを開いてください。）";
    public const string LockedStatus = "ロック中（［ロックを外す］で戻せます）";
    public const string ResendTitle = "案内を送り直す";
    public const string ServerOnlyStatus = "登録が途中で止まっています";
    public const string LocalOnlySuffix = "（この PC だけに登録・NWSサーバーには登録されていません）";
    public const string ServerStoppedStatus = "止めている";
    /// <summary>
    /// Not a property of UserListRow: ReadSort accepts it as a special value, and SortFor expands
    /// it into role rank, registration order and email.
    /// </summary>
    public const string DefaultSortMember = "登録した順";
    /// <summary>
    /// MergeWithServer sets this status when an invite was sent more than InviteLifetime ago and
    /// the employee still has not chosen a password.
    /// </summary>
    public const string InviteExpiredStatus = "未登録！（案内の期限が切れました）";
    public const string AdminRoleText = "管理者";

    /// <summary>
    /// These stay null when the logged-in role may not open the window, because the constructor
    /// returns before creating them; methods that use them check for null first.
    /// </summary>
    private readonly AuthDatabase? database;
    private readonly UserRepository? users;
    private readonly UserProfileRepository? profiles;
    /// <summary>
    /// Defaults to 0, and OpenAdd refuses to open the add window unless this value is positive.
    /// </summary>
    private readonly int loggedInUserId;
    private readonly UserRegistrationNotificationService? registrationNotifications;
    /// <summary>
    /// Increased on every full reload; RefreshOneAsync remembers it before its server call and
    /// drops its own result when a newer full reload has started meanwhile.
    /// </summary>
    private int listGen;
    /// <summary>
    /// Static, so local display names are pushed to the server at most once per process, even
    /// across several windows.
    /// </summary>
    private static bool namesSent;
    /// <summary>
    /// Null when the server's lock list could not be read; CanUnlock then allows unlocking for any
    /// employee who is on the server.
    /// </summary>
    private HashSet<string>? lockedEmails;

    public bool IsAuthorized { get; }
    /// <summary>
    /// The last employee list read from the server; the delete dialog uses it to say whether the
    /// employee uses project management.
    /// </summary>
    private IReadOnlyList<AppUserPermissions> serverUsers = Array.Empty<AppUserPermissions>();
    private readonly LoginPolicy policy = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<UserListRow> rows = new();
    private readonly SingleFlight reloadOnce = new();
    /// <summary>
    /// Lower-cased, trimmed emails of active and stopped employees on the server; deleting,
    /// resending invites, toggling through the server and unlocking on the server all depend on
    /// membership here.
    /// </summary>
    private HashSet<string> serverEmails = new();

    /// <summary>
    /// Maps a lower-cased email to the operation id of a delete whose outcome stayed unknown
    /// because the server could not be reached. A retry reuses that id, so the server can match it
    /// to the earlier request. It is static and concurrent, so every window shares it.
    /// </summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> UnknownDeleteOperations =
        new(StringComparer.Ordinal);

    public BrilevioUsersWindow(
        string dataFolder,
        UserRole loggedInRole,
        int loggedInUserId = 0)
    {
        this.loggedInUserId = loggedInUserId;
        InitializeComponent();

        // AdminFrame.Apply adds the shared admin frame, including the AI chat that SendToAiChat
        // looks for.
        AdminFrame.Apply(this);
        // The list's own AI buttons raise these events, and the window handles them itself; edit
        // windows are wired the same way in Joined.
        AiChatSendRequested += (_, text) => SendToAiChat(text);
        AiWorkspaceOpenRequested += (_, name) => OpenWorkspace(name);

        IsAuthorized = CanOpen(loggedInRole);
        UsersGrid.ItemsSource = rows;

        // The handler only records the choice and does not cancel the event, so the grid still
        // sorts itself. The direction is the one the grid is about to switch to: ascending becomes
        // descending, while none or descending becomes ascending.
        UsersGrid.Sorting += (_, e) =>
        {
            var direction = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
                ? System.ComponentModel.ListSortDirection.Descending
                : System.ComponentModel.ListSortDirection.Ascending;
            // Columns without a SortMemberPath cannot be restored by ReadSort, so they are not
            // saved.
            if (!string.IsNullOrEmpty(e.Column.SortMemberPath))
            {
                SaveSort(e.Column.SortMemberPath, direction);
            }
        };
        // The saved sort is applied before any rows are loaded, so the first filled list already
        // appears in that order.
        ApplySavedSort();

        // A non-admin sees the warning only after the window has rendered, then the window closes;
        // the return leaves the database, repositories and notification service unset.
        if (!IsAuthorized)
        {
            ContentRendered += (_, _) =>
            {
                BrilevioDialog.Show(this,
                    "権限がありません",
                    "社員一覧・新規登録",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None);
                Close();
            };
            return;
        }

        // The SQLite file lives in the given data folder; Initialize runs before any repository
        // uses the database.
        database = new AuthDatabase(dataFolder, "landeria.db");
        database.Initialize();
        users = new UserRepository(database);
        profiles = new UserProfileRepository(database);
        registrationNotifications = new UserRegistrationNotificationService(
            database, new SmtpUserRegistrationNotificationProvider(), new EnvironmentSmtpCredentialResolver());

        // Starts the first full reload without waiting for it; the grid fills from the local store
        // first and from the server afterwards.
        RefreshUsers();
    }

    /// <summary>
    /// Settable, so the sort memory can be pointed at another file; ReadSort and SaveSort both read
    /// this property every time.
    /// </summary>
    public static string SortFile { get; set; } =
        System.IO.Path.Combine(LocalUserData.Root(), "IXVOFEN", "画面の覚え", "社員一覧の並び.txt");

    /// <summary>
    /// Example: an invite sent at 09:00 UTC counts as expired from 09:00 UTC three days later, if
    /// the employee still has not chosen a password.
    /// </summary>
    public static readonly TimeSpan InviteLifetime = TimeSpan.FromHours(72);

    /// <summary>
    /// Three results: false when there is no configured client or no current server connection,
    /// null when the server read fails, and otherwise whether someone other than the current admin
    /// exists. Being a settable delegate, the check can be replaced.
    /// </summary>
    public static Func<System.Threading.CancellationToken, Task<bool?>> ReadServerEmployeesExist { get; set; } =
        async cancel =>
        {
            if (AppPermissionClient.FromEnvironment() is not { } client || ServerHttp.CurrentHandle() is null)
            {
                return false;
            }

            var result = await client.LoadAsync("project-management", cancel);
            if (!result.Succeeded || result.Value is null)
            {
                return null;
            }

            return OnboardingFlow.OthersExist(
                result.Value.Users.Select(u => (u.Email, BrilevioAppUsersWindow.IsAdminRole(u.Role))),
                BrilevioAdminBar.CurrentEmail);
        };

    /// <summary>
    /// Null until RefreshServerEmployeesExistAsync has run once; after that, true when the read
    /// failed or timed out.
    /// </summary>
    public static bool? LastServerReadFailed { get; private set; }

    public bool OthersShown { get; private set; }

    /// <summary>
    /// RefreshServerEmployeesExistAsync only ever sets this to true, while MergeServerAsync sets it
    /// to whatever the full server list shows.
    /// </summary>
    public static bool ServerEmployeesExist { get; set; }

    public static bool CanOpen(UserRole role)
    {
        return role == UserRole.Admin;
    }

    /// <summary>
    /// True only when the change would disable or demote an enabled admin while at most one enabled
    /// admin exists, counting the target itself. Example: with two enabled admins the count is 2
    /// and the change is allowed; with one it is refused. When newRole is null or Admin and enabled
    /// is not false, the result is always false.
    /// </summary>
    public static bool WouldRemoveLastEnabledAdmin(
        IEnumerable<LandeRia.Storage.StoredUser> all,
        LandeRia.Storage.StoredUser target,
        UserRole? newRole = null,
        bool? enabled = null)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(target);
        if (target.IsEnabled && target.Role == UserRole.Admin
            && (enabled == false || (newRole is not null && newRole != UserRole.Admin)))
        {
            return all.Count(u => u.IsEnabled && u.Role == UserRole.Admin) <= 1;
        }

        return false;
    }

    /// <summary>
    /// Rows built only from the server carry Id 0 (see MergeCore); the rest are looked up in the
    /// local store by their Id on every read.
    /// </summary>
    private LandeRia.Storage.StoredUser? SelectedUser =>
        UsersGrid.SelectedItem is UserListRow row ? users?.FindById(row.Id) : null;

    /// <summary>
    /// Starts the reload without awaiting it, so callers continue at once while rows fill in later.
    /// </summary>
    private void RefreshUsers(int? selectId = null)
    {
        ReloadAllAsync(selectId);
    }

    private void ShowOthers()
    {
        // Each row's UserName is treated as an email, and a row counts as an admin when its role
        // text equals AdminRoleText.
        OthersShown = OnboardingFlow.OthersExist(
            rows.Select(r => (r.UserName, r.RoleText == AdminRoleText)),
            BrilevioAdminBar.CurrentEmail);
        // The guide is refreshed only after the window has loaded; earlier calls just update
        // OthersShown.
        if (IsLoaded) NextHereGuide.Refresh(this);
    }

    public static async Task RefreshServerEmployeesExistAsync()
    {
        // The server check is cut off after five seconds; the timeout surfaces as
        // OperationCanceledException and is treated as a failed read.
        using var cut = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var exists = await ReadServerEmployeesExist(cut.Token);
            LastServerReadFailed = exists is null;
            // A false result leaves an earlier true in place, because this flag is only raised
            // here and never lowered.
            if (exists == true) ServerEmployeesExist = true;
        }
        catch (Exception e) when (e is OperationCanceledException or System.Net.Http.HttpRequestException or InvalidOperationException)
        {
            LastServerReadFailed = true;
            AppLog.Write("管理者トップ：社員の有る無しを読めなかった " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Returns null when deleting is allowed and a message otherwise. A null row gives an empty
    /// string, not null, so the button stays disabled without a reason to show. The checks run in
    /// this order: the employee is not on the server, the row is the logged-in admin, or the row is
    /// the last admin.
    /// </summary>
    public static string? DeleteBlockedReason(
        UserListRow? row, string? selfEmail, IEnumerable<UserListRow> all, ISet<string> onServer)
    {
        if (row is null)
        {
            return "";
        }

        var key = row.UserName.Trim().ToLowerInvariant();
        if (!onServer.Contains(key))
        {
            return "NWSサーバーに登録されていない社員は、ここでは消せません。状態が「登録が途中で止まっています」の社員は、［取り消す］を使ってください。";
        }

        // key is already lower-cased; the comparison also ignores case, so the self email needs
        // only trimming.
        if (string.Equals(key, (selfEmail ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return "ご自分は消せません。ほかの管理者に頼んでください。";
        }

        // Stopped admins are not counted. Example: with two admin rows, one of them stopped, the
        // count is 1 and the delete is blocked.
        if (row.RoleText == AdminRoleText
            && all.Count(r => r.RoleText == AdminRoleText && r.StatusText != ServerStoppedStatus) <= 1)
        {
            return "管理者が 0 人になるため、消せません。先にほかの社員を管理者にしてください。";
        }

        return null;
    }

    public static IReadOnlyList<string> DeleteConfirmLines(UserListRow row, bool? usesProjectManagement)
    {
        // A null value means the server list had no matching employee, and the dialog says the
        // answer is unknown rather than guessing.
        var uses = usesProjectManagement switch
        {
            true => "はい",
            false => "いいえ",
            null => "わかりません（NWSサーバーから読めませんでした）",
        };
        return
        [
            row.ShownName + " さんを消しますか。",
            "名前：" + BrilevioUserDetailWindow.ShownName(row.DisplayName, row.UserName),
            "メールアドレス：" + row.UserName,
            "プロジェクト管理を使う：" + uses,
            DeleteCanRestore,
        ];
    }

    public static string DeletedText(string name)
        => name + " さんを消しました。［消した社員を戻す］から戻せます。";

    public static string UnknownResultText(string name)
        => $"NWSサーバーの返事が届きませんでした。{name} さんが消えたかどうか分かりません。社員一覧を開き直して、{name} さんが残っているか確かめてください。［消した社員を戻す］の一覧に出ていれば、消えています。";

    /// <summary>
    /// Renames a local backup file to its base name plus a fixed suffix with a .json extension, in
    /// the same folder. If a file with that name already exists, the backup is left unchanged. IO
    /// and access errors are only logged.
    /// </summary>
    private static void MarkNotSent(string path)
    {
        try
        {
            var renamed = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(path)!,
                System.IO.Path.GetFileNameWithoutExtension(path) + "_送らなかった.json");
            if (!System.IO.File.Exists(renamed))
            {
                System.IO.File.Move(path, renamed);
            }
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            AppLog.Write("社員の一覧：控えの名前を変えられなかった " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Runs a delete in a fixed order: local backup, then server delete, then removal of the local
    /// rows. If the backup cannot be written, it returns before the server is contacted. When the
    /// employee is not in the local store, only the server delete runs. Returns whether the server
    /// delete succeeded, together with the text to show.
    /// </summary>
    public static async Task<(bool, string)> DeleteFlowAsync(
        AppPermissionClient client, AuthDatabase? db, string email, string shownName, DateTime nowUtc)
    {
        var stored = db is null ? null : new UserRepository(db).Find(email);
        string? archive = null;
        if (db is not null && stored is not null)
        {
            try
            {
                archive = LocalUserArchive.WriteArchive(db, stored.Id, "社員一覧の［社員を消す］", nowUtc);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                AppLog.Write("社員の一覧：この PC の控えを書けなかった（NWSサーバーへ送らない） " + e.GetType().Name);
                return (false, LocalBackupFailedText);
            }
        }

        var key = email.Trim().ToLowerInvariant();
        // Example: a first attempt gets a new id; if the server cannot be reached, that id is
        // stored under the email, and the next attempt sends the same id.
        var operationId = UnknownDeleteOperations.TryGetValue(key, out var earlier)
            ? earlier
            : "m02-delete-" + Guid.NewGuid().ToString("N");
        var result = await client.DeleteEmployeeAsync(email, operationId, System.Threading.CancellationToken.None);
        AppLog.Write("社員の一覧：社員を消す＝"
            + (result.Succeeded ? "NWSサーバーで消した" : "断られた（" + result.Failure + "）"));
        // Only an offline failure keeps the id; success or any other refusal forgets it, because
        // the outcome is then known.
        if (result.Failure == AppPermissionFailure.Offline)
        {
            UnknownDeleteOperations[key] = operationId;
        }
        else
        {
            UnknownDeleteOperations.TryRemove(key, out _);
        }

        if (!result.Succeeded)
        {
            // When the server refused or could not be reached, the backup is renamed so it is not
            // taken for a completed delete.
            if (archive is not null)
            {
                MarkNotSent(archive);
            }

            return (false, result.Failure == AppPermissionFailure.Offline ? UnknownResultText(shownName) : result.Message);
        }

        // The server delete has already succeeded here, so a failure while removing local rows
        // still returns true, with a message saying the rows are cleaned up at the next login.
        if (db is not null && stored is not null && archive is not null)
        {
            try
            {
                LocalUserArchive.DeleteArchivedRows(db, stored.Id, archive, "社員一覧の［社員を消す］", nowUtc);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                AppLog.Write("社員の一覧：この PC の台帳の行を消せなかった " + e.GetType().Name);
                return (true, shownName + " さんを NWSサーバーで消しました。この PC の台帳の行は消せませんでした（次のログインで片付けます）。");
            }

            // Pending registrations are kept in the folder of the database file, so any leftover
            // record for this email is dropped as well.
            PendingRegistrations.Remove(System.IO.Path.GetDirectoryName(db.DatabasePath) ?? "", email);
        }

        return (true, DeletedText(shownName));
    }

    /// <summary>
    /// Always returns true, so the guards in the delete and restore handlers never return early.
    /// </summary>
    public static bool DeleteEntryOn()
    {
        return true;
    }

    /// <summary>
    /// Stops at the first of these that fails: a selected row, DeleteBlockedReason, a configured
    /// server client, and the confirmation dialog. Then it runs DeleteFlowAsync and reloads the
    /// list on success.
    /// </summary>
    private async void DeleteEmployee_Click(object sender, RoutedEventArgs e)
    {
        if (!DeleteEntryOn())
        {
            return;
        }

        if (UsersGrid.SelectedItem is not UserListRow row)
        {
            return;
        }

        var blocked = DeleteBlockedReason(row, BrilevioAdminBar.CurrentEmail, rows, serverEmails);
        if (blocked is not null)
        {
            ActionResultText.Text = blocked;
            return;
        }

        if (AppPermissionClient.FromEnvironment() is not { } client)
        {
            ConfirmDialog.Show(this, DeleteTitle,
                ["NWSサーバーにつながっていないため、消せません。つながってから、もう一度お試しください。"],
                null, "OK", null, null, false);
            return;
        }

        // The server entry is matched by trimmed email ignoring case; when there is no match, the
        // confirmation says the project-management answer is unknown.
        var onServer = serverUsers.FirstOrDefault(
            u => string.Equals(u.Email.Trim(), row.UserName.Trim(), StringComparison.OrdinalIgnoreCase));
        bool? uses = onServer is null ? null : onServer.Uses;
        if (!ConfirmDialog.Show(this, DeleteTitle, DeleteConfirmLines(row, uses), DeleteRed, DeleteYes, "戻る", null, true))
        {
            return;
        }

        // The button stays disabled while the delete runs; UpdateButtons sets it again afterwards,
        // directly on failure and through the reload on success.
        DeleteEmployeeButton.IsEnabled = false;
        ActionResultText.Text = "";
        var (deleted, message) = await DeleteFlowAsync(client, database, row.UserName, row.ShownName, DateTime.UtcNow);
        if (!deleted)
        {
            ConfirmDialog.Show(this, DeleteTitle, [message], null, "OK", null, null, false);
            UpdateButtons();
            return;
        }

        // People data for mobile is refreshed without waiting, and only when a central login
        // session exists.
        if (BrilevioLoginWindow.LastCentralSession is { } session && database is not null)
        {
            _ = MobileSync.RefreshPeopleNowAsync(session, System.IO.Path.GetDirectoryName(database.DatabasePath) ?? "");
        }

        RefreshUsers();
        ActionResultText.Text = message;
    }

    private async void RestoreDeleted_Click(object sender, RoutedEventArgs e)
    {
        if (!DeleteEntryOn())
        {
            return;
        }

        // When there is no client, the load is skipped and the same "could not read" message is
        // shown as for a failed load.
        var client = AppPermissionClient.FromEnvironment();
        var deleted = client is null
            ? null
            : await client.LoadDeletedEmployeesAsync(System.Threading.CancellationToken.None);
        if (client is null || deleted is null)
        {
            ConfirmDialog.Show(this, RestoreTitle,
                ["NWSサーバーから、消した社員の一覧を読めませんでした。つながってから、もう一度お試しください。"],
                null, "OK", null, null, false);
            return;
        }

        var window = BuildRestoreWindow(deleted, out var box, out var restore, out var note);
        window.Owner = this;
        // Each restore happens inside the dialog, which stays open, so several employees can be
        // restored one after another; the full list is reloaded once the dialog closes.
        restore.Click += async (_, _) =>
        {
            // Each list item carries its DeletedEmployee in Tag, as set by BuildRestoreWindow.
            if (box.SelectedItem is not ListBoxItem { Tag: DeletedEmployee picked })
            {
                return;
            }

            var name = BrilevioUserDetailWindow.ShownName(picked.DisplayName, picked.Email);
            if (!ConfirmDialog.Show(window, RestoreTitle,
                    [name + " さんを戻しますか。", "メールアドレス：" + picked.Email, "パスワードは前のままです。", PcNotRestoredText],
                    null, "戻す", "やめる", null, false))
            {
                return;
            }

            restore.IsEnabled = false;
            var (ok, message) = await RestoreFlowAsync(client, database, picked, System.Threading.CancellationToken.None);
            note.Text = message;
            AfterRestored(window, box, restore, ok);
        };
        window.ShowDialog();
        RefreshUsers();
    }

    /// <summary>
    /// The server restore runs first, with a new operation id each time. The local store is
    /// restored only from the latest backup for that email; when there is no database or backup, or
    /// Restore returns false, the message says the local entry is added at the employee's next
    /// login. PcNotRestoredText is added in both cases.
    /// </summary>
    public static async Task<(bool, string)> RestoreFlowAsync(
        AppPermissionClient client, AuthDatabase? db, DeletedEmployee d, System.Threading.CancellationToken ct)
    {
        var result = await client.RestoreEmployeeAsync(d.DeletionId, "m02-restore-" + Guid.NewGuid().ToString("N"), ct);
        AppLog.Write("社員の一覧：消した社員を戻す＝"
            + (result.Succeeded ? "戻した" : "断られた（" + result.Failure + "）"));
        if (!result.Succeeded)
        {
            return (false, result.Message);
        }

        var name = BrilevioUserDetailWindow.ShownName(d.DisplayName, d.Email);
        var archive = db is null ? null : LocalUserArchive.LatestFor(db, d.Email);
        var restoredHere = db is not null && archive is not null && LocalUserArchive.Restore(db, archive);
        return (true, (restoredHere
            ? name + " さんを戻しました。"
            : name + " さんを戻しました（この PC の台帳には、次にその社員がログインした時に入ります）。") + PcNotRestoredText);
    }

    /// <summary>
    /// On success the picked item is removed; when the list becomes empty the heading changes to
    /// the "no deleted employees" text. The restore button is enabled only while items remain and
    /// one is selected.
    /// </summary>
    public static void AfterRestored(Window w, ListBox box, Button restore, bool ok)
    {
        if (ok && box.SelectedItem is { } picked)
        {
            box.Items.Remove(picked);
        }

        if (box.Items.Count == 0
            && w.Content is DependencyObject content
            && FindByTag(content, RestoreHeadTag) is TextBlock head)
        {
            head.Text = NoDeletedText;
        }

        restore.IsEnabled = box.Items.Count > 0 && box.SelectedItem is not null;
    }

    /// <summary>
    /// Searches the logical tree depth-first and returns the first FrameworkElement whose Tag is
    /// exactly the given string.
    /// </summary>
    private static DependencyObject? FindByTag(DependencyObject root, string tag)
    {
        if (root is FrameworkElement { Tag: string found } && found == tag)
        {
            return root;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject element && FindByTag(element, tag) is { } hit)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// The dialog is built in code and its three controls are handed out through out parameters so
    /// the caller can wire the restore action. DockPanel order matters: the heading docks on top,
    /// the buttons dock at the bottom with the note above them, and the list, added last, fills the
    /// space that remains.
    /// </summary>
    public static Window BuildRestoreWindow(
        IReadOnlyList<DeletedEmployee> list, out ListBox box, out Button restore, out TextBlock note)
    {
        var window = new Window
        {
            Title = RestoreTitle,
            Width = 640,
            Height = 460,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var panel = new DockPanel { Margin = new Thickness(20) };
        var head = new TextBlock
        {
            Tag = RestoreHeadTag,
            Text = list.Count == 0 ? NoDeletedText : RestorePickText,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Starts disabled; only the list's SelectionChanged handler and AfterRestored enable it.
        restore = new Button
        {
            Content = "戻す",
            MinWidth = 110,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = false,
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(restore, "CTRL-SCR-045-RESTORE-DO");
        var close = new Button
        {
            Content = "閉じる",
            MinWidth = 100,
            Padding = new Thickness(12, 6, 12, 6),
        };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(restore);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        note = new TextBlock
        {
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(note, Dock.Bottom);
        panel.Children.Add(note);

        box = new ListBox { FontSize = 14 };
        foreach (var item in list)
        {
            // The deletion time is parsed with RoundtripKind and converted to UTC; an unparsable
            // value becomes null, which is passed on to LocalTimeText.
            DateTime? deletedAt = DateTime.TryParse(item.DeletedAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : null;
            var text = $"{BrilevioUserDetailWindow.ShownName(item.DisplayName, item.Email)}\u3000{item.Email}\u3000消した日時 {UserListRow.LocalTimeText(deletedAt)}";
            // Both role strings count as admin for the marker shown in the list.
            var isAdmin = item.Role is "UserAdmin" or "Admin";
            box.Items.Add(new ListBoxItem
            {
                Tag = item,
                Padding = new Thickness(6, 4, 6, 4),
                Content = text
                    + (isAdmin ? "\u3000（管理者）" : "")
                    + (item.UsedProjectManagement ? "\u3000プロジェクト管理を使う" : ""),
            });
        }

        // C# does not allow out parameters inside a lambda, so copies are captured instead.
        var restoreButton = restore;
        var listBox = box;
        box.SelectionChanged += (_, _) => restoreButton.IsEnabled = listBox.SelectedItem is not null;
        panel.Children.Add(box);
        window.Content = panel;
        return window;
    }

    public bool ReloadRunning => reloadOnce.Running;

    /// <summary>
    /// listGen is increased inside the callback passed to reloadOnce, so the count changes only
    /// when that callback actually runs.
    /// </summary>
    private Task ReloadAllAsync(int? selectId = null)
    {
        return reloadOnce.Run(() =>
        {
            listGen++;
            return ReloadAllCoreAsync(selectId);
        });
    }

    /// <summary>
    /// Works in two phases: rows are first filled from the local store and buttons updated, then
    /// MergeServerAsync replaces them with the merged list when the server can be read.
    /// </summary>
    private async Task ReloadAllCoreAsync(int? selectId)
    {
        if (users is null || database is null)
        {
            return;
        }

        rows.Clear();
        foreach (var user in users.GetAll())
        {
            rows.Add(UserListRow.From(user, database.Clock(), registrationNotifications?.PreviewForUser(user.Id), profiles?.Get(user.UserName)));
        }

        // Selection is restored by local Id, so it works only for rows that exist in the local
        // store.
        if (selectId is not null)
        {
            UsersGrid.SelectedItem = rows.FirstOrDefault(r => r.Id == selectId.Value);
        }

        UpdateButtons();
        ShowOthers();
        await MergeServerAsync();
    }

    // その一人を確かめられなかった時だけ、全部を読み直す。
    private async Task RefreshOneOrAllAsync(string? email, int? selectId = null)
    {
        if (!await RefreshOneAsync(email, selectId))
        {
            await ReloadAllAsync(selectId);
        }
    }

    /// <summary>
    /// Returns silently when there is no client, no connection or a failed read, leaving the
    /// local-only rows in place. Otherwise it reads the active, stopped, locked and connection
    /// lists, then merges in this order: server membership and invites, server names, connections,
    /// and locks.
    /// </summary>
    private async Task MergeServerAsync()
    {
        if (AppPermissionClient.FromEnvironment() is not { } client || ServerHttp.CurrentHandle() is null)
        {
            return;
        }

        var result = await client.LoadAsync("project-management");
        if (!result.Succeeded || result.Value is null)
        {
            return;
        }

        // A failed read of stopped employees counts as none.
        var stopped = await client.LoadStoppedEmployeesAsync() ?? Array.Empty<string>();
        // Stopped employees are included, so they can still be deleted, resent an invite, or
        // toggled back through the server.
        serverEmails = new(result.Value.Users.Select(u => u.Email.Trim().ToLowerInvariant())
            .Concat(stopped.Select(s => s.Trim().ToLowerInvariant())));
        serverUsers = result.Value.Users;
        var lockedNow = await client.LoadLockedEmployeesAsync();
        // A failed read gives null instead of an empty set, so "unknown" is kept apart from
        // "nobody locked".
        lockedEmails = lockedNow is null ? null : new(lockedNow.Select(s => s.Trim().ToLowerInvariant()));
        var ledgerDir = System.IO.Path.GetDirectoryName(database?.DatabasePath ?? "") ?? "";
        // When the server lists an email more than once, the latest invite time is kept.
        var merged = MergeWithServer(rows.ToList(), result.Value.Users.Select(u => (u.Email, u.Role)), stopped,
            pending: mail => PendingRegistrations.Find(ledgerDir, mail) is not null,
            inviteSentUtc: result.Value.Users.Where(u => u.InviteSentAtUtc is not null)
                .GroupBy(u => u.Email.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Max(u => u.InviteSentAtUtc!.Value)), nowUtc: DateTime.UtcNow);
        merged = WithServerNames(merged, result.Value.Users.Select(u => (u.Email, u.DisplayName)));
        var connections = await client.LoadConnectionsAsync();
        merged = DesktopStatus.WithConnections(merged, connections);
        merged = WithLocks(merged, lockedEmails);
        rows.Clear();
        foreach (var row in merged)
        {
            rows.Add(row);
        }
        ServerEmployeesExist = OnboardingFlow.OthersExist(
            result.Value.Users.Select(u => (u.Email, BrilevioAppUsersWindow.IsAdminRole(u.Role))),
            BrilevioAdminBar.CurrentEmail);
        ShowOthers();
        UpdateButtons();

        // Runs once per process. A NotReady failure ends the loop, because later sends would fail
        // too; other failures are logged and the loop continues.
        if (!namesSent && users is not null)
        {
            namesSent = true;
            var here = users.GetAll().ToDictionary(u => u.UserName.Trim().ToLowerInvariant(), u => u.DisplayName);
            foreach (var (sendEmail, sendName) in NamesToSend(result.Value.Users, here))
            {
                var set = await client.SetEmployeeNameAsync(sendEmail, sendName);
                if (!set.Succeeded)
                {
                    AppLog.Write($"社員の名前を NWSサーバーに送れなかった（{set.Failure}）");
                    if (set.Failure == AppPermissionFailure.NotReady)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks server employees whose name counts as unset, takes the local display name stored under
    /// the same lower-cased email, and keeps only those whose local name is set. It returns the
    /// lower-cased email with the trimmed name.
    /// </summary>
    public static IReadOnlyList<(string Email, string DisplayName)> NamesToSend(
        IEnumerable<AppUserPermissions> server, IReadOnlyDictionary<string, string> here)
    {
        var soFar = new List<(string Email, string DisplayName)>();
        soFar.AddRange(server
            .Where(s => BrilevioUserDetailWindow.NameOf(s.DisplayName, s.Email) == "名前未設定")
            .Select(s =>
            {
                var key = s.Email.Trim().ToLowerInvariant();
                return (Email: key, DisplayName: here.TryGetValue(key, out var h) ? h : null);
            })
            .Where(x => x.DisplayName is not null && BrilevioUserDetailWindow.NameOf(x.DisplayName, x.Email) != "名前未設定")
            .Select(x => (x.Email, DisplayName: x.DisplayName!.Trim())));
        return soFar;
    }

    /// <summary>
    /// Only rows whose status is exactly "使える" and whose email is in the lock set get LockedStatus;
    /// other statuses are kept. A null set returns an unchanged copy.
    /// </summary>
    public static List<UserListRow> WithLocks(IEnumerable<UserListRow> rows, IReadOnlySet<string>? locked)
    {
        if (locked is null)
        {
            return rows.ToList();
        }

        return rows
            .Select(r => r.StatusText == "使える" && locked.Contains(r.UserName.Trim().ToLowerInvariant())
                ? r with { StatusText = LockedStatus }
                : r)
            .ToList();
    }

    /// <summary>
    /// After MergeCore, rows with an invite time get InviteSentText. A row still waiting for a
    /// password switches to InviteExpiredStatus once sent time plus InviteLifetime is earlier than
    /// now. The stored time is treated as UTC, whatever its Kind.
    /// </summary>
    public static List<UserListRow> MergeWithServer(
        IReadOnlyList<UserListRow> local,
        IEnumerable<(string Email, string Role)> server,
        IEnumerable<string>? stoppedOnServer = null,
        Func<string, bool>? pending = null,
        IReadOnlyDictionary<string, DateTime>? inviteSentUtc = null,
        DateTime? nowUtc = null)
    {
        var result = MergeCore(local, server, stoppedOnServer, pending);
        if (inviteSentUtc is null || inviteSentUtc.Count == 0)
        {
            return result;
        }

        // nowUtc can be passed in, so the expiry check can be evaluated against a fixed time.
        var now = nowUtc ?? DateTime.UtcNow;
        return result.Select(row =>
        {
            if (!inviteSentUtc.TryGetValue(row.UserName.Trim().ToLowerInvariant(), out var sent))
            {
                return row;
            }

            return row with
            {
                InviteSentText = UserListRow.LocalTimeText(DateTime.SpecifyKind(sent, DateTimeKind.Utc)),
                StatusText = row.StatusText == "案内を送った（まだパスワードを決めていない）"
                    && DateTime.SpecifyKind(sent, DateTimeKind.Utc) + InviteLifetime < now
                        ? InviteExpiredStatus
                        : row.StatusText,
            };
        }).ToList();
    }

    /// <summary>
    /// Marks local rows that are stopped on the server, then keeps only local rows whose email is
    /// on the server, and adds server-only rows sorted by email with ordinal ordering. When the
    /// server list and the stopped list are both empty, every local row is kept. For duplicate
    /// server emails the first role wins.
    /// </summary>
    private static List<UserListRow> MergeCore(
        IReadOnlyList<UserListRow> local,
        IEnumerable<(string Email, string Role)> server,
        IEnumerable<string>? stoppedOnServer,
        Func<string, bool>? pending)
    {
        var onServer = server
            .GroupBy(s => s.Email.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Role);

        var stoppedServer = new HashSet<string>(
            (stoppedOnServer ?? Array.Empty<string>()).Select(s => s.Trim().ToLowerInvariant()));
        local = local
            .Select(row => stoppedServer.Contains(row.UserName.Trim().ToLowerInvariant())
                ? row with { StatusText = ServerStoppedStatus }
                : row)
            .ToList();
        // Stopped employees are added with an empty role, so they count as on the server and are
        // not dropped from the list.
        foreach (var gone in stoppedServer)
        {
            onServer.TryAdd(gone, "");
        }

        var merged = local
            .Where(row => onServer.Count == 0 || onServer.ContainsKey(row.UserName.Trim().ToLowerInvariant()))
            .ToList();
        var localKeys = new HashSet<string>(local.Select(r => r.UserName.Trim().ToLowerInvariant()));
        foreach (var (email, role) in onServer
            .Where(s => !localKeys.Contains(s.Key))
            .OrderBy(s => s.Key, StringComparer.Ordinal))
        {
            // Rows built from the server carry Id 0, which other methods use to tell server-only
            // rows apart. Their status is stopped, half-registered (when a local pending record
            // exists), or invite sent.
            merged.Add(new UserListRow(
                0,
                email,
                "",
                stoppedServer.Contains(email)
                    ? "—"
                    : BrilevioAppUsersWindow.IsAdminRole(role) ? AdminRoleText : "利用者",
                stoppedServer.Contains(email)
                    ? ServerStoppedStatus
                    : pending is not null && pending(email)
                        ? ServerOnlyStatus
                        : "案内を送った（まだパスワードを決めていない）",
                "—",
                null,
                "対象外",
                "—",
                "—"));
        }

        return merged;
    }

    /// <summary>
    /// Builds the text for stopping the employee when 止める is true and for re-enabling otherwise.
    /// </summary>
    public static string ToggleConfirmText(UserListRow row, bool 止める)
    {
        var name = row.ShownName;
        if (!止める)
        {
            return name + " を使えるように戻しますか？\nメールアドレス：" + row.UserName.Trim();
        }

        return name + " を止めますか？\nメールアドレス：" + row.UserName.Trim()
            + "\n\n止めると、この社員は次から IXVOFEN に入れません（データは消えません）。";
    }

    private void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
    }

    /// <summary>
    /// Filters the same default view that carries the sort. An empty term shows every row;
    /// otherwise the email or the display name must contain the term, ignoring case.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        var term = SearchBox.Text.Trim();
        var view = CollectionViewSource.GetDefaultView(UsersGrid.ItemsSource);
        view.Filter = item => item is UserListRow row
            && (term.Length == 0
                || row.UserName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || row.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase));
        view.Refresh();
    }

    /// <summary>
    /// Never returns null. Stopping always gives ServerStoppedStatus. Re-enabling turns a stopped
    /// row into the invite-sent status until the next server read shows the real state; other rows
    /// are unchanged.
    /// </summary>
    public static UserListRow? AfterToggle(UserListRow row, bool stopped)
    {
        if (stopped)
        {
            return row with { StatusText = ServerStoppedStatus };
        }

        return row.StatusText == ServerStoppedStatus
            ? row with { StatusText = "案内を送った（まだパスワードを決めていない）" }
            : row;
    }

    /// <summary>
    /// Shows the re-enable label when the row is stopped on the server or the local user is
    /// disabled, and the stop label otherwise.
    /// </summary>
    public static string ToggleLabel(UserListRow? row, LandeRia.Storage.StoredUser? selected)
    {
        return row?.StatusText == ServerStoppedStatus || (selected is not null && !selected.IsEnabled)
            ? "戻す"
            : "止める";
    }

    /// <summary>
    /// Builds one row by running the same merge as the full list with single-item inputs: an active
    /// employee goes in as on the server with its role, an inactive one as stopped. Returns null
    /// when the server says the employee does not exist, and the caller then removes the row.
    /// </summary>
    public static UserListRow? RowFor(
        UserListRow? local, string email, AppPermissionClient.EmployeeRowReply r,
        Func<string, bool>? pending, DateTime nowUtc)
    {
        if (!r.Exists)
        {
            return null;
        }

        var key = email.Trim().ToLowerInvariant();
        var merged = MergeWithServer(
            local is null ? Array.Empty<UserListRow>() : new[] { local },
            r.Active ? new[] { (key, r.Role) } : Array.Empty<(string, string)>(),
            r.Active ? Array.Empty<string>() : new[] { key },
            pending,
            r.InviteSentAtUtc is { } sent ? new Dictionary<string, DateTime> { [key] = sent } : null,
            nowUtc);
        merged = WithServerNames(merged, new[] { (key, r.DisplayName) });
        return DesktopStatus.WithConnections(merged, r.Connection is not null ? new[] { r.Connection } : null)
            .FirstOrDefault(x => x.UserName.Trim().ToLowerInvariant() == key);
    }

    /// <summary>社員を一人だけ読み直し、見えている表のその行だけ書き替える。</summary>
    private async Task<bool> RefreshOneAsync(string? email, int? selectId = null)
    {
        if (users is null || database is null)
        {
            return false;
        }

        // Returns false whenever it could not check: an empty email, no client or connection, or a
        // null reply. The caller then falls back to a full reload.
        var key = (email ?? "").Trim().ToLowerInvariant();
        var gen = listGen;
        var r = key.Length == 0 || AppPermissionClient.FromEnvironment() is not { } client || ServerHttp.CurrentHandle() is null
            ? null
            : await client.LoadEmployeeRowAsync(key);
        if (r is null)
        {
            return false;
        }

        // A full reload started during the server call and covers this employee, so true is
        // returned and the stale reply is not applied.
        if (gen != listGen)
        {
            return true;
        }

        var local = users.Find(key) is { } found
            ? UserListRow.From(found, database.Clock(), registrationNotifications?.PreviewForUser(found.Id), profiles?.Get(found.UserName))
            : null;
        var ledgerDir = System.IO.Path.GetDirectoryName(database.DatabasePath ?? "") ?? "";
        var row = RowFor(local, key, r, pending: mail => PendingRegistrations.Find(ledgerDir, mail) is not null, nowUtc: DateTime.UtcNow);
        if (serverEmails is null)
        {
            serverEmails = new();
        }

        // The shared sets are updated in place, so button rules reflect this reply without waiting
        // for a full merge; lockedEmails is left null when it was unknown.
        if (r.Exists) serverEmails.Add(key);
        else serverEmails.Remove(key);
        if (lockedEmails is not null)
        {
            if (r.Locked) lockedEmails.Add(key);
            else lockedEmails.Remove(key);
        }
        // Locks are applied here because RowFor does not apply them.
        if (row is not null && r.Locked && row.StatusText == "使える")
        {
            row = row with { StatusText = LockedStatus };
        }
        // The row is replaced in place and selected, appended when it is new, or removed when the
        // server no longer knows the employee.
        var index = rows.ToList().FindIndex(x => x.UserName.Trim().ToLowerInvariant() == key);
        if (row is null)
        {
            if (index >= 0) rows.RemoveAt(index);
        }
        else if (index >= 0)
        {
            rows[index] = row;
            UsersGrid.SelectedItem = row;
        }
        else
        {
            rows.Add(row);
            UsersGrid.SelectedItem = row;
        }

        ShowOthers();
        UpdateButtons();
        return true;
    }

    /// <summary>
    /// Used after a stop or re-enable. It refreshes the employee, and when stopping, keeps the
    /// stopped status even if the server read does not show it yet; it then reselects the row.
    /// </summary>
    private async Task ReloadAsync(string email, bool stopped)
    {
        if (users is null || database is null)
        {
            return;
        }

        if (!await RefreshOneAsync(email))
        {
            await ReloadAllAsync();
        }

        var key = email.Trim().ToLowerInvariant();
        var index = rows.ToList().FindIndex(r => r.UserName.Trim().ToLowerInvariant() == key);
        if (index >= 0)
        {
            if (stopped && rows[index].StatusText != ServerStoppedStatus)
            {
                rows[index] = AfterToggle(rows[index], true)!;
            }

            UsersGrid.SelectedItem = rows[index];
        }

        UpdateButtons();
    }

    /// <summary>
    /// Looks up the registration mail preview by the selected row's notification id; null when
    /// there is no row, no id or no service.
    /// </summary>
    private LandeRia.Storage.UserRegistrationNotificationView? SelectedNotification =>
        (UsersGrid.SelectedItem as UserListRow)?.NotificationId is { } id ? registrationNotifications?.Preview(id) : null;

    private void PreviewRegistrationMail_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNotification is { } notification)
        {
            // The text only describes what a send would do; this preview sends nothing.
            var method = ServerEmployeeNoticeClient.FromEnvironment() is null
                ? "NWSサーバーの接続先が未設定のため送信できません。"
                : "NWSサーバーへ送信を依頼します。送信にはサーバー管理者の認証が必要です。";
            BrilevioDialog.Show(this,
                $"宛先: {notification.RecipientEmail}\n件名: {notification.Subject}\n状態: {notification.State}\n\n{notification.Body}\n\n{method}",
                "登録メールの確認", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
        }
    }

    /// <summary>
    /// Without a configured server client it tries to send directly by SMTP, and shows the "not
    /// configured" message only when SMTP settings are incomplete too. The server path needs a
    /// local user, an operation id, re-entered server admin credentials and a confirmation, in that
    /// order.
    /// </summary>
    private async void SendRegistrationMail_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNotification is not { } notification || registrationNotifications is null)
        {
            return;
        }
        if (ServerEmployeeNoticeClient.FromEnvironment() is not { } client)
        {
            // NWSサーバーが無くても、メール（SMTP）の設定が揃っていれば、この PC から送る。
            if (await SendBySmtpAsync(notification))
            {
                return;
            }
            BrilevioDialog.Show(this, "NWSサーバーの場所が設定されていないため、送信していません。管理者に連絡してください。",
                "登録メール", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            return;
        }
        if (SelectedUser is not { } selected)
        {
            return;
        }
        // The operation id comes from the notification store, so a repeated send of the same
        // notification can carry the same id; without one nothing is sent.
        var operationId = registrationNotifications.ProvisionOperationId(notification.NotificationId);
        if (string.IsNullOrWhiteSpace(operationId))
        {
            return;
        }
        var reauth = new ServerEmployeeNoticeAuthWindow { Owner = this };
        if (reauth.ShowDialog() != true || reauth.Credentials is not { } credentials)
        {
            return;
        }
        if (BrilevioDialog.Show(this,
            $"NWSサーバーから {notification.RecipientEmail} へ登録メールを送信しますか？\n仮パスワードはメールには含めません。",
            "登録メールの送信確認", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
        {
            return;
        }

        SendRegistrationMailButton.IsEnabled = false;
        try
        {
            var response = await client.QueueAndSendAsync(
                credentials,
                operationId,
                notification.RecipientEmail,
                selected.DisplayName,
                notification.Body);
            // The server's acceptance is recorded only when the response allows it; otherwise only
            // the response code is shown.
            var recorded = response.Allowed && registrationNotifications.RecordServerAccepted(
                notification.NotificationId,
                operationId,
                response.Code);
            BrilevioDialog.Show(this,
                recorded ? "NWSサーバーが送信を受け付け、登録メール一覧を更新しました。" : "送れたか確かめられませんでした。番号：" + response.Code,
                "登録メール", MessageBoxButton.OK, recorded ? MessageBoxImage.Information : MessageBoxImage.Warning, MessageBoxResult.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            BrilevioDialog.Show(this, "NWSサーバーから返事がなく、送れたか分かりません。送り直す前に、support@helpdesk.example へお問い合わせください。",
                "登録メール", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            BrilevioDialog.Show(this, "送れたかもしれませんが、一覧を更新できませんでした。送り直さずに、画面を開き直してご確認ください。",
                "登録メール", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        finally
        {
            // The row is re-read after any attempt that reached the try block, without waiting.
            _ = RefreshOneOrAllAsync(notification.RecipientEmail, notification.UserId);
        }
    }

    /// <summary>
    /// Reads SMTP and artifact settings from environment variables. A missing or unparsable port or
    /// byte count returns false. STARTTLS is chosen only for port 587. The result is true only when
    /// the SMTP settings are valid and the artifact description passes Verify().
    /// </summary>
    private static bool ReadMailConfiguration(out SmtpSubmissionSettings? smtp,
        out PromotionArtifactAuthority? promotion)
    {
        smtp = null;
        promotion = null;
        var host = Environment.GetEnvironmentVariable("BRILEVIO_SMTP_HOST") ?? "";
        var sender = Environment.GetEnvironmentVariable("BRILEVIO_SMTP_SENDER_EMAIL") ?? "";
        var displayName = Environment.GetEnvironmentVariable("BRILEVIO_SMTP_SENDER_DISPLAY_NAME") ?? "BRILEVIO AI";
        var credential = Environment.GetEnvironmentVariable("BRILEVIO_SMTP_CREDENTIAL_REFERENCE") ?? "";
        if (!int.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_SMTP_PORT"), out var port))
        {
            return false;
        }
        var startTls = port == 587;
        smtp = new SmtpSubmissionSettings(host, port, startTls, sender, displayName, credential);
        var promotionDir = Environment.GetEnvironmentVariable("BRILEVIO_QUEEN_PROMOTION_PATH") ?? "";
        var version = Environment.GetEnvironmentVariable("BRILEVIO_QUEEN_PROMOTION_VERSION") ?? "";
        var buildId = Environment.GetEnvironmentVariable("BRILEVIO_QUEEN_PROMOTION_BUILD_ID") ?? "";
        var hash = Environment.GetEnvironmentVariable("BRILEVIO_QUEEN_PROMOTION_SHA256") ?? "";
        if (!long.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_QUEEN_PROMOTION_BYTES"), out var bytes))
        {
            return false;
        }
        const string signingThumbprint = "16CBCEC071875C98751DDCF544FACFEBDEABDA4ADBC5F9AD6EC9BCA7A0F59F40";
        promotion = new PromotionArtifactAuthority(
            "QueenEmployeeBetaPromotion_20260830", version, bytes, hash, buildId, signingThumbprint, promotionDir);
        return smtp.IsValid && promotion.Verify();
    }

    /// <summary>
    /// Sends through UserRegistrationNotificationService with the SMTP settings of
    /// ReadMailConfiguration. Returns false, having done nothing, when those settings are not
    /// complete. Each press gets a new send operation id; the outbox state (Pending/Failed only)
    /// keeps one notification from going out twice.
    /// </summary>
    private async Task<bool> SendBySmtpAsync(UserRegistrationNotificationView notification)
    {
        if (registrationNotifications is null)
        {
            return false;
        }

        // Tells a failure before the send (reading settings) apart from a failure after it was
        // attempted, which gets a "could not confirm" message instead.
        var sending = false;
        try
        {
            if (!ReadMailConfiguration(out var smtp, out var promotion))
            {
                return false;
            }
            if (BrilevioDialog.Show(this,
                $"この PC からメールで {notification.RecipientEmail} へ登録メールを送信しますか？",
                "登録メールの送信確認", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
            {
                // Declining still returns true, so the caller does not go on to show the "server
                // not configured" message.
                return true;
            }

            SendRegistrationMailButton.IsEnabled = false;
            sending = true;
            var result = await registrationNotifications.SendAsync(
                notification.NotificationId, "smtp-send-" + Guid.NewGuid().ToString("N"), smtp!, promotion!, System.Threading.CancellationToken.None);
            BrilevioDialog.Show(this,
                result.Accepted ? "メールのサーバーが送信を受け付け、登録メール一覧を更新しました。" : "送れませんでした。番号：" + result.SafeCode,
                "登録メール", MessageBoxButton.OK, result.Accepted ? MessageBoxImage.Information : MessageBoxImage.Warning, MessageBoxResult.None);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            AppLog.Write("社員の一覧：登録メールをメールで送れなかった " + e.GetType().Name);
            BrilevioDialog.Show(this, sending
                    ? "送れたか確かめられませんでした。送り直さずに、画面を開き直してご確認ください。"
                    : "メールの設定で決めたファイルを読めなかったため、送信していません。",
                "登録メール", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        finally
        {
            // Only after a send was tried: the row then shows the state that was stored.
            if (sending)
            {
                _ = RefreshOneOrAllAsync(notification.RecipientEmail, notification.UserId);
            }
        }

        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public event EventHandler<string>? AiChatSendRequested;
    public event EventHandler<string>? AiWorkspaceOpenRequested;

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
    {
        AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    }

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }

    /// <summary>
    /// Puts the text into the AI chat that AdminFrame.Apply added beside the list (or beside the
    /// edit window that sent it) and sends it there, so the answer and the history stay in one place.
    /// </summary>
    private void SendToAiChat(string text, Window? host = null, TextBox? input = null)
    {
        // Looks for the chat in the given host window, or in this window by default; blank text or
        // a host without a chat does nothing.
        if (string.IsNullOrWhiteSpace(text) || FindChat(host ?? this) is not { } chat)
        {
            return;
        }

        chat.Input.Text = text.Trim();
        // Raising the button's Click event reuses the chat's own send handling, not a separate
        // send path.
        chat.SendButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        (input ?? AiChatInput).Clear();
    }

    /// <summary>
    /// 直す窓の［社員の一覧］［送る］［開く］を、一覧の同じボタンと同じ所へつなぐ（［社員の一覧］は窓を閉じて一覧へ戻る）。
    /// </summary>
    private BrilevioUserEditWindow Joined(BrilevioUserEditWindow window)
    {
        window.OpenUsersRequested += (_, _) => window.Close();
        window.AiChatSendRequested += (_, text) => SendToAiChat(text, window, window.AiChatInput);
        window.AiWorkspaceOpenRequested += (_, name) => OpenWorkspace(name);
        return window;
    }

    /// <summary>
    /// Depth-first search of the logical tree; returns the first chat view found, or null.
    /// </summary>
    private static AltaRo.Wpf.Controls.BrilevioChatView? FindChat(DependencyObject root)
    {
        if (root is AltaRo.Wpf.Controls.BrilevioChatView chat)
        {
            return chat;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject element && FindChat(element) is { } hit)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// 作業場＝会社のデータの保存領域（DiskWatch.ShareRoot）を開く。欄に名前があれば、その中のフォルダー。
    /// Only an existing folder is handed to the shell, so the box cannot start a program.
    /// </summary>
    private void OpenWorkspace(string name)
    {
        var root = DiskWatch.ShareRoot();
        // A blank root gives no folder; a blank name opens the root itself; otherwise the trimmed
        // name is combined with the root.
        var folder = string.IsNullOrWhiteSpace(root) ? null
            : string.IsNullOrWhiteSpace(name) ? root : System.IO.Path.Combine(root, name.Trim());
        if (folder is null || !System.IO.Directory.Exists(folder))
        {
            ActionResultText.Text = "作業場のフォルダーが見つかりませんでした。データの保存領域が決まっているか、名前が合っているかを確かめてください。";
            return;
        }

        DiskWatch.OpenShareFolder(folder);
    }

    public static string ToggleDoneText(string name, bool stopped)
        => name + (stopped ? " さんを止めました。" : " さんを戻しました。");

    /// <summary>
    /// Builds an unsaved StoredUser with Id 0 for a server-only row in an invite or usable state,
    /// so edit and detail can open for employees not yet in the local store. Any other row gives
    /// null.
    /// </summary>
    public static LandeRia.Storage.StoredUser? InvitedOnServer(UserListRow? row)
    {
        return row is { Id: 0 } received
            && received.StatusText is "案内を送った（まだパスワードを決めていない）" or InviteExpiredStatus or "使える"
            ? new LandeRia.Storage.StoredUser
            {
                Id = 0,
                UserName = received.UserName,
                DisplayName = received.DisplayName,
                Role = received.RoleText == AdminRoleText ? UserRole.Admin : UserRole.User,
                IsEnabled = true,
                MustChangePassword = true,
                CreatedAt = DateTime.UtcNow,
            }
            : null;
    }

    /// <summary>
    /// Server names that are blank or equal to the email are ignored, and only server-only rows (Id
    /// 0) with no name receive one, so local names always take priority.
    /// </summary>
    public static List<UserListRow> WithServerNames(
        IEnumerable<UserListRow> rows, IEnumerable<(string Email, string DisplayName)> server)
    {
        var names = server
            .Where(s => !string.IsNullOrWhiteSpace(s.DisplayName)
                && !string.Equals(s.DisplayName.Trim(), s.Email.Trim(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.Email.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().DisplayName.Trim());

        return rows
            .Select(r => r.Id == 0
                && string.IsNullOrWhiteSpace(r.DisplayName)
                && names.TryGetValue(r.UserName.Trim().ToLowerInvariant(), out var n)
                    ? r with { DisplayName = n }
                    : r)
            .ToList();
    }

    private LandeRia.Storage.StoredUser? EditTarget =>
        SelectedUser ?? InvitedOnServer(UsersGrid.SelectedItem as UserListRow);

    /// <summary>
    /// Recomputes every action button from the selected row, the local user behind it and the
    /// server sets, so it runs after each change to any of them.
    /// </summary>
    private void UpdateButtons()
    {
        var selected = SelectedUser;
        var hasSelection = selected is not null;
        EditButton.IsEnabled = EditTarget is not null;
        DetailButton.IsEnabled = EditTarget is not null;
        ResetPasswordButton.IsEnabled = hasSelection;
        // Server employees can be toggled even when no local user exists.
        ToggleEnabledButton.IsEnabled =
            hasSelection || CanResendInvite(UsersGrid.SelectedItem as UserListRow, serverEmails);
        var half = IsHalf(UsersGrid.SelectedItem as UserListRow);
        RedoHalfButton.Visibility = half ? Visibility.Visible : Visibility.Collapsed;
        CancelHalfButton.Visibility = half ? Visibility.Visible : Visibility.Collapsed;
        RedoHalfButton.IsEnabled = CancelHalfButton.IsEnabled = half;
        // The local lock is checked against the database clock only when a local user is selected.
        UnlockButton.IsEnabled = CanUnlock(
            UsersGrid.SelectedItem as UserListRow,
            hasSelection && selected!.IsLockedAt(database!.Clock()),
            serverEmails,
            lockedEmails);
        var notification = SelectedNotification;
        PreviewRegistrationMailButton.IsEnabled = notification is not null;
        // Sending is offered only for notifications still pending or failed.
        SendRegistrationMailButton.IsEnabled = notification?.State is
            Storage.UserRegistrationNotificationState.Pending or Storage.UserRegistrationNotificationState.Failed;

        ToggleEnabledButton.Content = ToggleLabel(UsersGrid.SelectedItem as UserListRow, selected);

        ResendInviteButton.IsEnabled = CanResendInvite(UsersGrid.SelectedItem as UserListRow, serverEmails);

        // Both buttons are always shown; only delete's enabled state depends on the row.
        DeleteEmployeeButton.Visibility = RestoreDeletedButton.Visibility = Visibility.Visible;
        DeleteEmployeeButton.IsEnabled = DeleteBlockedReason(
            UsersGrid.SelectedItem as UserListRow, BrilevioAdminBar.CurrentEmail, rows, serverEmails) is null;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        OpenAdd();
    }

    /// <summary>
    /// With no email it is a new registration; with an email, an operation id and a pending record
    /// it resumes a half-finished registration. A positive logged-in id is required.
    /// </summary>
    private void OpenAdd(string? email = null, string? resumeOperationId = null, PendingRegistrations.Entry? 控え = null)
    {
        if (users is null || database is null || loggedInUserId <= 0)
        {
            return;
        }

        var sessionIdentifier = "local-admin-user-management-v1";
        // The provisioning session lasts ten minutes from the database clock.
        var expires = database.Clock().ToUniversalTime().AddMinutes(10);
        var session = new ProvisionAdminSession(loggedInUserId, sessionIdentifier, expires);
        var service = new ProvisionUserService(
            new SqliteProvisionUserAuthority(database, sessionIdentifier),
            new SqliteProvisionUserAtomicRepository(database),
            new CryptographicTemporaryCredentialGenerator(),
            () => database.Clock().ToUniversalTime());
        var window = Joined(new BrilevioUserEditWindow(users, policy, provisioning: service, provisionSession: session)
        {
            Owner = this,
        });
        // The list of known employees, with their shown name and whether they are stopped, is
        // passed only for a new registration, not for a resume.
        if (email is null)
        {
            window.KnownEmployees = rows.GroupBy(r => r.UserName.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => (g.First().ShownName, g.First().StatusText == ServerStoppedStatus));
        }
        if (email is not null)
        {
            window.UserNameBox.Text = email;
        }
        window.ResumeOperationId = resumeOperationId;
        if (控え is not null)
        {
            window.Prefill(控え.Role, 控え.DisplayName);
        }
        if (window.ShowDialog() == true)
        {
            RefreshOneOrAllAsync(window.UserNameBox.Text);
        }
    }

    /// <summary>
    /// A half-finished registration is a server-only row (Id 0) with ServerOnlyStatus.
    /// </summary>
    public static bool IsHalf(UserListRow? row)
    {
        return row is { Id: 0, StatusText: ServerOnlyStatus };
    }

    /// <summary>
    /// Cancelling needs the operation id saved in this PC's pending registration record. Without it the
    /// server cannot be asked, and the administrator is pointed to Stop instead.
    /// </summary>
    private async Task<bool> CancelHalfAsync(UserListRow row)
    {
        if (AppPermissionClient.FromEnvironment() is not { } client)
        {
            ConfirmDialog.Show(this, "取り消す",
                ["NWSサーバーにつながっていないため、取り消せません。つながってから、もう一度お試しください。"],
                null, "OK", null, null, false);
            return false;
        }

        var dir = System.IO.Path.GetDirectoryName(database?.DatabasePath ?? "") ?? "";
        // Checks that the pending records can be read before looking one up, so an unreadable
        // store gets a different message from a missing entry.
        if (!PendingRegistrations.CanRead(dir))
        {
            ConfirmDialog.Show(this, "取り消す",
                ["前の控えを読めませんでした。もう一度お試しください。続く時は support@helpdesk.example へお知らせください。"],
                null, "OK", null, null, false);
            return false;
        }

        if (PendingRegistrations.Find(dir, row.UserName) is not { } registrationOperationId)
        {
            ConfirmDialog.Show(this, "取り消す",
                [
                    row.UserName + " は、この PC で登録した時の番号が残っていないため、取り消せません。",
                    "使わせない時は、その社員を選んで［止める］を押してください。",
                ],
                null, "OK", null, null, false);
            return false;
        }

        var result = await client.CancelEmployeeAsync(
            row.UserName,
            "cancel-half-" + Guid.NewGuid().ToString("N"),
            registrationOperationId);
        if (result.Succeeded)
        {
            // The local pending record is removed only after the server confirmed the
            // cancellation.
            PendingRegistrations.Remove(dir, row.UserName);
        }

        AppLog.Write("社員の一覧：途中の登録の取り消し＝"
            + (result.Succeeded ? "できた" : "できなかった（" + result.Failure + "）"));
        if (!result.Succeeded)
        {
            ConfirmDialog.Show(this, "取り消す", [result.Message], null, "OK", null, null, false);
        }

        return result.Succeeded;
    }

    private async void CancelHalf_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListRow row || !IsHalf(row))
        {
            return;
        }

        if (!ConfirmDialog.Show(this, "取り消す",
            [
                row.UserName + " の途中の登録を取り消しますか。",
                "取り消すと、この社員は一覧から消えます。もう一度登録する時は［社員を追加］から入れ直してください。",
            ],
            null, "取り消す", "戻る", null, true))
        {
            return;
        }

        if (await CancelHalfAsync(row))
        {
            await RefreshOneOrAllAsync(row.UserName);
        }
    }

    /// <summary>
    /// Resumes a half-finished registration with the saved operation id, role and name; when no
    /// pending record exists it goes to the cancel path, which shows its own messages.
    /// </summary>
    private async void RedoHalf_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListRow row || !IsHalf(row))
        {
            return;
        }

        var dir = System.IO.Path.GetDirectoryName(database?.DatabasePath ?? "") ?? "";
        if (!PendingRegistrations.CanRead(dir))
        {
            ConfirmDialog.Show(this, "やり直す",
                ["前の控えを読めませんでした。もう一度お試しください。続く時は support@helpdesk.example へお知らせください。"],
                null, "OK", null, null, false);
            return;
        }

        if (PendingRegistrations.Get(dir, row.UserName) is not { } saved)
        {
            await CancelHalfAsync(row);
            return;
        }

        if (!ConfirmDialog.Show(this, "やり直す",
            [row.UserName + " の登録を、続きからやり直します。名前と役割を入れて［登録］を押してください。"],
            null, "やり直す", "戻る", null, false))
        {
            return;
        }

        OpenAdd(row.UserName, saved.OperationId, saved);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Whether demoting the target to User would remove the last enabled admin is worked out from
    /// the local store and passed to the edit window. A server-only target is refreshed without a
    /// select id.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (users is null || EditTarget is not { } target)
        {
            return;
        }

        var window = Joined(new BrilevioUserEditWindow(users, policy, target, false,
            WouldRemoveLastEnabledAdmin(users.GetAll(), target, UserRole.User))
        {
            Owner = this,
        });

        if (window.ShowDialog() == true)
        {
            RefreshOneOrAllAsync(target.UserName, target.Id == 0 ? null : target.Id);
        }
    }

    private void Detail_Click(object sender, RoutedEventArgs e)
    {
        if (database is null || EditTarget is not { } target)
        {
            return;
        }

        var window = new BrilevioUserDetailWindow(target, database)
        {
            Owner = this,
        };

        window.ShowDialog();

        RefreshOneOrAllAsync(target.UserName);
    }

    /// <summary>
    /// Only employees in the local store can have their password reset here; the row is re-read
    /// whether or not the dialog was confirmed.
    /// </summary>
    private void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (users is null || SelectedUser is not { } user)
        {
            return;
        }

        var window = Joined(new BrilevioUserEditWindow(users, policy, user, passwordOnly: true)
        {
            Owner = this,
        });

        if (window.ShowDialog() == true)
        {
            BrilevioDialog.Show(this,
                "パスワードを変えました。",
                "社員一覧・新規登録",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.None);
        }

        RefreshOneOrAllAsync(user.UserName, user.Id);
    }

    private async void ToggleEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (users is null)
        {
            return;
        }

        var selected = SelectedUser;
        var row = UsersGrid.SelectedItem as UserListRow;
        // Example: a row shown as stopped gives false here, so the click re-enables; an enabled
        // row gives true and the click stops.
        var stopping = row?.StatusText != ServerStoppedStatus && selected?.IsEnabled != false;
        // The last-admin check uses only the local store, and only when stopping a local user.
        if (selected is not null
            && stopping
            && WouldRemoveLastEnabledAdmin(users.GetAll(), selected,
                enabled: false))
        {
            BrilevioDialog.Show(this,
                "管理者が 0 人になるため、この社員を止められません。",
                "社員一覧・新規登録",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None);
            return;
        }

        var client = AppPermissionClient.FromEnvironment();
        // For an employee on the server, the server change comes first, and the local enabled flag
        // is changed only after the server accepts. The confirmation defaults to No when stopping
        // and to Yes when re-enabling.
        if (CanResendInvite(row, serverEmails))
        {
            if (client is null)
            {
                BrilevioDialog.Show(this,
                    "NWSサーバーにつながっていないため、止められません。つながってから、もう一度お試しください。",
                    "社員一覧・新規登録",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None);
                return;
            }

            if (BrilevioDialog.Show(this,
                    ToggleConfirmText(row!, stopping),
                    "社員一覧・新規登録",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    stopping ? MessageBoxResult.No : MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            ToggleEnabledButton.IsEnabled = false;
            ActionResultText.Text = "";
            var serverResult = await client.SetEmployeeActiveAsync(row!.UserName, !stopping);
            if (!serverResult.Succeeded)
            {
                BrilevioDialog.Show(this, serverResult.Message, "社員一覧・新規登録", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                UpdateButtons();
                return;
            }

            if (selected is not null)
            {
                if (stopping)
                {
                    users.Disable(selected.Id);
                }
                else
                {
                    users.Enable(selected.Id);
                }
            }

            var name = BrilevioUserDetailWindow.ShownName(row.DisplayName, row.UserName);
            // The row is updated at once so the grid shows the new state before ReloadAsync
            // re-reads the server.
            var index = rows.IndexOf(row);
            if (index >= 0)
            {
                rows[index] = AfterToggle(row, stopping)!;
                UsersGrid.SelectedItem = rows[index];
            }

            UpdateButtons();
            ActionResultText.Text = ToggleDoneText(name, stopping);
            await ReloadAsync(row.UserName, stopping);
            return;
        }

        if (selected is null)
        {
            return;
        }

        // Without a server entry only the local flag changes, and only stopping asks for
        // confirmation.
        if (selected.IsEnabled
            && BrilevioDialog.Show(this,
                BrilevioUserDetailWindow.ShownName(selected.DisplayName, selected.UserName) + " を止めますか？"
                + "\n\n止めると、この社員は次から IXVOFEN に入れません（データは消えません）。",
                "社員一覧・新規登録",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        var stopped = selected.IsEnabled;
        if (stopped)
        {
            users.Disable(selected.Id);
        }
        else
        {
            users.Enable(selected.Id);
        }

        _ = RefreshOneOrAllAsync(selected.UserName, selected.Id);
        ActionResultText.Text = ToggleDoneText(
            BrilevioUserDetailWindow.ShownName(selected.DisplayName, selected.UserName), stopped);
    }

    /// <summary>
    /// Clears the local lock first, then asks the server to unlock when the employee is on the
    /// server, then re-reads the row.
    /// </summary>
    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (users is null)
        {
            return;
        }

        var selected = SelectedUser;
        if (selected is not null)
        {
            users.Unlock(selected.Id);
        }

        var row = UsersGrid.SelectedItem as UserListRow;
        if (AppPermissionClient.FromEnvironment() is { } client && CanResendInvite(row, serverEmails))
        {
            UnlockButton.IsEnabled = false;
            var result = await client.UnlockAsync(row!.UserName);
            BrilevioDialog.Show(this, result.Succeeded ? result.Value : result.Message,
                "ロックを外す", MessageBoxButton.OK,
                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning,
                MessageBoxResult.None);
        }

        _ = RefreshOneOrAllAsync(row?.UserName ?? selected?.UserName, selected?.Id);
    }

    private async void ResendInvite_Click(object sender, RoutedEventArgs e)
    {
        if (UsersGrid.SelectedItem is not UserListRow row)
        {
            return;
        }

        // The confirmation comes before the connection check, so an offline admin sees the warning
        // only after confirming.
        if (!ConfirmDialog.Show(this, ResendTitle, ResendConfirmLines(row.UserName), null, "送り直す", "戻る", null, false))
        {
            return;
        }

        if (AppPermissionClient.FromEnvironment() is not { } client)
        {
            ConfirmDialog.Show(this, ResendTitle, ["NWSサーバーにつながっていないため、送り直せません。つながってから、もう一度お試しください。"],
                null, "OK", null, null, false);
            return;
        }

        ResendInviteButton.IsEnabled = false;
        try
        {
            var result = await client.ResendInviteAsync(row.UserName);
            ConfirmDialog.Show(this, ResendTitle, [result.Succeeded ? result.Value : result.Message],
                null, "OK", null, null, false);
        }
        finally
        {
            UpdateButtons();
        }
    }

    public static IReadOnlyList<string> ResendConfirmLines(string email)
        => new[]
        {
            email + " に、案内のメールをもう一度送ります。",
            "まだパスワードを決めていない社員には、パスワードを決める案内（新しいリンクは 72 時間有効）が届きます。もうパスワードがある社員には、この会社でも使えるようになった知らせが届きます。",
        };

    /// <summary>
    /// Being on the server, stopped employees included, is the only condition; the same check gates
    /// toggling through the server and unlocking on the server.
    /// </summary>
    public static bool CanResendInvite(UserListRow? row, System.Collections.Generic.ISet<string> onServer)
    {
        return row is not null && onServer.Contains(row.UserName.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// A local lock always allows unlocking. Otherwise the employee must be on the server; an
    /// unknown server lock list (null) allows it, and a known list requires the email to be in it.
    /// </summary>
    public static bool CanUnlock(UserListRow? row, bool lockedHere,
        System.Collections.Generic.ISet<string> onServer, System.Collections.Generic.ISet<string>? lockedOnServer)
    {
        if (lockedHere)
        {
            return true;
        }

        if (!CanResendInvite(row, onServer))
        {
            return false;
        }

        return lockedOnServer is null || lockedOnServer.Contains(row!.UserName.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// The file holds "member|direction", for example "UserName|Descending". The member must be
    /// DefaultSortMember or a property of UserListRow, and the direction must parse as a
    /// ListSortDirection. Anything else, a missing file, or an IO error gives the default order,
    /// ascending.
    /// </summary>
    public static (string Member, System.ComponentModel.ListSortDirection Direction) ReadSort()
    {
        try
        {
            if (System.IO.File.Exists(SortFile))
            {
                var parts = System.IO.File.ReadAllText(SortFile).Trim().Split('|', StringSplitOptions.None);
                if (parts is { Length: 2 })
                {
                    var member = parts[0];
                    var memberOk = member == DefaultSortMember
                        || typeof(UserListRow).GetProperty(member) is not null;
                    if (memberOk
                        && Enum.TryParse<System.ComponentModel.ListSortDirection>(parts[1], out var direction))
                    {
                        return (member, direction);
                    }
                }
            }
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
        }

        return (DefaultSortMember, System.ComponentModel.ListSortDirection.Ascending);
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the file with "member|direction"; IO and access
    /// errors are ignored.
    /// </summary>
    public static void SaveSort(string member, System.ComponentModel.ListSortDirection direction)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SortFile)!);
            System.IO.File.WriteAllText(SortFile, member + "|" + direction.ToString());
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // 覚えられなくても困るだけで済む
        }
    }

    /// <summary>
    /// A named member sorts by that member alone. The default member sorts by role rank, then
    /// registration order, then email, all ascending, whatever direction is passed.
    /// </summary>
    public static IReadOnlyList<System.ComponentModel.SortDescription> SortFor(
        string member, System.ComponentModel.ListSortDirection direction)
    {
        if (member != DefaultSortMember)
        {
            return new[] { new System.ComponentModel.SortDescription(member, direction) };
        }

        return new[]
        {
            new System.ComponentModel.SortDescription(nameof(UserListRow.RoleRank), System.ComponentModel.ListSortDirection.Ascending),
            new System.ComponentModel.SortDescription(nameof(UserListRow.RegisteredOrder), System.ComponentModel.ListSortDirection.Ascending),
            new System.ComponentModel.SortDescription(nameof(UserListRow.UserName), System.ComponentModel.ListSortDirection.Ascending),
        };
    }

    private void ApplySavedSort()
    {
        var (member, direction) = ReadSort();
        var view = CollectionViewSource.GetDefaultView(UsersGrid.ItemsSource);
        view.SortDescriptions.Clear();
        foreach (var description in SortFor(member, direction))
        {
            view.SortDescriptions.Add(description);
        }

        // Only the column whose SortMemberPath equals the saved member shows a sort direction; the
        // others are cleared.
        foreach (var column in UsersGrid.Columns)
        {
            column.SortDirection = column.SortMemberPath == member ? direction : null;
        }
    }
}
