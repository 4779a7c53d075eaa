/*
 * Issues, checks and revokes bearer session handles for a user and app in SQLite, storing only the
 * uppercase hex SHA-256 of each handle, so the raw handle leaves this class only through the
 * IssuedAuthSession that Issue returns. Issue first runs IsAppAllowed, which may seed a default
 * permission row, then inserts a session row with a random generation. Reauthorize must later
 * present the same handle, user, generation and app to find that row. SetAppPermission changes the
 * permission row and revokes that user's open sessions for the app in one transaction. All
 * timestamps come from the injected clock.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;
using System.Text;

namespace LandeRia.Storage;

/// <summary>Durable bearer verifier; only the SHA-256 hash of a handle is stored.</summary>
public sealed class SqliteAuthSessionAuthority : IAuthSessionAuthority
{
    private readonly AuthDatabase database;
    /// <summary>
    /// Issue times, expiry checks and revocation stamps all read this clock; without one,
    /// DateTime.UtcNow is used.
    /// </summary>
    private readonly Func<DateTime> clock;
    public SqliteAuthSessionAuthority(AuthDatabase database, Func<DateTime>? clock = null)
    { this.database = database; this.clock = clock ?? (() => DateTime.UtcNow); }
    public bool IsAppAllowed(int userId, string appId)
    {
        // For apps that are allowed by default, this may insert an allowed row first. An existing
        // row, even a denial, is left unchanged.
        EnsureInitialPermission(userId, appId);
        using var c = database.Open(); using var k = c.CreateCommand();
        k.CommandText = "SELECT COUNT(*) FROM AppPermissions p JOIN Users u ON u.Id=p.UserId WHERE p.UserId=$u AND p.AppId=$a AND p.Allowed=1 AND u.IsEnabled=1";
        k.Parameters.AddWithValue("$u", userId); k.Parameters.AddWithValue("$a", appId);
        // The join counts only a row with Allowed=1 whose user is enabled, so a missing row, a
        // denial or a disabled user all give 0.
        return Convert.ToInt32(k.ExecuteScalar()) == 1;
    }
    public IssuedAuthSession Issue(int userId, string appId, TimeSpan lifetime)
    {
        // A zero or negative lifetime is rejected before any database work, so no session is
        // stored already expired.
        if (lifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lifetime));
        if (!IsAppAllowed(userId, appId)) throw new UnauthorizedAccessException("user-or-app-not-allowed");
        // 32 random bytes give 44 Base64 characters, one of them '=' padding. Trimming that and
        // swapping '+' and '/' leaves a 43-character URL-safe handle.
        var handle = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The generation is 16 random bytes as 32 hex characters. Reauthorize needs it together
        // with the handle.
        var hash = Hash(handle); var generation = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var issued = clock(); var expires = issued.Add(lifetime);
        using var c = database.Open(); using var t = c.BeginTransaction(); using var k = c.CreateCommand(); k.Transaction = t;
        k.CommandText = "INSERT INTO AuthSessions(SessionIdHash,UserId,AppId,Generation,IssuedAt,ExpiresAt,RevokedAt) VALUES($h,$u,$a,$g,$i,$e,NULL)";
        k.Parameters.AddWithValue("$h", hash); k.Parameters.AddWithValue("$u", userId); k.Parameters.AddWithValue("$a", appId);
        k.Parameters.AddWithValue("$g", generation); k.Parameters.AddWithValue("$i", AuthDatabase.ToText(issued)); k.Parameters.AddWithValue("$e", AuthDatabase.ToText(expires));
        k.ExecuteNonQuery(); t.Commit(); return new IssuedAuthSession(handle, userId, generation, expires);
    }
    public ReauthorizeResult Reauthorize(ReauthorizeRequest request)
    {
        using var c = database.Open(); using var t = c.BeginTransaction(); using var k = c.CreateCommand(); k.Transaction = t;
        k.CommandText = """
SELECT u.Id,u.UserName,u.DisplayName,u.Role,u.PasswordHash,u.PasswordSalt,u.IsEnabled,
       u.DisabledAt,u.FailedAttempts,u.LockedUntil,u.LastLoginAt,u.CreatedAt,u.MustChangePassword,u.IsNotebookLmAllowed,
       s.ExpiresAt,s.RevokedAt,p.Allowed
FROM AuthSessions s JOIN Users u ON u.Id=s.UserId
LEFT JOIN AppPermissions p ON p.UserId=u.Id AND p.AppId=s.AppId
WHERE s.SessionIdHash=$h AND s.UserId=$u AND s.Generation=$g AND s.AppId=$a
""";
        k.Parameters.AddWithValue("$h", Hash(request.Handle)); k.Parameters.AddWithValue("$u", request.UserId);
        k.Parameters.AddWithValue("$g", request.Generation); k.Parameters.AddWithValue("$a", request.ExpectedAppId);
        // No row means the handle hash, user, generation or app differs. These cases are not told
        // apart.
        using var r = k.ExecuteReader(); if (!r.Read()) return ReauthorizeResult.Denied("session-mismatch");
        var expires = AuthDatabase.ParseTime(r.GetString(14));
        // Column 6 is IsEnabled, 15 is RevokedAt, 14 is ExpiresAt and 16 is the permission's
        // Allowed, which the LEFT JOIN makes NULL when no permission row exists. An expiry equal
        // to now counts as expired, and no default permission is seeded here.
        if (!r.GetBoolean(6) || !r.IsDBNull(15) || expires <= clock() || r.IsDBNull(16) || !r.GetBoolean(16))
            return ReauthorizeResult.Denied("inactive-revoked-expired-or-not-allowed");
        // Nullable time columns map to null. The Role text must be a UserRole name, or Enum.Parse
        // throws.
        var user = new StoredUser { Id = r.GetInt32(0), UserName = r.GetString(1), DisplayName = r.GetString(2), Role = Enum.Parse<UserRole>(r.GetString(3)), PasswordHash = r.GetString(4), PasswordSalt = r.GetString(5), IsEnabled = r.GetBoolean(6), DisabledAt = r.IsDBNull(7)?null:AuthDatabase.ParseTime(r.GetString(7)), FailedAttempts = r.GetInt32(8), LockedUntil = r.IsDBNull(9)?null:AuthDatabase.ParseTime(r.GetString(9)), LastLoginAt = r.IsDBNull(10)?null:AuthDatabase.ParseTime(r.GetString(10)), CreatedAt = AuthDatabase.ParseTime(r.GetString(11)), MustChangePassword = r.GetBoolean(12) };
        t.Commit(); return new ReauthorizeResult(true, user, expires, "allowed");
    }
    public void Revoke(string handle)
    {
        using var c = database.Open(); using var t = c.BeginTransaction(); using var k = c.CreateCommand(); k.Transaction = t;
        // Requiring RevokedAt IS NULL keeps the first revocation time. An unknown or already
        // revoked handle updates nothing and raises no error.
        k.CommandText = "UPDATE AuthSessions SET RevokedAt=$r WHERE SessionIdHash=$h AND RevokedAt IS NULL";
        k.Parameters.AddWithValue("$r", AuthDatabase.ToText(clock())); k.Parameters.AddWithValue("$h", Hash(handle)); k.ExecuteNonQuery(); t.Commit();
    }
    public void SetAppPermission(int userId, string appId, bool allowed)
    {
        using var c = database.Open(); using var t = c.BeginTransaction(); using var k = c.CreateCommand(); k.Transaction = t;
        // A new row starts at Generation 1. A conflicting row gets the new Allowed and UpdatedAt
        // and a generation one higher, so 3 becomes 4.
        k.CommandText = "INSERT INTO AppPermissions(UserId,AppId,Allowed,Generation,UpdatedAt) VALUES($u,$a,$v,1,$t)\r\nON CONFLICT(UserId,AppId) DO UPDATE SET Allowed=excluded.Allowed,Generation=AppPermissions.Generation+1,UpdatedAt=excluded.UpdatedAt";
        // One timestamp serves both statements, so the permission's UpdatedAt equals the sessions'
        // RevokedAt.
        var now = clock();
        k.Parameters.AddWithValue("$u", userId); k.Parameters.AddWithValue("$a", appId); k.Parameters.AddWithValue("$v", allowed ? 1 : 0); k.Parameters.AddWithValue("$t", AuthDatabase.ToText(now));
        k.ExecuteNonQuery();
        // The durable authority closes old authorizations at the same transaction that changes the access row.
        k.Parameters.Clear();
        // This runs for grants as well as denials, so any permission change ends every open
        // session for that user and app.
        k.CommandText = "UPDATE AuthSessions SET RevokedAt=$r WHERE UserId=$u AND AppId=$a AND RevokedAt IS NULL";
        k.Parameters.AddWithValue("$r", AuthDatabase.ToText(now));
        k.Parameters.AddWithValue("$u", userId); k.Parameters.AddWithValue("$a", appId);
        k.ExecuteNonQuery();
        t.Commit();
    }
    private void EnsureInitialPermission(int userId, string appId)
    {
        // Other apps get no seeded row and depend on SetAppPermission.
        if (!BrilevioAppIds.IsInitiallyAllowed(appId)) return;
        using var c = database.Open(); using var k = c.CreateCommand();
        // Selecting from Users limits seeding to an existing, enabled user; otherwise nothing is
        // inserted.
        k.CommandText = "INSERT OR IGNORE INTO AppPermissions(UserId,AppId,Allowed,Generation,UpdatedAt) SELECT Id,$a,1,1,$t FROM Users WHERE Id=$u AND IsEnabled=1";
        k.Parameters.AddWithValue("$a", appId); k.Parameters.AddWithValue("$t", AuthDatabase.ToText(clock())); k.Parameters.AddWithValue("$u", userId); k.ExecuteNonQuery();
    }
    /// <summary>
    /// Issue, Reauthorize and Revoke share this hash, so lookups match what was stored.
    /// </summary>
    private static string Hash(string handle) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(handle)));
}

/// <summary>Outcome of a session reauthorization against the SQLite store.</summary>
public sealed record ReauthorizeResult(
    bool Allowed,
    StoredUser? User,
    DateTime? ExpiresAtUtc,
    string Reason)
{
    /// <summary>
    /// A denial carries no user or expiry, only the reason text.
    /// </summary>
    public static ReauthorizeResult Denied(string reason) => new(false, null, null, reason);
}
