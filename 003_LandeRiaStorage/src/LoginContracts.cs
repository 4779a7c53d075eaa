namespace LandeRia.Storage;

/// <summary>How many wrong passwords lock an account, for how long, and how long a session lasts.</summary>
public sealed class LoginPolicy
{
    public int MaxFailedAttempts { get; init; } = 5;
    public int LockMinutes { get; init; } = 30;
    public int SessionHours { get; init; } = 12;

    /// <summary>
    /// The policy saved in the ledger under tenantId (failed attempts before the lock, lock minutes). With nothing saved, or a
    /// ledger that cannot be opened (the offline cache answers that login), the defaults stay.
    /// </summary>
    public static LoginPolicy Saved(AuthDatabase database, string tenantId)
    {
        try
        {
            var saved = new AuthenticationPolicyAdministration(database)
                .Read(new AuthenticationPolicyAdminContext(tenantId, 0, IsTenantAdmin: true, SessionValid: true)).Payload;
            return new LoginPolicy { MaxFailedAttempts = saved.MaxFailedAttempts, LockMinutes = saved.LockoutMinutes };
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            return new LoginPolicy();
        }
    }
}

/// <summary>Stored by name in LoginLogs.Result.</summary>
public enum LoginResult
{
    Success,
    InvalidPassword,
    Denied,
    Disabled,
    TemporarilyLocked,
}

public sealed record LoginSession(string Token, int UserId, DateTime IssuedAt, DateTime ExpiresAt);

public sealed record LoginResponse(LoginResult PublicResult, LoginSession? Session);

public sealed record LoginRecord(DateTime At, string UserName, LoginResult Result, string? Note);
