/*
 * Keeps a per-user file of recently authorised accounts so someone can log in while the ledger is
 * unreachable, for up to seven days after the last Remember. Entries are keyed case-insensitively
 * by user name and serialised as a JSON array. They then pass through a protect transform, Windows
 * DPAPI for the current user by default, before being written. Remember refreshes or drops a
 * user's entry from their current state, and Forget removes it. FindValid checks age, record
 * shape, status flags and the password hash before allowing a login. Any read failure yields an
 * empty cache, and writes are skipped while RescueMode is on.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AltaRo;

namespace LandeRia.Storage;

public sealed class OfflineLoginCache
{
    public const int ValidDays = 7;
    public const string FileName = "offline_login_cache.dat";
    public const string TestLocalVariable = "IXVOFEN_TEST_LOCAL";

    private readonly string _path;
    private readonly Func<DateTime> _clock;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public static string DefaultPath()
    {
        var testLocal = Environment.GetEnvironmentVariable(TestLocalVariable);
        // An empty or unset variable falls through to the user data folder.
        if (!string.IsNullOrEmpty(testLocal))
            return System.IO.Path.Combine(testLocal, "A01_共通ログイン", FileName);
        return System.IO.Path.Combine(BrilevioPaths.UserDataFolder("共通ログイン"), FileName);
    }

    private static byte[] ProtectForCurrentWindowsUser(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("オフラインログイン記録はWindows DPAPIが必要です。");
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] UnprotectForCurrentWindowsUser(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("オフラインログイン記録はWindows DPAPIが必要です。");
        return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    public OfflineLoginCache(string? path = null, Func<DateTime>? clock = null)
        : this(path ?? DefaultPath(), clock ?? (() => DateTime.UtcNow), ProtectForCurrentWindowsUser, UnprotectForCurrentWindowsUser)
    {
    }

    /// <summary>
    /// This constructor accepts any protect/unprotect pair, so the stored bytes need not pass
    /// through DPAPI.
    /// </summary>
    internal OfflineLoginCache(string path, Func<DateTime> clock, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path; _clock = clock; _protect = protect; _unprotect = unprotect;
    }

    public string Path => _path;

    public void Forget(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName)) return;
        var entries = ReadAll();
        if (!entries.Remove(userName)) return;
        WriteAll(entries);
    }

    public void Remember(StoredUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var entries = ReadAll();
        // 仮パスワード・停止・ロック中の利用者は、台帳切れ裏口に使わせない。
        // 以前の認可済み記録が残っていても、現在からは絶対に使わせない。
        if (user.MustChangePassword || !user.IsEnabled || user.IsLockedAt(_clock()))
        {
            // Forget reads and writes the file itself, so the entries loaded above are left
            // unused.
            Forget(user.UserName);
            return;
        }
        entries[user.UserName] = new Entry(
            user.UserName, user.DisplayName, user.Role, _clock(),
            user.PasswordHash, user.PasswordSalt,
            2, user.MustChangePassword,
            user.IsEnabled, user.LockedUntil);
        WriteAll(entries);
    }

    private void WriteAll(Dictionary<string, Entry> entries)
    {
        if (RescueMode.IsOn) return;
        var json = JsonSerializer.SerializeToUtf8Bytes(entries.Values);
        var protectedBytes = _protect(json);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, protectedBytes);
    }

    public OfflineLoginResult FindValid(string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(userName)) return OfflineLoginResult.NotFound();
        if (!ReadAll().TryGetValue(userName, out var entry)) return OfflineLoginResult.NotFound();
        // Age is measured from StoredAt against the same clock. An entry stored at 10:00 on day 1
        // is still valid at exactly 10:00 on day 8 and expired one tick later.
        if (_clock() - entry.StoredAt > TimeSpan.FromDays(ValidDays))
            return OfflineLoginResult.Expired("一時記憶の有効期間を過ぎています。管理者に連絡してください。");
        if (entry.SchemaVersion != 2 ||
            string.IsNullOrEmpty(entry.PasswordHash) || string.IsNullOrEmpty(entry.PasswordSalt))
            return OfflineLoginResult.Expired("一時記憶が古い形です。台帳につながるところで、一度ログインしてください。");
        if (entry.MustChangePassword)
            return OfflineLoginResult.Expired("仮パスワードの変更が必要です。台帳につながるところでログインしてください。");
        // && binds tighter than ||, so a disabled user is refused regardless of lock, and a lock
        // counts only while it lies in the future.
        if (!entry.IsEnabled || entry.LockedUntil is { } lockedUntil && _clock() < lockedUntil)
            return OfflineLoginResult.Expired("この利用者は停止中またはロック中です。管理者に連絡してください。");
        if (!PasswordHasher.Verify(password ?? "", entry.PasswordHash, entry.PasswordSalt))
            return OfflineLoginResult.NotFound();
        return OfflineLoginResult.Allowed(entry.UserName, entry.DisplayName, entry.Role);
    }

    private Dictionary<string, Entry> ReadAll()
    {
        try
        {
            if (!File.Exists(_path))
                return NewDictionary();
            var plain = _unprotect(File.ReadAllBytes(_path));
            var rows = JsonSerializer.Deserialize<Entry[]>(plain) ?? [];
            // Two stored names that differ only in case make ToDictionary throw ArgumentException,
            // and the filter below turns that into an empty cache.
            return rows.ToDictionary(x => x.UserName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException)
        {
            // 読めない記録は空の一時記憶として扱う。
            return NewDictionary();
        }
    }

    private static Dictionary<string, Entry> NewDictionary() =>
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fields missing from a stored row take these defaults: schema 0, disabled and needing a
    /// password change. FindValid therefore refuses such a row.
    /// </summary>
    private sealed record Entry(
        string UserName, string DisplayName, UserRole Role, DateTime StoredAt,
        string PasswordHash = "", string PasswordSalt = "",
        int SchemaVersion = 0,
        bool MustChangePassword = true, bool IsEnabled = false,
        DateTime? LockedUntil = null);
}

public sealed record OfflineLoginResult(bool CanLogin, bool IsExpired, string UserName, string DisplayName, UserRole Role, string Message)
{
    internal static OfflineLoginResult Allowed(string name, string display, UserRole role) =>
        new(true, false, name, display, role, "台帳へ届かないため、7日以内の一時記憶でログインしました。");

    /// <summary>
    /// Expired and NotFound differ only in IsExpired and the message, and neither carries a name or
    /// role.
    /// </summary>
    internal static OfflineLoginResult Expired(string message) =>
        new(false, true, "", "", default, message);

    internal static OfflineLoginResult NotFound() =>
        new(false, false, "", "", default, "台帳へ届かず、有効な一時記憶もありません。管理者に連絡してください。");
}
