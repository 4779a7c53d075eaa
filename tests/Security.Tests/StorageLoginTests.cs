/*
 * Exercises the local authentication storage against a temporary SQLite folder: schema migration,
 * password login with lockout, the offline login cache, handoff sessions and app permissions,
 * user, password, e-mail and profile rules, and the environment SMTP credential resolver.
 * StorageTestBase gives each test a fresh folder and one settable clock that is shared by the
 * database, the cache and the session authority. It also has helpers to add users, read a scalar
 * and issue a handoff. Tests that touch process-wide state run in a collection with parallel runs
 * disabled. Time moves only when a test assigns Clock.Now, so lock and expiry boundaries can be
 * hit exactly.
 */
using System.Security.Cryptography;
using AltaRo;
using LandeRia;
using LandeRia.Storage;
using Microsoft.Data.Sqlite;

namespace Security.Tests;

/// <summary>
/// Tests pass Get as a delegate, so every component reads the same Now, and assigning Now moves
/// time for all of them at once.
/// </summary>
public sealed class TestClock { public DateTime Now = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc); public DateTime Get() => Now; }

/// <summary>One temp folder per test (deleted afterwards), a fake clock and the storage objects as 002/004 build them.</summary>
public abstract class StorageTestBase : IDisposable
{
    /// <summary>
    /// Every user made by AddUser gets this password, so the login, cache and upgrade tests treat
    /// it as the correct one.
    /// </summary>
    protected const string Pw = "Correct1Horse";
    /// <summary>
    /// Default app for Handoff. S4 issues a handoff for it with no grant, so a new user is allowed
    /// it from the start.
    /// </summary>
    protected const string App = BrilevioAppIds.CustomerMailAi;
    protected const string Feature = SqliteAiAccessPolicyStore.AiUseFeature;
    /// <summary>
    /// A GUID makes the path unique per instance. xUnit builds a new instance for each test, so no
    /// two tests share a database or cache file.
    /// </summary>
    protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"))).FullName;
    protected readonly TestClock Clock = new();

    /// <summary>
    /// xUnit calls Dispose after each test. The recursive delete removes the database, the cache
    /// subfolder and anything else a test left, such as the directory S2 puts where the database
    /// file was.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }

    /// <summary>
    /// The clock is assigned in the initializer, so it is in place before Initialize runs. Because
    /// the folder stays the same, a database file already written there (as in the pre-version
    /// upgrade test) is the one that gets initialized.
    /// </summary>
    protected AuthDatabase NewDb() { var db = new AuthDatabase(Folder) { Clock = Clock.Get }; db.Initialize(); return db; }

    /// <summary>The offline cache through its test seam: a reversible stand-in for DPAPI.</summary>
    protected OfflineLoginCache Cache(Func<byte[], byte[]>? unprotect = null)
        => new(Path.Combine(Folder, "cache", OfflineLoginCache.FileName), Clock.Get, Xor, unprotect ?? Xor);

    /// <summary>
    /// XOR with one fixed byte undoes itself, so using it to both protect and unprotect round-trips
    /// the cache file while keeping its names unreadable as plain text (checked in S3).
    /// </summary>
    private static byte[] Xor(byte[] data) => data.Select(b => (byte)(b ^ 0xA5)).ToArray();

    /// <summary>
    /// The display name is the part before '@'. Asserting Success here makes a broken setup report
    /// the repository's message instead of handing back a useless id.
    /// </summary>
    protected static int AddUser(AuthDatabase db, string email, UserRole role = UserRole.User)
    {
        var added = new UserRepository(db).Add(email, email.Split('@')[0], role, Pw);
        Assert.True(added.Success, added.Message);
        return added.Id;
    }

    protected static long Scalar(AuthDatabase db, string sql)
    {
        using var c = db.Open();
        using var k = c.CreateCommand();
        k.CommandText = sql;
        return Convert.ToInt64(k.ExecuteScalar());
    }

    /// <summary>A one-hour handoff as the broker issues it, in the form the work app reauthorizes it.</summary>
    protected static ReauthorizeRequest Handoff(IAuthSessionAuthority sessions, int userId, string app = App)
    {
        // The session is issued through the authority, so it meets the same app permission check
        // that S4 shows throwing UnauthorizedAccessException. The request repeats handle, user,
        // generation and app, and Reauthorize compares all of these.
        var s = sessions.Issue(userId, app, TimeSpan.FromHours(1));
        return new(s.Handle, userId, s.Generation, app);
    }
}

/// <summary>
/// DisableParallelization keeps these tests from overlapping any other collection, because they set
/// static flags and environment variables that other tests would read.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StorageStaticsCollection { public const string Name = "Storage statics (RescueMode, AuthDatabase.LatestVersion, environment)"; }

/// <summary>S1, S12 and the environment credential resolver: they read or set process-wide state.</summary>
[Collection(StorageStaticsCollection.Name)]
public sealed class StorageStaticTests : StorageTestBase
{
    [Fact]
    public void S1_FreshDatabaseReachesTheLatestVersionAndASecondRunChangesNothing()
    {
        // NewDb has already run Initialize once, so the next call is the second run.
        var db = NewDb();
        db.Initialize(); // a re-applied step (e.g. step 2's ADD COLUMN) would throw
        // After every step has run, the version stored in user_version must equal LatestVersion.
        Assert.Equal(AuthDatabase.LatestVersion, Scalar(db, "PRAGMA user_version"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM sqlite_master WHERE name='CompanyAiPrompts'")); // the last step's table
    }

    [Fact]
    public void S1_APreVersionDatabaseIsUpgradedKeepingItsUsersAndTheirIds()
    {
        // The hash comes from the current hasher, so the final login with Pw shows that the copied
        // credential columns survived the upgrade.
        var (hash, salt) = PasswordHasher.HashPassword(Pw);
        // This is the file name NewDb opens in Folder. Pooling=False closes the connection for
        // real, so the file is not held open when the migration runs.
        using (var c = new SqliteConnection($"Data Source={Path.Combine(Folder, "landeria.db")};Pooling=False"))
        {
            c.Open();
            using var k = c.CreateCommand();
            // Step 1's tables in a database from before versions were recorded (user_version 0).
            k.CommandText = """
                CREATE TABLE Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserName TEXT NOT NULL UNIQUE COLLATE NOCASE,
                    DisplayName TEXT NOT NULL DEFAULT '', Role TEXT NOT NULL DEFAULT 'User' CHECK (Role IN ('Admin', 'User')),
                    PasswordHash TEXT NOT NULL, PasswordSalt TEXT NOT NULL, IsEnabled INTEGER NOT NULL DEFAULT 1, DisabledAt TEXT NULL,
                    FailedAttempts INTEGER NOT NULL DEFAULT 0, LockedUntil TEXT NULL, LastLoginAt TEXT NULL, CreatedAt TEXT NOT NULL);
                CREATE TABLE LoginLogs (Id INTEGER PRIMARY KEY AUTOINCREMENT, At TEXT NOT NULL, UserName TEXT NOT NULL, Result TEXT NOT NULL, Note TEXT NOT NULL DEFAULT '');
                INSERT INTO Users (Id, UserName, DisplayName, Role, PasswordHash, PasswordSalt, IsEnabled, CreatedAt)
                    VALUES (7, 'old@example.com', 'Old', 'Admin', $h, $s, 1, '2020-01-01 00:00:00'),
                           (9, 'gone@example.com', 'Gone', 'User', $h, $s, 0, '2020-01-01 00:00:00');
                """;
            k.Parameters.AddWithValue("$h", hash);
            k.Parameters.AddWithValue("$s", salt);
            k.ExecuteNonQuery();
        }
        // Opening the version-0 file runs every migration step on it.
        var db = NewDb();
        Assert.Equal(AuthDatabase.LatestVersion, Scalar(db, "PRAGMA user_version"));
        var old = new UserRepository(db).Find("OLD@example.com")!;
        // The upgrade keeps the id and role, and an existing user is not forced to change
        // password.
        Assert.Equal((7, UserRole.Admin, false), (old.Id, old.Role, old.MustChangePassword));
        // Step 5 grants the two first apps to enabled users only.
        Assert.Equal(2, Scalar(db, "SELECT COUNT(*) FROM AppPermissions WHERE UserId=7 AND Allowed=1"));
        // User 9 was written with IsEnabled 0, so it gets no permission rows at all.
        Assert.Equal(0, Scalar(db, "SELECT COUNT(*) FROM AppPermissions WHERE UserId=9"));
        Assert.Equal(10, AddUser(db, "new@example.com")); // AUTOINCREMENT goes on above the copied ids
        // Login works with the old hash and salt, and null is passed for the policy.
        Assert.Equal(LoginResult.Success, new StoredLoginService(db, null, Cache()).Login("old@example.com", Pw).PublicResult);
    }

    [Fact]
    public void S1_AFailingStepRollsBackAndTheNextRunStartsAfterTheLastGoodStep()
    {
        // A separate file keeps the migration runner apart from AuthDatabase's own steps.
        using var c = new SqliteConnection($"Data Source={Path.Combine(Folder, "m.db")};Pooling=False");
        c.Open();
        var gateway = new BrilevioSqliteGateway(c);
        // Step 2 creates B and then throws, so a surviving B would show that its work was not
        // rolled back.
        var failing = new BrilevioDbMigration()
            .AddStep(db => db.Execute("CREATE TABLE A (x);"))
            .AddStep(db => { db.Execute("CREATE TABLE B (x);"); throw new InvalidOperationException("step 2"); });
        Assert.Throws<InvalidOperationException>(() => failing.Run(gateway));
        // Version 1 means step 1 was committed on its own, and the failure in step 2 did not
        // advance the version.
        Assert.Equal(1, gateway.ReadVersion());
        // Step 1 throws if it runs again, which proves that Run resumes from the recorded version
        // instead of starting over.
        var repaired = new BrilevioDbMigration()
            .AddStep(_ => throw new InvalidOperationException("step 1 ran twice"))
            .AddStep(db => db.Execute("CREATE TABLE B (x);")); // would fail if the first B had survived
        repaired.Run(gateway);
        // Only step 2 ran this time, and the version is now 2.
        Assert.Equal(2, gateway.ReadVersion());
    }

    [Fact]
    public void S12_RescueModeStopsLoginLogAndOfflineCacheWrites()
    {
        var db = NewDb();
        AddUser(db, "ann@example.com");
        var cache = Cache();
        var login = new StoredLoginService(db, null, cache);
        // The finally clause resets the static flag even when an assertion throws, so later tests
        // never run in rescue mode.
        try
        {
            RescueMode.IsOn = true;
            // Login still succeeds in rescue mode.
            Assert.Equal(LoginResult.Success, login.LoginOfflineAware("ann@example.com", Pw).PublicResult);
            // The cache reports no error, so the writes are skipped rather than attempted and
            // failed.
            Assert.Null(login.LastOfflineCacheErrorCode);
            Assert.Equal(0, new LoginLogRepository(db).Count());
            Assert.False(File.Exists(cache.Path));
        }
        finally
        {
            RescueMode.IsOn = false;
        }
        // The same service writes both once the flag is off, so their earlier absence came from
        // rescue mode alone.
        Assert.Equal(LoginResult.Success, login.LoginOfflineAware("ann@example.com", Pw).PublicResult);
        Assert.Equal(1, new LoginLogRepository(db).Count());
        Assert.True(File.Exists(cache.Path));
    }

    [Fact]
    public void S7_EnvironmentCredentialResolverNeedsTheEnvPrefixAndBothVariables()
    {
        // The GUID suffix keeps these variable names unique to this run.
        var name = "LANDERIA_TEST_SMTP_" + Guid.NewGuid().ToString("N");
        var resolver = new EnvironmentSmtpCredentialResolver();
        try
        {
            Environment.SetEnvironmentVariable(name + "_USERNAME", "boss@example.com");
            Assert.Null(resolver.Resolve("env:" + name)); // no password
            Environment.SetEnvironmentVariable(name + "_PASSWORD", "secret");
            // With the 'env:' prefix, Resolve reads name_USERNAME and name_PASSWORD and returns
            // both values.
            var credential = resolver.Resolve("env:" + name)!;
            Assert.Equal(("boss@example.com", "secret"), (credential.UserName, credential.Password));
            // Without the prefix the same name resolves to null, even though both variables exist.
            Assert.Null(resolver.Resolve(name));
        }
        finally
        {
            // Setting a variable to null deletes it, so nothing is left behind in the process
            // environment.
            Environment.SetEnvironmentVariable(name + "_USERNAME", null);
            Environment.SetEnvironmentVariable(name + "_PASSWORD", null);
        }
    }
}

/// <summary>S2–S5: local login, the offline cache, handoff sessions, users and profiles.</summary>
public sealed class StorageLoginTests : StorageTestBase
{
    [Fact]
    public void S2_LoginLocksAfterMaxFailuresAndAFailureAfterTheLockCountsFromOne()
    {
        var db = NewDb();
        var id = AddUser(db, "ann@example.com");
        // The policy allows 2 failures and then locks for 30 minutes.
        var login = new StoredLoginService(db, new LoginPolicy { MaxFailedAttempts = 2, LockMinutes = 30 }, Cache());
        // The first wrong password makes the count 1 and returns InvalidPassword.
        Assert.Equal(LoginResult.InvalidPassword, login.Login("ann@example.com", "Wrong12345X").PublicResult);
        // The leading space and upper case still match the same user. This second failure reaches
        // 2 and returns TemporarilyLocked instead of InvalidPassword.
        Assert.Equal(LoginResult.TemporarilyLocked, login.Login(" ANN@example.com", "Wrong12345X").PublicResult);
        Assert.Equal(LoginResult.TemporarilyLocked, login.Login("ann@example.com", Pw).PublicResult); // right password, still locked
        // The clock has not moved, so LockedUntil is Now plus the policy's 30 minutes.
        Assert.Equal(Clock.Now.AddMinutes(30), new UserRepository(db).FindById(id)!.LockedUntil);
        Clock.Now = Clock.Now.AddMinutes(30); // the lock ends at LockedUntil itself
        // At exactly LockedUntil a wrong password is judged normally again.
        Assert.Equal(LoginResult.InvalidPassword, login.Login("ann@example.com", "Wrong12345X").PublicResult);
        var afterLock = new UserRepository(db).FindById(id)!;
        Assert.Equal((1, (DateTime?)null), (afterLock.FailedAttempts, afterLock.LockedUntil)); // not 3, so not locked again
        var ok = login.Login("ann@example.com", Pw);
        Assert.Equal(LoginResult.Success, ok.PublicResult);
        // The same service recognizes the token from a successful login.
        Assert.True(login.IsSessionValid(ok.Session!.Token));
        var user = new UserRepository(db).FindById(id)!;
        // Success clears the failure count and stamps LastLoginAt with the test clock.
        Assert.Equal((0, Clock.Now), (user.FailedAttempts, user.LastLoginAt));
        // GetRecent lists newest first, so the five attempts appear in reverse order: the success,
        // then the failure after the lock, the two locked answers and the first failure.
        Assert.Equal(
            [LoginResult.Success, LoginResult.InvalidPassword, LoginResult.TemporarilyLocked, LoginResult.TemporarilyLocked, LoginResult.InvalidPassword],
            new LoginLogRepository(db).GetRecent().Select(r => r.Result));
    }

    [Fact]
    public void W31_TheLocalLoginPolicyIsTheSavedNumberOfAttemptsAndMinutes()
    {
        var db = NewDb();
        var id = AddUser(db, "ann@example.com");
        const string tenant = LandeRia.Wpf.AuthenticationPolicyUiGateway.LocalTenantId; // where the policy window saves this PC's policy
        // When nothing has been saved, the policy falls back to 5 attempts and 30 minutes.
        Assert.Equal((5, 30), (LoginPolicy.Saved(db, tenant).MaxFailedAttempts, LoginPolicy.Saved(db, tenant).LockMinutes)); // nothing saved yet
        // The context describes an enabled tenant admin with a valid session for the local tenant.
        var context = new AuthenticationPolicyAdminContext(tenant, id, IsTenantAdmin: true, SessionValid: true);
        // The last argument carries the 2 and 15 that Saved returns afterwards.
        new AuthenticationPolicyAdministration(db).Save(context, new(1, 1, 1), "op-1", new(false, 2, 15));
        Assert.Equal((2, 15), (LoginPolicy.Saved(db, tenant).MaxFailedAttempts, LoginPolicy.Saved(db, tenant).LockMinutes));
    }

    [Fact]
    public void S2_UnknownUsersAreDeniedAndADisabledUserIsRefusedAndDroppedFromTheOfflineCache()
    {
        var db = NewDb();
        var id = AddUser(db, "ann@example.com");
        var cache = Cache();
        var login = new StoredLoginService(db, null, cache);
        var unknown = login.Login("nobody@example.com", Pw);
        // An unknown name gets Denied and no session.
        Assert.Equal((LoginResult.Denied, (LoginSession?)null), (unknown.PublicResult, unknown.Session));
        Assert.Equal(LoginResult.Success, login.LoginOfflineAware("ann@example.com", Pw).PublicResult);
        Assert.True(File.Exists(cache.Path));
        // The user is disabled in the database after a cached success.
        new UserRepository(db).Disable(id);
        // The database check wins over the cached entry.
        Assert.Equal(LoginResult.Disabled, login.LoginOfflineAware("ann@example.com", Pw).PublicResult);
        // Refusing a disabled account does not count as a failed attempt.
        Assert.Equal(0, new UserRepository(db).FindById(id)!.FailedAttempts);
        var cached = cache.FindValid("ann@example.com", Pw);
        Assert.False(cached.CanLogin || cached.IsExpired); // the entry is gone, not merely refused
        var log = new LoginLogRepository(db).GetRecent();
        // log[0] is the newest row and log[^1] the oldest.
        Assert.Equal(("ann@example.com", LoginResult.Disabled), (log[0].UserName, log[0].Result));
        Assert.Equal(("nobody@example.com", LoginResult.Denied), (log[^1].UserName, log[^1].Result));
    }

    [Fact]
    public void S2_WhenTheDatabaseIsUnreachableTheOfflineCacheAnswersWithItsLastApprovedPassword()
    {
        var db = NewDb();
        AddUser(db, "ann@example.com");
        var login = new StoredLoginService(db, null, Cache());
        Assert.Equal(LoginResult.Success, login.LoginOfflineAware("ann@example.com", Pw).PublicResult);
        // A missing file could simply be created anew, so a directory takes its place.
        File.Delete(db.DatabasePath);
        Directory.CreateDirectory(db.DatabasePath); // SQLite cannot open it any more
        // One day later is still inside the cache's validity window.
        Clock.Now = Clock.Now.AddDays(1);
        var offline = login.LoginOfflineAware("ann@example.com", Pw);
        Assert.Equal(LoginResult.Success, offline.PublicResult);
        // The offline session carries user id 0, not the database id.
        Assert.Equal(0, offline.Session!.UserId);
        Assert.True(login.LastOfflineResult!.CanLogin);
        // A wrong password offline is Denied, not InvalidPassword, because the cache treats a
        // mismatch like an unknown name.
        Assert.Equal(LoginResult.Denied, login.LoginOfflineAware("ann@example.com", "Wrong12345X").PublicResult);
    }

    /// <summary>
    /// The user is enabled, has no lock and no forced password change, which is the shape the cache
    /// keeps.
    /// </summary>
    private static StoredUser CachedUser(string hash, string salt) => new()
    {
        Id = 1, UserName = "ann@example.com", DisplayName = "Ann", Role = UserRole.Admin,
        PasswordHash = hash, PasswordSalt = salt, IsEnabled = true,
    };

    [Fact]
    public void S3_TheCacheHoldsAProtectedEntryForSevenDaysThenForgets()
    {
        var (hash, salt) = PasswordHasher.HashPassword(Pw);
        var cache = Cache();
        cache.Remember(CachedUser(hash, salt));
        // The file is the protector's output, not plain JSON.
        Assert.DoesNotContain("ann@example.com", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(cache.Path)));
        // Exactly ValidDays after Remember the entry is still valid, so the end of the window is
        // inclusive.
        Clock.Now = Clock.Now.AddDays(OfflineLoginCache.ValidDays);
        // Names match regardless of case.
        var found = cache.FindValid("ANN@example.com", Pw);
        Assert.Equal((true, "ann@example.com", UserRole.Admin), (found.CanLogin, found.UserName, found.Role));
        var wrong = cache.FindValid("ann@example.com", "Wrong12345X");
        Assert.False(wrong.CanLogin || wrong.IsExpired); // a wrong password looks like an unknown name
        Clock.Now = Clock.Now.AddSeconds(1);
        // One second past the window the entry reports expired rather than missing.
        Assert.True(cache.FindValid("ann@example.com", Pw).IsExpired);
        cache.Forget("Ann@Example.com");
        // Forget also ignores case. Afterwards the lookup is neither loginable nor expired,
        // meaning the entry is gone.
        Assert.False(cache.FindValid("ann@example.com", Pw).IsExpired);
    }

    [Fact]
    public void S3_RememberingATemporaryDisabledOrLockedUserDropsTheOldEntryAndAnUnreadableFileIsEmpty()
    {
        var (hash, salt) = PasswordHasher.HashPassword(Pw);
        var cache = Cache();
        var good = CachedUser(hash, salt);
        // Each variant has good's name but is in turn a forced-change, disabled or still-locked
        // user.
        StoredUser[] variants =
        [
            new() { UserName = good.UserName, PasswordHash = hash, PasswordSalt = salt, IsEnabled = true, MustChangePassword = true },
            new() { UserName = good.UserName, PasswordHash = hash, PasswordSalt = salt, IsEnabled = false },
            new() { UserName = good.UserName, PasswordHash = hash, PasswordSalt = salt, IsEnabled = true, LockedUntil = Clock.Now.AddSeconds(1) },
        ];
        foreach (var variant in variants)
        {
            cache.Remember(good);
            // Remembering the variant right after good must remove good's entry, not just skip the
            // write.
            cache.Remember(variant);
            var result = cache.FindValid("ann@example.com", Pw);
            Assert.False(result.CanLogin || result.IsExpired);
        }
        // A valid entry is written before a second cache is opened on the same path.
        cache.Remember(good);
        // Its unprotect throws, as it would for a file protected under another Windows account.
        // The lookup then treats the file as empty instead of throwing.
        var unreadable = Cache(_ => throw new CryptographicException("other Windows user"));
        Assert.False(unreadable.FindValid("ann@example.com", Pw).CanLogin);
    }

    [Fact]
    public void S4_AHandoffIsIssuedReauthorizedOnlyWithAllItsPartsAndEndsOnRevokeOrExpiry()
    {
        var db = NewDb();
        var id = AddUser(db, "ann@example.com");
        var sessions = new SqliteAuthSessionAuthority(db, Clock.Get);
        const string app = BrilevioAppIds.ProgressBoard;
        // ProgressBoard is among the apps a new user gets without a grant.
        Assert.True(sessions.IsAppAllowed(id, app));
        var issued = sessions.Issue(id, app, TimeSpan.FromMinutes(10));
        var ok = sessions.Reauthorize(new(issued.Handle, id, issued.Generation, app));
        // ExpiresAtUtc is the issue time plus the 10-minute lifetime.
        Assert.Equal((true, "ann@example.com", (DateTime?)Clock.Now.AddMinutes(10)), (ok.Allowed, ok.User!.UserName, ok.ExpiresAtUtc));
        // Changing any one of app, generation or handle gives the same reason, so a caller cannot
        // tell which part was wrong.
        Assert.Equal("session-mismatch", sessions.Reauthorize(new(issued.Handle, id, issued.Generation, BrilevioAppIds.PartnerBoard)).Reason);
        Assert.Equal("session-mismatch", sessions.Reauthorize(new(issued.Handle, id, "00", app)).Reason);
        Assert.Equal("session-mismatch", sessions.Reauthorize(new(issued.Handle + "x", id, issued.Generation, app)).Reason);
        sessions.Revoke(issued.Handle);
        Assert.False(sessions.Reauthorize(new(issued.Handle, id, issued.Generation, app)).Allowed);
        var later = sessions.Issue(id, app, TimeSpan.FromMinutes(10));
        // At exactly the expiry time the handoff is refused, so its end is exclusive, unlike the
        // lock in S2.
        Clock.Now = Clock.Now.AddMinutes(10);
        Assert.False(sessions.Reauthorize(new(later.Handle, id, later.Generation, app)).Allowed);
        // A zero lifetime is rejected with an argument exception.
        Assert.Throws<ArgumentOutOfRangeException>(() => sessions.Issue(id, app, TimeSpan.Zero));
    }

    [Fact]
    public void S4_ARevokedAppPermissionClosesHandoffsAndIsNotGrantedBack()
    {
        var db = NewDb();
        var id = AddUser(db, "ann@example.com");
        var sessions = new SqliteAuthSessionAuthority(db, Clock.Get);
        const string other = "brilevio.other-app";
        Assert.False(sessions.IsAppAllowed(id, other)); // outside the initial set: needs a grant
        Assert.Throws<UnauthorizedAccessException>(() => sessions.Issue(id, other, TimeSpan.FromHours(1)));
        // An explicit grant makes the app allowed.
        sessions.SetAppPermission(id, other, true);
        Assert.True(sessions.IsAppAllowed(id, other));
        var open = Handoff(sessions, id);
        sessions.SetAppPermission(id, App, false);
        // Denying App closes the handoff already issued for it.
        Assert.False(sessions.Reauthorize(open).Allowed);
        Assert.False(sessions.IsAppAllowed(id, App)); // the explicit denial stays
        Assert.Throws<UnauthorizedAccessException>(() => sessions.Issue(id, App, TimeSpan.FromHours(1)));
        var regranted = Handoff(sessions, id, other);
        sessions.SetAppPermission(id, other, true); // any change closes open handoffs, a grant too
        Assert.False(sessions.Reauthorize(regranted).Allowed);
        var board = Handoff(sessions, id, BrilevioAppIds.ProgressBoard);
        new UserRepository(db).Disable(id);
        // Disabling the user makes every app check fail, even for a default app.
        Assert.False(sessions.IsAppAllowed(id, BrilevioAppIds.ProgressBoard));
        new UserRepository(db).Enable(id);
        Assert.False(sessions.Reauthorize(board).Allowed); // Disable revoked it for good
    }

    [Fact]
    public void S5_UsersAreKeptByNormalizedEmailAndAdminCreatedOnesFollowThePasswordRule()
    {
        var db = NewDb();
        var users = new UserRepository(db);
        // Add trims surrounding spaces and lowercases the stored name.
        Assert.True(users.Add(" Ann@Example.com ", "Ann", UserRole.User, Pw).Success);
        Assert.Equal("ann@example.com", users.Find("ANN@example.COM")!.UserName);
        // This matches the first user once normalized, so it counts as a duplicate.
        Assert.False(users.Add("ann@EXAMPLE.com", "Ann 2", UserRole.User, Pw).Success);
        Assert.False(users.Add("not-an-email", "X", UserRole.User, Pw).Success);
        var weak = users.AddByAdministrator("bob@example.com", "Bob", UserRole.User, "short");
        Assert.Equal(3, weak.Message.Split(Environment.NewLine).Length); // length, digit, upper case: all at once
        var bob = users.AddByAdministrator("bob@example.com", "Bob", UserRole.Admin, Pw);
        var stored = users.FindById(bob.Id)!;
        // An admin-created user must change password and shows the invited status.
        Assert.Equal((UserRole.Admin, true, StoredUser.StatusInvited), (stored.Role, stored.MustChangePassword, stored.StatusTextAt(Clock.Now)));
    }

    [Fact]
    public void S5_AResetFollowsTheRuleAndClearsTheLockWhileDisablingKeepsItsFirstTimeAndRevokesHandoffs()
    {
        var db = NewDb();
        var users = new UserRepository(db);
        var id = AddUser(db, "ann@example.com");
        // Three failures, a lock 5 minutes ahead and a forced change give the reset something to
        // clear.
        users.SetFailure(id, 3, Clock.Now.AddMinutes(5));
        users.SetMustChangePassword(id, true);
        Assert.False(users.ResetPassword(id, "Xann12345678")); // holds the e-mail's name part
        Assert.True(users.ResetPassword(id, "NewSecret123"));
        var reset = users.FindById(id)!;
        // A successful reset clears the count, the lock and the forced-change flag.
        Assert.Equal((0, (DateTime?)null, false), (reset.FailedAttempts, reset.LockedUntil, reset.MustChangePassword));
        Assert.True(PasswordHasher.Verify("NewSecret123", reset.PasswordHash, reset.PasswordSalt));
        var sessions = new SqliteAuthSessionAuthority(db, Clock.Get);
        var handoff = Handoff(sessions, id);
        // The first disable happens at this time.
        var firstStop = Clock.Now;
        // The last argument false disables the user.
        Assert.True(users.UpdateProfileAndStatus(id, "Ann", UserRole.User, false));
        Clock.Now = Clock.Now.AddHours(1);
        // A second disable an hour later leaves DisabledAt at the first time, while the name and
        // role still change.
        Assert.True(users.UpdateProfileAndStatus(id, "Ann B", UserRole.Admin, false));
        var stopped = users.FindById(id)!;
        Assert.Equal((false, (DateTime?)firstStop, UserRole.Admin, "Ann B"), (stopped.IsEnabled, stopped.DisabledAt, stopped.Role, stopped.DisplayName));
        Assert.True(users.Enable(id));
        Assert.Null(users.FindById(id)!.DisabledAt);
        // Enabling clears DisabledAt but does not revive the handoff that the disable revoked.
        Assert.False(sessions.Reauthorize(handoff).Allowed);
        // An unknown id returns false, and null is passed for the status argument.
        Assert.False(users.UpdateProfileAndStatus(999, "x", UserRole.User, null));
    }

    [Theory]
    [InlineData("Abcdefgh12", "ann@example.com", "")]
    [InlineData("Abcdefg12", "ann@example.com", "10 文字以上")]
    [InlineData("abcdefgh12", "ann@example.com", "大文字")]
    [InlineData("Abcdefghij", "ann@example.com", "数字")]
    [InlineData("1234567890", "ann@example.com", "英字|大文字")]
    [InlineData("XAnna123456", "anna@example.com", "名前の部分")]
    [InlineData("XAl1234567", "al@example.com", "")] // a name part under 3 characters is not checked
    [InlineData(null, "ann@example.com", "10 文字以上|英字|数字|大文字")]
    public void S5_PasswordRuleNamesEveryProblem(string? password, string user, string expected)
    {
        // Messages come back in a fixed order. Each expected part must appear in the message at
        // the same position, so order matters as well as count.
        var problems = PasswordRule.調べる(password!, user, UserRole.User);
        // An empty expected string splits into no parts, so that password must produce zero
        // problems.
        var parts = expected.Split('|', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(parts.Length, problems.Count);
        for (var i = 0; i < parts.Length; i++) Assert.Contains(parts[i], problems[i]);
    }

    [Theory]
    [InlineData(" Ann@Example.com ", true)]
    [InlineData("ann@localhost", false)]
    [InlineData("Ann <ann@example.com>", false)]
    [InlineData("ann@@example.com", false)]
    [InlineData(" ", false)]
    public void S5_OnlyAPlainAddressWithADottedHostIsAnEmail(string email, bool valid)
    {
        // Both entry points must agree: IsValidEmail is true exactly when RegistrationEmailProblem
        // returns null. Surrounding spaces are accepted, but a dotless host, display-name form, a
        // doubled @ and a blank are not.
        Assert.Equal(valid, UserIdentityRule.IsValidEmail(email));
        Assert.Equal(valid, UserIdentityRule.RegistrationEmailProblem(email) is null);
    }

    [Fact]
    public void S5_ProfilesAreKeyedByTheLowerCaseNameAndCheckedBeforeSaving()
    {
        var db = NewDb();
        var profiles = new UserProfileRepository(db);
        // A name with no saved row returns an empty profile, not null.
        Assert.True(profiles.Get("ann@example.com").IsEmpty);
        // Null from Save means no problem. The key is trimmed and lowercased, and the title is
        // trimmed.
        Assert.Null(profiles.Save(new("Ann@Example.com ", new DateOnly(2000, 4, 1), "女性", new DateOnly(2015, 4, 1), " 主任 ")));
        var saved = profiles.Get("ann@example.com");
        Assert.Equal((new DateOnly(2000, 4, 1), "女性", "主任"), (saved.BirthDate!.Value, saved.Gender, saved.Title));
        // Problem takes today from the test clock, not from the system date.
        var today = DateOnly.FromDateTime(Clock.Now);
        Assert.NotNull(UserProfileRepository.Problem(saved with { JoinDate = new DateOnly(2015, 3, 31) }, today)); // under 15 years
        // A join date before the birth date returns this exact text.
        Assert.Equal(UserProfileRepository.JoinBeforeBirthText, UserProfileRepository.Problem(saved with { JoinDate = new DateOnly(1999, 1, 1) }, today));
        // A gender value outside the accepted set is reported.
        Assert.NotNull(UserProfileRepository.Problem(saved with { Gender = "不明" }, today));
        // A birth date after today is reported.
        Assert.NotNull(UserProfileRepository.Problem(saved with { BirthDate = today.AddDays(1), JoinDate = null }, today));
        // A title one character over TitleMaxLength is refused.
        Assert.NotNull(profiles.Save(saved with { Title = new string('x', UserProfileRepository.TitleMaxLength + 1) }));
        // The refused save left the earlier title in place, and lookup ignores case.
        Assert.Equal("主任", profiles.Get("ANN@example.com").Title);
    }
}
