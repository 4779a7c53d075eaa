/*
 * Keeps user accounts in the SQLite Users table and marks rows in AuthSessions as revoked. Each
 * public method opens its own connection through AuthDatabase, runs one statement or one
 * transaction, and disposes everything before it returns. Passwords go in only as a hash and salt
 * from PasswordHasher, and timestamps come from the database clock through AuthDatabase.ToText.
 * Every read builds the SELECT text from SelectColumns and maps rows through Read, so those two
 * must keep the same column order. Disabling a user, or any successful profile update, revokes
 * that user's open sessions in the same transaction as the user change.
 */
using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>利用者を作った結果。</summary>
public sealed record AddUserResult(bool Success, int Id, string Message)
{
    /// <summary>
    /// A successful result carries the new row Id and an empty message.
    /// </summary>
    public static AddUserResult Succeeded(int id) => new(true, id, "");

    /// <summary>
    /// A failed result uses Id 0 because no row was written.
    /// </summary>
    public static AddUserResult Failed(string message) => new(false, 0, message);
}

/// <summary>ユーザーの置き場所。パスワードはハッシュだけを置く。平文は置かない。</summary>
public sealed class UserRepository
{
    /// <summary>
    /// Supplies every connection and the clock, so all methods work on the same database.
    /// </summary>
    private readonly AuthDatabase _db;

    public UserRepository(AuthDatabase database)
    {
        // A null database is rejected here so that later calls never need to check for it.
        _db = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Each read calls the database clock again, so timestamps follow whatever clock AuthDatabase
    /// was given.
    /// </summary>
    private DateTime Now
    {
        get
        {
            return _db.Clock();
        }
    }

    /// <summary>The database this repository works on.</summary>
    public AuthDatabase Database => _db;

    /// <summary>
    /// Administrator-created login account. The e-mail address is the login name,
    /// and the temporary password must be changed on first use.
    /// </summary>
    public AddUserResult AddByAdministrator(string email, string displayName, UserRole role, string temporaryPassword)
    {
        // Only this path applies the password rule before creating an account. Add on its own
        // checks only that the password is not empty.
        IReadOnlyList<string> problems = PasswordRule.調べる(temporaryPassword, email, role);
        if (problems.Count > 0)
        {
            // Each rule problem becomes one line, so two problems give a two-line message.
            return AddUserResult.Failed(string.Join(Environment.NewLine, problems));
        }

        // Administrator-created accounts are always flagged so that the password must be changed
        // at first login.
        return Add(email, displayName, role, temporaryPassword, mustChangePassword: true);
    }

    /// <summary>ユーザー作る。同じ名はひとつしか出来ない。</summary>
    public AddUserResult Add(string userName, string displayName, UserRole role, string password, bool mustChangePassword = false)
    {
        // The checks run from cheapest to costliest, and the database is reached only after the
        // input is well formed.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return AddUserResult.Failed("メールアドレスを入れてください。");
        }

        if (!UserIdentityRule.IsValidEmail(userName))
        {
            return AddUserResult.Failed("正しいメールアドレスを入れてください。");
        }

        if (string.IsNullOrEmpty(password))
        {
            return AddUserResult.Failed("パスワードを入れてください。");
        }

        if (Exists(userName))
        {
            return AddUserResult.Failed("その利用者名はすでに使われています。");
        }

        (string hash, string salt) = PasswordHasher.HashPassword(password);

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // New accounts start enabled with zero failures. The second statement returns the new row
        // id through the same ExecuteScalar call.
        command.CommandText =
            """
            INSERT INTO Users (UserName, DisplayName, Role, PasswordHash, PasswordSalt,
                               IsEnabled, FailedAttempts, CreatedAt, MustChangePassword)
            VALUES ($name, $display, $role, $hash, $salt, 1, 0, $created, $mustChange);
            SELECT last_insert_rowid();
            """;
        // The stored name is the NormalizeEmail form, while Exists and Find compare the trimmed
        // input case-insensitively.
        command.Parameters.AddWithValue("$name", UserIdentityRule.NormalizeEmail(userName));
        // A null display name is stored as an empty string, because Read calls GetString on this
        // column.
        command.Parameters.AddWithValue("$display", displayName ?? "");
        // The role is stored as its enum name, and Read parses it back with Enum.Parse.
        command.Parameters.AddWithValue("$role", role.ToString());
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$salt", salt);
        command.Parameters.AddWithValue("$created", AuthDatabase.ToText(Now));
        command.Parameters.AddWithValue("$mustChange", mustChangePassword ? 1 : 0);

        // last_insert_rowid comes back as a 64-bit value and is narrowed to int here.
        return AddUserResult.Succeeded(Convert.ToInt32(command.ExecuteScalar()));
    }

    /// <summary>その名前があるか。メールなら大文字小文字は問わない。</summary>
    public bool Exists(string userName)
    {
        // A blank name returns false without opening a connection.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return false;
        }

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // SQLite NOCASE folds only ASCII letters, so other characters must match exactly.
        command.CommandText = "SELECT COUNT(*) FROM Users WHERE UserName = $name COLLATE NOCASE;";
        command.Parameters.AddWithValue("$name", userName.Trim());
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// The column list ends with a trailing comma, so SelectColumns must always append the
    /// thirteenth column.
    /// </summary>
    private const string SelectColumnsBeforeMustChangePassword = """
        SELECT Id, UserName, DisplayName, Role, PasswordHash, PasswordSalt,
               IsEnabled, DisabledAt, FailedAttempts, LockedUntil, LastLoginAt, CreatedAt,
        """;

    /// <summary>
    /// Each access opens a connection and inspects the schema, so every read method makes two
    /// connections. If the table has no MustChangePassword column, a constant 0 takes its place,
    /// and Read still finds an int at ordinal 12. For example, such a table gives "... CreatedAt, 0
    /// AS MustChangePassword FROM Users ".
    /// </summary>
    private string SelectColumns
    {
        get
        {
            using SqliteConnection connection = _db.Open();
            string mustChangeColumn = ColumnExists(connection, "Users", nameof(StoredUser.MustChangePassword))
                ? nameof(StoredUser.MustChangePassword)
                : "0 AS " + nameof(StoredUser.MustChangePassword);
            // The trailing space lets callers append WHERE or ORDER BY directly.
            return SelectColumnsBeforeMustChangePassword + " " + mustChangeColumn + " FROM Users ";
        }
    }

    private static bool ColumnExists(SqliteConnection connection, string tableName, string columnName)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info([" + tableName + "]);";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column names are compared ignoring case, so "mustchangepassword" also counts as
            // present.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>全部の。利用者を開く画面用。</summary>
    public IReadOnlyList<StoredUser> GetAll()
    {
        var users = new List<StoredUser>();

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Sorting with NOCASE keeps "alice" and "Bob" in alphabetical order regardless of case.
        command.CommandText = SelectColumns + " ORDER BY UserName COLLATE NOCASE;";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            users.Add(Read(reader));
        }

        return users;
    }

    /// <summary>E-mail lookup without case or formatting ambiguity.</summary>
    public StoredUser? Find(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return null;
        }

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Find reads only the first matching row.
        command.CommandText = SelectColumns + " WHERE UserName = $name COLLATE NOCASE;";
        command.Parameters.AddWithValue("$name", userName.Trim());
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>番号で見る。</summary>
    public StoredUser? FindById(int id)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>権限と表示名を直す。</summary>
    public bool UpdateProfile(int id, string displayName, UserRole role)
    {
        // Passing null leaves the enabled state unchanged, but a matched row still revokes the
        // user's open sessions.
        return UpdateProfileAndStatus(id, displayName, role, null);
    }

    /// <summary>権限と表示名と、状態を、ひとつの直しで直す。</summary>
    public bool UpdateProfileAndStatus(int id, string displayName, UserRole role, bool? isEnabled)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires commands on a connection with an active transaction to
        // name it, or execution throws.
        command.Transaction = transaction;
        // COALESCE keeps IsEnabled when $enabled is null. On disable an existing DisabledAt is
        // kept, so disabling twice keeps the first time. On enable DisabledAt is cleared, and
        // otherwise it is left as it was.
        command.CommandText =
            """
            UPDATE Users
            SET DisplayName = $display,
                Role = $role,
                IsEnabled = COALESCE($enabled, IsEnabled),
                DisabledAt = CASE WHEN $enabled = 0 THEN COALESCE(DisabledAt, $at)
                                  WHEN $enabled = 1 THEN NULL ELSE DisabledAt END
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$display", displayName ?? "");
        command.Parameters.AddWithValue("$role", role.ToString());
        command.Parameters.AddWithValue("$id", id);
        // A null isEnabled is bound as DBNull, which drives the COALESCE and CASE branches above.
        command.Parameters.AddWithValue("$enabled", isEnabled is null ? DBNull.Value : (isEnabled.Value ? 1 : 0));
        command.Parameters.AddWithValue("$at", AuthDatabase.ToText(Now));
        // SQLite counts matched rows even when no value changes, so ok means only that the id
        // exists.
        bool ok = command.ExecuteNonQuery() > 0;

        // Any profile change, even to the display name alone, ends every unrevoked session for the
        // user.
        if (ok)
        {
            // The previous parameters are cleared before the command is reused for a different
            // statement.
            command.Parameters.Clear();
            command.CommandText = "UPDATE AuthSessions SET RevokedAt = $at WHERE UserId = $id AND RevokedAt IS NULL;";
            command.Parameters.AddWithValue("$at", AuthDatabase.ToText(Now));
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        // Commit also runs when no row matched, which ends a transaction that changed nothing.
        transaction.Commit();
        return ok;
    }

    /// <summary>Stores a local copy of a password that the server has already verified.</summary>
    public bool MirrorPasswordFromServer(int id, string serverVerifiedPassword)
    {
        // Unlike ResetPassword, this path applies no password rule and only rejects null or empty
        // input.
        if (string.IsNullOrEmpty(serverVerifiedPassword))
        {
            return false;
        }

        (string hash, string salt) = PasswordHasher.HashPassword(serverVerifiedPassword);

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Storing the password also clears the failure count, the lock and the mandatory-change
        // flag.
        command.CommandText =
            """
            UPDATE Users SET PasswordHash = $hash, PasswordSalt = $salt,
                             FailedAttempts = 0, LockedUntil = NULL,
                             MustChangePassword = 0
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$salt", salt);
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>パスワードを決め直す。決まりに合わないときは何もしない。</summary>
    public bool ResetPassword(int id, string newPassword)
    {
        // The user is loaded first so the rule can be checked against that user's name and role.
        // An unknown id returns false.
        var user = FindById(id);
        if (user is null || PasswordRule.調べる(newPassword, user.UserName, user.Role).Count > 0)
        {
            return false;
        }

        (string hash, string salt) = PasswordHasher.HashPassword(newPassword);

        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The same clears as when mirroring a password apply, so a reset also unlocks the account.
        command.CommandText =
            """
            UPDATE Users SET PasswordHash = $hash, PasswordSalt = $salt,
                             FailedAttempts = 0, LockedUntil = NULL,
                             MustChangePassword = 0
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$hash", hash);
        command.Parameters.AddWithValue("$salt", salt);
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>Sets the mandatory-change flag for an account.</summary>
    public bool SetMustChangePassword(int userId, bool value)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The flag is stored as 1 or 0. The return value reports whether the id matched.
        command.CommandText = "UPDATE Users SET MustChangePassword = $value WHERE Id = $id;";
        command.Parameters.AddWithValue("$value", value ? 1 : 0);
        command.Parameters.AddWithValue("$id", userId);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>止める。入れなくなり、開いているセッションも取り消す。</summary>
    public bool Disable(int id)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Unlike UpdateProfileAndStatus, this overwrites DisabledAt on every call.
        command.CommandText = "UPDATE Users SET IsEnabled = 0, DisabledAt = $at WHERE Id = $id;";
        command.Parameters.AddWithValue("$at", AuthDatabase.ToText(Now));
        command.Parameters.AddWithValue("$id", id);
        bool ok = command.ExecuteNonQuery() > 0;

        if (ok)
        {
            command.Parameters.Clear();
            // Revocation runs only if the user row matched, and it commits with the disable.
            command.CommandText = "UPDATE AuthSessions SET RevokedAt = $at WHERE UserId = $id AND RevokedAt IS NULL;";
            command.Parameters.AddWithValue("$at", AuthDatabase.ToText(Now));
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return ok;
    }

    /// <summary>戻す。止めた日は消す。</summary>
    public bool Enable(int id)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Enabling leaves sessions alone, so sessions revoked by Disable stay revoked.
        command.CommandText = "UPDATE Users SET IsEnabled = 1, DisabledAt = NULL WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>時間の錠だけを解いて数え直す。</summary>
    public bool Unlock(int id)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Unlock resets the failure count and lock only, and does not change IsEnabled.
        command.CommandText = "UPDATE Users SET FailedAttempts = 0, LockedUntil = NULL WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>誤りの数と時間の錠。</summary>
    public void SetFailure(int id, int failedAttempts, DateTime? lockedUntil)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The caller computes the count and the lock time. An unknown id is ignored without error.
        command.CommandText = "UPDATE Users SET FailedAttempts = $count, LockedUntil = $until WHERE Id = $id;";
        command.Parameters.AddWithValue("$count", failedAttempts);
        // A null from ToText is bound as DBNull, which clears any lock.
        command.Parameters.AddWithValue("$until", (object?)AuthDatabase.ToText(lockedUntil) ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>正しく入れたしるし。</summary>
    public void MarkLoggedIn(int id, DateTime at)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = connection.CreateCommand();
        // A successful login resets the failure count and lock along with the last-login time.
        command.CommandText = "UPDATE Users SET FailedAttempts = 0, LockedUntil = NULL, LastLoginAt = $at WHERE Id = $id;";
        command.Parameters.AddWithValue("$at", AuthDatabase.ToText(at));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The ordinals must match the SelectColumns order. An unknown role text makes Enum.Parse
    /// throw, and a NULL CreatedAt makes GetString throw.
    /// </summary>
    private static StoredUser Read(SqliteDataReader reader)
    {
        return new StoredUser
        {
            Id = reader.GetInt32(0),
            UserName = reader.GetString(1),
            DisplayName = reader.GetString(2),
            Role = Enum.Parse<UserRole>(reader.GetString(3)),
            PasswordHash = reader.GetString(4),
            PasswordSalt = reader.GetString(5),
            IsEnabled = reader.GetInt32(6) != 0,
            DisabledAt = AuthDatabase.ParseTimeOrNull(reader.IsDBNull(7) ? null : reader.GetString(7)),
            FailedAttempts = reader.GetInt32(8),
            LockedUntil = AuthDatabase.ParseTimeOrNull(reader.IsDBNull(9) ? null : reader.GetString(9)),
            LastLoginAt = AuthDatabase.ParseTimeOrNull(reader.IsDBNull(10) ? null : reader.GetString(10)),
            CreatedAt = AuthDatabase.ParseTime(reader.GetString(11)),
            MustChangePassword = reader.GetInt32(12) != 0,
        };
    }
}
