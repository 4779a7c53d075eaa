/*
 * Creates and versions the SQLite schema for accounts, login logs, app permissions, sessions,
 * identity mappings, AI access policies, a notification outbox, authentication policies and AI
 * prompts, and supplies shared helpers for connections and UTC timestamp text. The constructor
 * fixes the database path and an unpooled connection string. Open gives callers a fresh connection
 * with foreign keys enabled. Initialize uses one such connection to register ordered migration
 * steps, mark a pre-existing unversioned Users table as version 1, run the migration, and then
 * publish its latest version in a static property. Times are stored as second-precision invariant
 * text that ToText writes and ParseTime reads back, so both sides depend on TimeFormat.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AltaRo;

namespace LandeRia.Storage;

public sealed class AuthDatabase
{
    /// <summary>
    /// Built once in the constructor with pooling turned off, so every Open creates a new physical
    /// connection from this string.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>SQLite DATETIME와 정렬 가능한 고정 UTC 저장 형식입니다.</summary>
    internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// The folder and file name joined together. The constructor creates the folder; SQLite creates
    /// the file itself on the first Open.
    /// </summary>
    public string DatabasePath { get; }
    /// <summary>
    /// A replaceable time source that can be set after construction. By default it returns the
    /// current UTC time, which fits the UTC text that ToText stores.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Checks both arguments before touching the file system, so a null, empty or whitespace-only
    /// folder or file name throws ArgumentException and creates nothing.
    /// </summary>
    public AuthDatabase(string folder, string fileName = "landeria.db")
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ArgumentException("folder is required.", nameof(folder));
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("fileName is required.", nameof(fileName));
        }

        // CreateDirectory does nothing when the folder already exists, so building several
        // instances over the same folder works.
        Directory.CreateDirectory(folder);
        DatabasePath = Path.Combine(folder, fileName);

        // 호출자가 DB 파일을 안정적으로 지울 수 있도록
        // 호출마다 커넥션을 만들고 닫아 핸들이 유지되지 않게 한다.
        // Pooling=false는 "Close/Dispose했지만 풀에
        // 연결이 남아(Pooling=true 기본값) 파일 핸들/WAL이 계속 유지되는" 문제를 막는다.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Pooling = false,
        }.ToString();
    }

    /// <summary>쓰기 가능한 SQLite 연결을 엽니다.</summary>
    public SqliteConnection Open()
    {
        // A new connection is made on every call; it shares nothing with earlier connections
        // because pooling is off.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite leaves foreign key enforcement off by default and keeps the setting per
        // connection, so it has to be issued on each new connection. Without it, the REFERENCES
        // clauses in the schema below are not checked.
        Execute(connection, "PRAGMA foreign_keys = ON;");
        // The caller owns the returned open connection and must dispose it, or the file handle
        // stays held.
        return connection;
    }

    /// <summary>
    /// Must finish before other code reads LatestVersion, which keeps its default of 0 until a run
    /// completes without throwing.
    /// </summary>
    public void Initialize()
    {
        // One connection serves the whole run. It is disposed when the method returns, including
        // when a step throws.
        using var connection = Open();
        // The gateway wraps this same connection, so the version read, the seed write and every
        // step share one connection and its foreign key setting.
        var database = new BrilevioSqliteGateway(connection);

        // Steps are registered in a fixed order, and later ones depend on earlier results. The
        // Users rebuild copies the columns added by the two steps before it, and later tables
        // reference Users and ProvisionUserOperations. A later step also adds
        // AuthenticationPolicyOperations and AuthenticationPolicyAudit, whose CHECK requires
        // PayloadHash to be exactly 64 characters long.
        var migration = new BrilevioDbMigration()
            .AddStep(db =>
            {
                // COLLATE NOCASE on UserName makes the UNIQUE constraint ignore ASCII letter case,
                // so names that differ only in that case cannot both be inserted. New rows start
                // enabled, with zero failed attempts and the User role.
                db.Execute("""
                           CREATE TABLE IF NOT EXISTS Users (
                               Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                               UserName       TEXT    NOT NULL UNIQUE COLLATE NOCASE,
                               DisplayName    TEXT    NOT NULL DEFAULT '',
                               Role           TEXT    NOT NULL DEFAULT 'User'
                                              CHECK (Role IN ('Admin', 'User')),
                               PasswordHash   TEXT    NOT NULL,
                               PasswordSalt   TEXT    NOT NULL,
                               IsEnabled      INTEGER NOT NULL DEFAULT 1,
                               DisabledAt     TEXT    NULL,
                               FailedAttempts INTEGER NOT NULL DEFAULT 0,
                               LockedUntil    TEXT    NULL,
                               LastLoginAt    TEXT    NULL,
                               CreatedAt      TEXT    NOT NULL
                           );
                           """);

                // Log rows keep the user name as plain text with no foreign key. A row can
                // therefore be written for a name that matches no user.
                db.Execute("""
                           CREATE TABLE IF NOT EXISTS LoginLogs (
                               Id       INTEGER PRIMARY KEY AUTOINCREMENT,
                               At       TEXT NOT NULL,
                               UserName TEXT NOT NULL,
                               Result   TEXT NOT NULL,
                               Note     TEXT NOT NULL DEFAULT ''
                           );
                           """);

                // Indexes the timestamp column so that filtering or ordering logs by At does not
                // scan the whole table.
                db.Execute("""
                           CREATE INDEX IF NOT EXISTS IX_LoginLogs_At ON LoginLogs (At);
                           """);
            })
            .AddStep(db =>
            {
                // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given.
                // DEFAULT 0 fills every existing row, and the CHECK limits the column to 0 and 1.
                db.Execute("""
                           ALTER TABLE Users ADD COLUMN MustChangePassword INTEGER NOT NULL DEFAULT 0 CHECK (MustChangePassword IN (0, 1));
                           """);
            })
            .AddStep(db =>
            {
                // Uses the same pattern as the previous step: existing users get 0, and only 0 or
                // 1 can be stored.
                db.Execute("""
                           ALTER TABLE Users ADD COLUMN IsNotebookLmAllowed INTEGER NOT NULL DEFAULT 0 CHECK (IsNotebookLmAllowed IN (0, 1));
                           """);
            })
            .AddStep(db =>
            {
                // SQLite's ALTER TABLE cannot change an existing table's constraints. The table is
                // therefore renamed so that Users can be recreated and refilled from the renamed
                // copy.
                db.Execute("ALTER TABLE Users RENAME TO Users_LegacyRoleV3;");
                // The copy keeps each Id, so rows that refer to a user by Id still match. Any Role
                // other than exactly 'Admin' is written as 'User', so every copied row passes the
                // new CHECK.
                db.Execute("""
                           CREATE TABLE Users (
                               Id INTEGER PRIMARY KEY AUTOINCREMENT,
                               UserName TEXT NOT NULL UNIQUE COLLATE NOCASE,
                               DisplayName TEXT NOT NULL DEFAULT '',
                               Role TEXT NOT NULL DEFAULT 'User' CHECK (Role IN ('Admin', 'User')),
                               PasswordHash TEXT NOT NULL,
                               PasswordSalt TEXT NOT NULL,
                               IsEnabled INTEGER NOT NULL DEFAULT 1,
                               DisabledAt TEXT NULL,
                               FailedAttempts INTEGER NOT NULL DEFAULT 0,
                               LockedUntil TEXT NULL,
                               LastLoginAt TEXT NULL,
                               CreatedAt TEXT NOT NULL,
                               MustChangePassword INTEGER NOT NULL DEFAULT 0 CHECK (MustChangePassword IN (0, 1)),
                               IsNotebookLmAllowed INTEGER NOT NULL DEFAULT 0 CHECK (IsNotebookLmAllowed IN (0, 1))
                           );
                           INSERT INTO Users (
                               Id, UserName, DisplayName, Role, PasswordHash, PasswordSalt,
                               IsEnabled, DisabledAt, FailedAttempts, LockedUntil, LastLoginAt, CreatedAt,
                               MustChangePassword, IsNotebookLmAllowed)
                           SELECT Id, UserName, DisplayName,
                               CASE WHEN Role = 'Admin' THEN 'Admin' ELSE 'User' END,
                               PasswordHash, PasswordSalt, IsEnabled, DisabledAt, FailedAttempts,
                               LockedUntil, LastLoginAt, CreatedAt, MustChangePassword, IsNotebookLmAllowed
                           FROM Users_LegacyRoleV3;
                           """);
            })
            .AddStep(db =>
            {
                // The (UserId, AppId) key allows one permission row per user and app. INSERT OR
                // IGNORE skips pairs that already exist, and only enabled users get the two
                // default grants. CURRENT_TIMESTAMP produces UTC text in the same 'YYYY-MM-DD
                // HH:MM:SS' shape as TimeFormat, so ParseTime can read these UpdatedAt values.
                db.Execute("""
                           CREATE TABLE IF NOT EXISTS AppPermissions (
                               UserId INTEGER NOT NULL,
                               AppId TEXT NOT NULL,
                               Allowed INTEGER NOT NULL CHECK (Allowed IN (0, 1)),
                               Generation INTEGER NOT NULL DEFAULT 1,
                               UpdatedAt TEXT NOT NULL,
                               PRIMARY KEY (UserId, AppId),
                               FOREIGN KEY (UserId) REFERENCES Users(Id)
                           );
                           CREATE TABLE IF NOT EXISTS AuthSessions (
                               SessionIdHash TEXT PRIMARY KEY,
                               UserId INTEGER NOT NULL,
                               AppId TEXT NOT NULL,
                               Generation TEXT NOT NULL,
                               IssuedAt TEXT NOT NULL,
                               ExpiresAt TEXT NOT NULL,
                               RevokedAt TEXT NULL,
                               FOREIGN KEY (UserId) REFERENCES Users(Id)
                           );
                           CREATE INDEX IF NOT EXISTS IX_AuthSessions_UserId ON AuthSessions(UserId);
                           INSERT OR IGNORE INTO AppPermissions(UserId, AppId, Allowed, Generation, UpdatedAt)
                               SELECT Id, 'brilevio.progressboard', 1, 1, CURRENT_TIMESTAMP FROM Users WHERE IsEnabled = 1;
                           INSERT OR IGNORE INTO AppPermissions(UserId, AppId, Allowed, Generation, UpdatedAt)
                               SELECT Id, 'brilevio.partnerboard', 1, 1, CURRENT_TIMESTAMP FROM Users WHERE IsEnabled = 1;
                           """);
            })
            .AddStep(db =>
            {
                // Operations are keyed by OperationId. The UNIQUE constraint on the audit table's
                // OperationId allows at most one audit row per operation, so inserting a second
                // audit row for the same operation fails.
                db.Execute("""
                           CREATE TABLE IF NOT EXISTS ProvisionUserOperations (
                               OperationId TEXT PRIMARY KEY,
                               IntentFingerprint TEXT NOT NULL,
                               ActorUserId INTEGER NOT NULL,
                               UserId INTEGER NOT NULL,
                               CreatedAt TEXT NOT NULL,
                               FOREIGN KEY (ActorUserId) REFERENCES Users(Id),
                               FOREIGN KEY (UserId) REFERENCES Users(Id)
                           );
                           CREATE TABLE IF NOT EXISTS ProvisionUserAudit (
                               Id INTEGER PRIMARY KEY AUTOINCREMENT,
                               OperationId TEXT NOT NULL UNIQUE,
                               ActorUserId INTEGER NOT NULL,
                               UserId INTEGER NOT NULL,
                               NormalizedEmail TEXT NOT NULL,
                               DisplayName TEXT NOT NULL,
                               Role TEXT NOT NULL CHECK (Role IN ('Admin','User')),
                               Result TEXT NOT NULL,
                               At TEXT NOT NULL,
                               FOREIGN KEY (ActorUserId) REFERENCES Users(Id),
                               FOREIGN KEY (UserId) REFERENCES Users(Id)
                           );
                           CREATE INDEX IF NOT EXISTS IX_ProvisionUserAudit_At ON ProvisionUserAudit(At);
                           """);
            })
        .AddStep(db =>
        {
            // Both indexes are partial and cover only rows with IsActive=1. For example, two rows
            // with the same AppId, TenantId and TypedUserId are accepted when one is inactive, but
            // a second active row is rejected by the unique index. Inactive mappings can therefore
            // pile up while each typed user keeps at most one active mapping.
            db.Execute("""
                       CREATE TABLE IF NOT EXISTS ApplicationProjectTenantMappings (
                           AppId TEXT NOT NULL,
                           ProjectId TEXT NOT NULL,
                           TenantId TEXT NOT NULL,
                           MappingGeneration INTEGER NOT NULL CHECK (MappingGeneration > 0),
                           IsActive INTEGER NOT NULL CHECK (IsActive IN (0,1)),
                           UpdatedAt TEXT NOT NULL,
                           PRIMARY KEY (AppId, ProjectId)
                       );
                       CREATE INDEX IF NOT EXISTS IX_ApplicationProjectTenantMappings_ActiveTenant
                           ON ApplicationProjectTenantMappings(AppId, TenantId) WHERE IsActive=1;
                       CREATE TABLE IF NOT EXISTS ApplicationUserIdentityMappings (
                           CommonUserId INTEGER NOT NULL,
                           AppId TEXT NOT NULL,
                           TenantId TEXT NOT NULL,
                           TypedUserId TEXT NOT NULL,
                           MappingGeneration INTEGER NOT NULL CHECK (MappingGeneration > 0),
                           IsActive INTEGER NOT NULL CHECK (IsActive IN (0,1)),
                           UpdatedAt TEXT NOT NULL,
                           PRIMARY KEY (CommonUserId, AppId, TenantId),
                           FOREIGN KEY (CommonUserId) REFERENCES Users(Id)
                       );
                       CREATE UNIQUE INDEX IF NOT EXISTS UX_ApplicationUserIdentityMappings_ActiveTypedUser
                           ON ApplicationUserIdentityMappings(AppId,TenantId,TypedUserId) WHERE IsActive=1;
                       CREATE TABLE IF NOT EXISTS ApplicationIdentityOperations (
                           OperationId TEXT PRIMARY KEY,
                           IntentFingerprint TEXT NOT NULL,
                           OperationKind TEXT NOT NULL,
                           AppId TEXT NOT NULL,
                           ProjectId TEXT NULL,
                           CommonUserId INTEGER NULL,
                           TenantId TEXT NOT NULL,
                           TypedUserId TEXT NULL,
                           MappingGeneration INTEGER NOT NULL,
                           CreatedAt TEXT NOT NULL
                       );
                       CREATE TABLE IF NOT EXISTS ApplicationIdentityAudit (
                           Id INTEGER PRIMARY KEY AUTOINCREMENT,
                           OperationId TEXT NOT NULL UNIQUE,
                           OperationKind TEXT NOT NULL,
                           AppId TEXT NOT NULL,
                           ProjectId TEXT NULL,
                           CommonUserId INTEGER NULL,
                           TenantId TEXT NOT NULL,
                           TypedUserId TEXT NULL,
                           MappingGeneration INTEGER NOT NULL,
                           Result TEXT NOT NULL,
                           At TEXT NOT NULL
                       );
                       CREATE INDEX IF NOT EXISTS IX_ApplicationIdentityAudit_At ON ApplicationIdentityAudit(At);
                       """);
        })
        .AddStep(db => db.Execute("""
            CREATE TABLE IF NOT EXISTS AiAccessPolicies (
                TenantId TEXT NOT NULL, CommonUserId INTEGER NOT NULL, AppId TEXT NOT NULL,
                PolicyVersion INTEGER NOT NULL CHECK(PolicyVersion>0), Enabled INTEGER NOT NULL CHECK(Enabled IN(0,1)),
                ValidUntilUtc TEXT NOT NULL, RevokedAtUtc TEXT NULL, AuthorityVersion TEXT NOT NULL, UpdatedAtUtc TEXT NOT NULL,
                PRIMARY KEY(TenantId,CommonUserId,AppId), FOREIGN KEY(CommonUserId) REFERENCES Users(Id)
            );
            CREATE TABLE IF NOT EXISTS AiAccessPolicyFeatures (
                TenantId TEXT NOT NULL, CommonUserId INTEGER NOT NULL, AppId TEXT NOT NULL, FeatureCode TEXT NOT NULL,
                PRIMARY KEY(TenantId,CommonUserId,AppId,FeatureCode),
                FOREIGN KEY(TenantId,CommonUserId,AppId) REFERENCES AiAccessPolicies(TenantId,CommonUserId,AppId)
            );
            CREATE TABLE IF NOT EXISTS AiAccessPolicyOperations (
                OperationId TEXT PRIMARY KEY, IntentFingerprint TEXT NOT NULL, TenantId TEXT NOT NULL, CommonUserId INTEGER NOT NULL,
                AppId TEXT NOT NULL, PolicyVersion INTEGER NOT NULL, ResultCode TEXT NOT NULL, AtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS AiAccessPolicyAudit (
                OperationId TEXT PRIMARY KEY, ActorCommonUserId INTEGER NOT NULL, TenantId TEXT NOT NULL, TargetCommonUserId INTEGER NOT NULL,
                AppId TEXT NOT NULL, OldVersion INTEGER NOT NULL, NewVersion INTEGER NOT NULL, ChangeKind TEXT NOT NULL, IntentFingerprint TEXT NOT NULL, AtUtc TEXT NOT NULL
            );
            """))
        .AddStep(db => db.Execute("""
            CREATE TABLE IF NOT EXISTS UserRegistrationNotificationOutbox (
                NotificationId TEXT PRIMARY KEY,
                ProvisionOperationId TEXT NOT NULL UNIQUE,
                UserId INTEGER NOT NULL,
                RecipientEmail TEXT NOT NULL,
                Subject TEXT NOT NULL,
                Body TEXT NOT NULL,
                SnapshotFingerprint TEXT NOT NULL,
                State TEXT NOT NULL CHECK (State IN ('Pending','Sending','Sent','Failed')),
                AttemptCount INTEGER NOT NULL DEFAULT 0 CHECK (AttemptCount >= 0),
                ProviderResultFingerprint TEXT NOT NULL DEFAULT '',
                ProviderReferenceHash TEXT NOT NULL DEFAULT '',
                LastSafeErrorCode TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                FOREIGN KEY (ProvisionOperationId) REFERENCES ProvisionUserOperations(OperationId),
                FOREIGN KEY (UserId) REFERENCES Users(Id)
            );
            CREATE INDEX IF NOT EXISTS IX_UserRegistrationNotificationOutbox_State
                ON UserRegistrationNotificationOutbox(State, CreatedAt);
            CREATE TABLE IF NOT EXISTS UserRegistrationNotificationSendOperations (
                SendOperationId TEXT PRIMARY KEY,
                NotificationId TEXT NOT NULL,
                IntentFingerprint TEXT NOT NULL,
                ResultState TEXT NOT NULL,
                ProviderResultFingerprint TEXT NOT NULL,
                At TEXT NOT NULL,
                FOREIGN KEY (NotificationId) REFERENCES UserRegistrationNotificationOutbox(NotificationId)
            );
            """))
        .AddStep(db => db.Execute("""
            CREATE TABLE IF NOT EXISTS AuthenticationPolicies (
                TenantId TEXT PRIMARY KEY,
                AuthPolicyVersion INTEGER NOT NULL CHECK(AuthPolicyVersion > 0),
                MfaPolicyVersion INTEGER NOT NULL CHECK(MfaPolicyVersion > 0),
                LockoutPolicyVersion INTEGER NOT NULL CHECK(LockoutPolicyVersion > 0),
                MfaRequired INTEGER NOT NULL CHECK(MfaRequired IN (0,1)),
                MaxFailedAttempts INTEGER NOT NULL CHECK(MaxFailedAttempts BETWEEN 1 AND 100),
                LockoutMinutes INTEGER NOT NULL CHECK(LockoutMinutes BETWEEN 1 AND 10080),
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS AuthenticationPolicyOperations (
                OperationId TEXT PRIMARY KEY,
                TenantId TEXT NOT NULL,
                PayloadHash TEXT NOT NULL CHECK(length(PayloadHash)=64),
                ResultCode TEXT NOT NULL,
                AuthPolicyVersion INTEGER NOT NULL,
                MfaPolicyVersion INTEGER NOT NULL,
                LockoutPolicyVersion INTEGER NOT NULL,
                AtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS AuthenticationPolicyAudit (
                OperationId TEXT PRIMARY KEY,
                TenantId TEXT NOT NULL,
                ActorUserId INTEGER NOT NULL,
                OldAuthPolicyVersion INTEGER NOT NULL,
                NewAuthPolicyVersion INTEGER NOT NULL,
                PayloadHash TEXT NOT NULL CHECK(length(PayloadHash)=64),
                AtUtc TEXT NOT NULL
            );
            """))
        .AddStep(db => db.Execute("""
            CREATE TABLE IF NOT EXISTS CompanyAiPrompts (
                TenantId TEXT NOT NULL, AppId TEXT NOT NULL, PromptVersion INTEGER NOT NULL CHECK(PromptVersion>0),
                PromptText TEXT NOT NULL, UpdatedByUserId INTEGER NOT NULL, UpdatedAtUtc TEXT NOT NULL,
                PRIMARY KEY(TenantId,AppId)
            );
            CREATE TABLE IF NOT EXISTS CompanyAiPromptOperations (
                OperationId TEXT PRIMARY KEY, IntentFingerprint TEXT NOT NULL, TenantId TEXT NOT NULL,
                AppId TEXT NOT NULL, PromptVersion INTEGER NOT NULL, AtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS CompanyAiPromptAudit (
                OperationId TEXT PRIMARY KEY, ActorUserId INTEGER NOT NULL, TenantId TEXT NOT NULL,
                AppId TEXT NOT NULL, OldVersion INTEGER NOT NULL, NewVersion INTEGER NOT NULL,
                IntentFingerprint TEXT NOT NULL, AtUtc TEXT NOT NULL
            );
            """));

        // 버전 기록 없이 기존 Users 테이블이 있으면 v1로 시드합니다.
        if (database.ReadVersion() == 0 && TableExists(connection, "Users"))
        {
            // When no version is recorded but Users already exists, the first step's tables are
            // already present. Recording 1 here marks that before the run. If the ADD COLUMN step
            // ran again on a table that already had the column, SQLite would fail with a duplicate
            // column error.
            database.WriteVersion(1);
        }

        // Runs after the seed, so the migration sees the version written just above.
        migration.Run(database);
        // Reached only when Run returns normally. A failed run leaves the previous value in place.
        LatestVersion = migration.LatestVersion;
    }

    /// <summary>
    /// Static, so it is shared by every instance and reflects whichever Initialize finished last.
    /// </summary>
    public static int LatestVersion { get; private set; }

    /// <summary>
    /// Compares against sqlite_master with '=', which uses binary collation, so the name must match
    /// in exact case.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        // The name is bound as a parameter rather than spliced into the SQL text.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", tableName);
        // COUNT(*) comes back as a 64-bit integer. It is converted to int and is 1 when the table
        // is present.
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    internal static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the value as is: the DateTime kind is neither checked nor converted, so callers must
    /// pass UTC. Fractional seconds are dropped, so a value at 12.450 seconds is stored as 12 and
    /// comes back without its 450 ms.
    /// </summary>
    internal static string ToText(DateTime value) => value.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, which suits nullable columns such as LockedUntil or DisabledAt.
    /// </summary>
    internal static string? ToText(DateTime? value) => value is null ? null : ToText(value.Value);

    /// <summary>
    /// Accepts only the exact TimeFormat shape and throws FormatException otherwise. The result has
    /// DateTimeKind.Unspecified, even though the text is stored as UTC.
    /// </summary>
    internal static DateTime ParseTime(string text) =>
        DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null and empty text both mean no time. Any other text goes through ParseTime and can throw
    /// for the same reasons.
    /// </summary>
    internal static DateTime? ParseTimeOrNull(string? text) =>
        string.IsNullOrEmpty(text) ? null : ParseTime(text);
}
