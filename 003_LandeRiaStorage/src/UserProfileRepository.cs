/*
 * Stores and checks per-user profile data in a SQLite UserProfiles table, keyed by a trimmed,
 * lower-cased user name. Each public read or write opens a connection from the database object and
 * first creates the table if it is missing. Get turns a missing row into an all-empty profile.
 * Save runs the static Problem check and returns its message instead of writing when the check
 * fails; otherwise it upserts the row.
 */
using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>UserProfiles 行。<see cref="UserName"/> はユーザー名（UserNameKey）そのもの。
/// 「未入力」を表せるよう、全フィールドに標準値（生年月日なし・性別等は空文字・入社日なし）を持つ。
/// Immutable な record 型（不変のデータ型）。</summary>
public sealed record UserProfile(string UserName, DateOnly? BirthDate, string Gender, DateOnly? JoinDate, string Title)
{
    /// <summary>
    /// Blank strings rather than null keep Gender and Title non-null, matching the NOT NULL DEFAULT
    /// '' columns.
    /// </summary>
    public static UserProfile Empty(string userName) => new(userName, null, "", null, "");

    public bool IsEmpty => BirthDate is null && Gender.Length == 0 && JoinDate is null && Title.Length == 0;
}

/// <summary>ユーザーのプロフィール（UserProfiles テーブル）。行が無いユーザーは未入力として扱う。
/// 性別は3項目固定。役職は自由入力（TitleMaxLength 字まで、未入力可）。</summary>
public sealed class UserProfileRepository
{
    /// <summary>入社日が、生年月日より前になっているときの説明文面。</summary>
    public const string JoinBeforeBirthText = "入社日が、生年月日より前になっています。";

    public const int TitleMaxLength = 40;
    public static readonly string[] Genders = { "男性", "女性", "その他" };

    private readonly AuthDatabase _db;

    public UserProfileRepository(AuthDatabase database) => _db = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>
    /// Null becomes an empty key, and case and surrounding spaces are ignored, so " Alice " and
    /// "alice" reach the same row; Save rejects a name whose key is empty.
    /// </summary>
    private static string Key(string userName) => (userName ?? "").Trim().ToLowerInvariant();

    // 各経路での防御初期化（テーブルが無ければ作る）。
    private static void Ensure(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        // Dates are kept as yyyy-MM-dd text, and NULL means no date was entered.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS UserProfiles (
    UserNameKey TEXT PRIMARY KEY,
    BirthDate TEXT NULL,
    Gender TEXT NOT NULL DEFAULT '',
    JoinDate TEXT NULL,
    Title TEXT NOT NULL DEFAULT '',
    UpdatedAtUtc TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }

    public UserProfile Get(string userName)
    {
        using var con = _db.Open(); Ensure(con);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT BirthDate, Gender, JoinDate, Title FROM UserProfiles WHERE UserNameKey = $k";
        cmd.Parameters.AddWithValue("$k", Key(userName));
        using var r = cmd.ExecuteReader();
        // The returned profile carries the caller's userName as given, not the normalized key.
        if (!r.Read()) { return UserProfile.Empty(userName); }
        // A stored date that fails to parse comes back as null, the same as an unset date.
        return new UserProfile(userName, ParseDate(r.IsDBNull(0) ? null : r.GetString(0)), r.GetString(1), ParseDate(r.IsDBNull(2) ? null : r.GetString(2)), r.GetString(3));
    }

    private static DateOnly? ParseDate(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", out var d) ? d : null;

    /// <summary>プロフィールの矛盾チェック（性別の選択肢・役職の長さ・日付の整合性の検証。保存前にも使う）。
    /// 問題が無ければ null。問題があれば説明文面を返す。</summary>
    public static string? Problem(UserProfile p, DateOnly today)
    {
        // Checks run in this order and only the first failure is reported; an empty gender counts
        // as not entered and passes.
        if (p.Gender.Length > 0 && Array.IndexOf(Genders, p.Gender) < 0) return "性別は、選択肢から選んでください。";
        if (p.Title.Trim().Length > TitleMaxLength) return $"役職は {TitleMaxLength} 文字までにしてください。";
        if (p.BirthDate is { } bCheck1 && bCheck1 > today) return "生年月日が、今日より後になっています。生年月日を確かめてください。";
        if (p.BirthDate is { } bCheck2 && bCheck2.Year < 1900) return "生年月日が古すぎます（1900 年より前）。生年月日を確かめてください。";
        if (p.JoinDate is { } jCheck1 && jCheck1 > today) return "入社日が、今日より後になっています。入社日を確かめてください。";
        if (p.JoinDate is { } jCheck2 && jCheck2.Year < 1900) return "入社日が古すぎます（1900 年より前）。入社日を確かめてください。";
        if (p.BirthDate is { } b && p.JoinDate is { } j && j < b) return JoinBeforeBirthText;
        // Example: a birth date of 2000-04-01 gives 2015-04-01, so a join date of 2015-03-31 is
        // rejected and 2015-04-01 passes.
        if (p.BirthDate is { } b2 && p.JoinDate is { } j2 && b2.AddYears(15) > j2) return "生年月日は、入社日より 15 年以上前の日にしてください。";
        return null;
    }

    public string? Save(UserProfile p)
    {
        ArgumentNullException.ThrowIfNull(p);
        if (Key(p.UserName).Length == 0) { return "ログインID がありません。"; }
        // The clock value is cut to a date without time-zone conversion, while the stored
        // timestamp below is converted to UTC.
        var problem = Problem(p, DateOnly.FromDateTime(_db.Clock()));
        if (problem is not null) return problem;
        using (var con = _db.Open()) { Ensure(con);
            using (var cmd = con.CreateCommand())
            {
                // Upsert: an existing row with the same key is overwritten in full.
                cmd.CommandText = @"INSERT INTO UserProfiles (UserNameKey, BirthDate, Gender, JoinDate, Title, UpdatedAtUtc)
VALUES ($k, $b, $g, $j, $t, $u)
ON CONFLICT(UserNameKey) DO UPDATE SET BirthDate=$b, Gender=$g, JoinDate=$j, Title=$t, UpdatedAtUtc=$u;";
                cmd.Parameters.AddWithValue("$k", Key(p.UserName));
                cmd.Parameters.AddWithValue("$b", p.BirthDate is { } bd ? bd.ToString("yyyy-MM-dd") : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$g", p.Gender);
                cmd.Parameters.AddWithValue("$j", p.JoinDate is { } jd ? jd.ToString("yyyy-MM-dd") : (object)DBNull.Value);
                // Title is trimmed before storing, matching the trimmed length that Problem
                // checked.
                cmd.Parameters.AddWithValue("$t", p.Title.Trim());
                cmd.Parameters.AddWithValue("$u", _db.Clock().ToUniversalTime().ToString("O"));
                cmd.ExecuteNonQuery();
            }
        }
        // Null signals success, matching the null that Problem returns for a valid profile.
        return null;
    }
}
