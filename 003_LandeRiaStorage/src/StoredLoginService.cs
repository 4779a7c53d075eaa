using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace LandeRia.Storage;

/// <summary>
/// App-facing login authority backed by the auth database, with in-memory sessions
/// and an offline daily cache as fallback.
/// </summary>
public sealed class StoredLoginService
{
    private readonly AuthDatabase _db;
    private readonly UserRepository _users;
    private readonly LoginLogRepository _logs;
    private readonly LoginPolicy _policy;
    private readonly OfflineLoginCache _offlineCache;
    /// <summary>
    /// Sessions live only in this instance's memory and are lost when it is recreated.
    /// </summary>
    private readonly Dictionary<string, LoginSession> _sessions = new();

    public StoredLoginService(AuthDatabase database, LoginPolicy? policy = null,
        OfflineLoginCache? offlineCache = null)
    {
        _db = database ?? throw new ArgumentNullException(nameof(database));
        _users = new UserRepository(database);
        _logs = new LoginLogRepository(database);
        _policy = policy ?? new LoginPolicy();
        // The default cache shares the database clock, so cache expiry and login times agree.
        _offlineCache = offlineCache ?? new OfflineLoginCache(clock: database.Clock);
    }

    public LoginPolicy Policy => _policy;

    /// <summary>The last fallback verdict; used by the UI for a fail-safe technical message.</summary>
    public OfflineLoginResult? LastOfflineResult { get; private set; }

    /// <summary>
    /// The most recent non-secret failure to update the offline daily cache.  A cache write
    /// failure must never convert an already-successful database login into an error.
    /// </summary>
    public string? LastOfflineCacheErrorCode { get; private set; }

    /// <summary>
    /// Tries the authoritative database first and falls back to a locally opened daily cache only when
    /// the database/network path is unavailable.  A definitive deny, disabled, or temporary-lock answer
    /// from the live database is never overridden.
    /// </summary>
    public LoginResponse LoginOfflineAware(string userName, string password)
    {
        // Reset so both properties describe only this call.
        LastOfflineResult = null;
        LastOfflineCacheErrorCode = null;
        LoginResponse response;
        try
        {
            // Only I/O, access and SQLite exceptions fall back to the cache; any other exception
            // propagates.
            response = Login(userName, password);
        }
        catch (Exception exception) when (exception is System.IO.IOException or
            UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Fail-safe: if the database cannot be opened or written, the cache below
            // allows only a previously-known, unexpired account.
            LastOfflineResult = _offlineCache.FindValid(userName, password);
            // The offline path writes no login log entry, because the database is unavailable.
            if (!LastOfflineResult.CanLogin)
                return new LoginResponse(LoginResult.Denied, null);
            var now = _db.Clock();
            // An offline session has user id 0, since no database id was read.
            var session = new LoginSession(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), 0, now, now.AddHours(_policy.SessionHours));
            _sessions[session.Token] = session;
            return new LoginResponse(LoginResult.Success, session);
        }
        // The user is read again after the successful login so the cache stores current state.
        if (response.PublicResult == LoginResult.Success)
        {
            // A fresh success is the authoritative password proof.  Updating the encrypted
            // daily cache must not be able to turn that fact into a blocked login.
            if (_users.Find(userName) is { } user)
                TryUpdateOfflineCache(() => _offlineCache.Remember(user), "OFFLINE_CACHE_REMEMBER_FAILED");
        }
        else if (response.PublicResult is LoginResult.Disabled or LoginResult.TemporarilyLocked)
        {
            // These only come from an authoritative database answer and stop an old
            // cached credential from being accepted later in the day.
            TryUpdateOfflineCache(() => _offlineCache.Forget(userName), "OFFLINE_CACHE_REVOKE_FAILED");
        }
        return response;
    }

    private void TryUpdateOfflineCache(Action update, string errorCode)
    {
        // Only the listed exception types are absorbed; anything else still propagates to the
        // caller.
        try { update(); }
        catch (Exception exception) when (exception is System.IO.IOException or
            UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException or ArgumentException)
        {
            // Keep the original authoritative verdict intact; only remember that the
            // user-profile cache did not persist. The exception message is intentionally
            // not returned because it can contain machine paths.
            LastOfflineCacheErrorCode = errorCode;
        }
    }

    public LoginResponse Login(string userName, string password)
    {
        ArgumentNullException.ThrowIfNull(userName);
        ArgumentNullException.ThrowIfNull(password);

        var now = _db.Clock();

        var user = _users.Find(userName);
        if (user == null)
        {
            // Equalize timing between the valid-user and missing-user paths.
            _ = PasswordHasher.HashPassword("missing-account-dummy");
            return Finish(userName, LoginResult.Denied, null, "Authentication failed.", now);
        }
        // A disabled account is rejected without the password hashing work.
        if (!user.IsEnabled)
            return Finish(userName, LoginResult.Disabled, null, "Account is disabled.", now);

        // A temporary lock always has precedence and should be distinct from revocation.
        var failedAttempts = user.FailedAttempts;
        // The lock holds strictly before LockedUntil; at that instant it has expired.
        if (user.LockedUntil is { } lockUntil && now < lockUntil)
            return Finish(userName, LoginResult.TemporarilyLocked, null, "Account is temporarily locked.", now);

        // A fresh failure after expiry starts a new consecutive-failure count.
        if (user.LockedUntil != null && now >= user.LockedUntil.Value)
        {
            // The reset is persisted. With MaxFailedAttempts 5, the first wrong password after a
            // lock expires counts as 1, not 6.
            failedAttempts = 0;
            _users.SetFailure(user.Id, 0, null);
        }

        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            failedAttempts++;
            // With a maximum of 5, the fifth consecutive wrong password stores 5 and locks for
            // LockMinutes from now.
            if (failedAttempts >= _policy.MaxFailedAttempts)
            {
                _users.SetFailure(user.Id, failedAttempts, now.AddMinutes(_policy.LockMinutes));
                return Finish(userName, LoginResult.TemporarilyLocked, null,
                    "Account is temporarily locked.", now);
            }

            _users.SetFailure(user.Id, failedAttempts, null);
            return Finish(userName, LoginResult.InvalidPassword, null, "Authentication failed.", now);
        }

        _users.MarkLoggedIn(user.Id, now);
        var session = new LoginSession(
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            user.Id,
            now,
            now.AddHours(_policy.SessionHours));
        // The token is 32 random bytes in padded Base64, 44 characters.
        _sessions[session.Token] = session;
        return Finish(userName, LoginResult.Success, session, "Login succeeded.", now);
    }

    public bool IsSessionValid(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        // A session is invalid at its ExpiresAt instant. Unknown tokens are invalid.
        return _sessions.TryGetValue(token, out var session) && _db.Clock() < session.ExpiresAt;
    }

    public void SignOut(string token)
    {
        // An unknown token is ignored.
        if (!string.IsNullOrEmpty(token))
            _sessions.Remove(token);
    }

    private LoginResponse Finish(string userName, LoginResult result,
        LoginSession? session, string note, System.DateTime now)
    {
        // Every database verdict is logged here, including names that match no account.
        _logs.Add(new LoginRecord(now, userName, result, note));
        return new LoginResponse(result, session);
    }
}
