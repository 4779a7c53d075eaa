namespace LandeRia.Storage;

/// <summary>How many wrong passwords lock an account, for how long, and how long a session lasts.</summary>
public sealed class LoginPolicy
{
    public int MaxFailedAttempts { get; init; } = 5;
    public int LockMinutes { get; init; } = 30;
    public int SessionHours { get; init; } = 12;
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
