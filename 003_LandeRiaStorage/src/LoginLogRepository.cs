/*
 * Saves and reads login history rows in the LoginLogs table, opening a fresh connection from the
 * AuthDatabase for each call. Times pass through AuthDatabase.ToText and ParseTime, and results
 * are stored by enum name. Add is skipped entirely while RescueMode is on, but reads and deletes
 * still run.
 */
namespace LandeRia.Storage;

public sealed class LoginLogRepository
{
    private readonly AuthDatabase _db;

    public LoginLogRepository(AuthDatabase database) =>
        _db = database ?? throw new ArgumentNullException(nameof(database));

    public void Add(LoginRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (RescueMode.IsOn) return; // 救出モード: DB 書込み禁止
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO LoginLogs (At, UserName, Result, Note) VALUES ($at, $name, $result, $note);";
        cmd.Parameters.AddWithValue("$at", AuthDatabase.ToText(record.At));
        cmd.Parameters.AddWithValue("$name", record.UserName);
        cmd.Parameters.AddWithValue("$result", record.Result.ToString());
        // A missing note is saved as an empty string, which lets GetRecent read column 3 with
        // GetString.
        cmd.Parameters.AddWithValue("$note", record.Note ?? "");
        cmd.ExecuteNonQuery();
    }

    public int Count()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM LoginLogs;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>直近の記録を新しい順で返す。</summary>
    public IReadOnlyList<LoginRecord> GetRecent(int maxCount = 200)
    {
        if (maxCount <= 0) return [];
        var result = new List<LoginRecord>();
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        // Id DESC orders rows that share the same At value, highest Id first.
        cmd.CommandText = "SELECT At, UserName, Result, Note FROM LoginLogs ORDER BY At DESC, Id DESC LIMIT $max;";
        cmd.Parameters.AddWithValue("$max", maxCount);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(new LoginRecord(
                AuthDatabase.ParseTime(r.GetString(0)),
                r.GetString(1),
                Enum.Parse<LoginResult>(r.GetString(2)),
                r.GetString(3)));
        }
        return result;
    }

    /// <summary>保持期間(月数)を過ぎた履歴を削除し、削除した件数を返す。</summary>
    public int RemoveExpired(int retentionMonths)
    {
        if (retentionMonths <= 0) throw new ArgumentOutOfRangeException(nameof(retentionMonths));
        // AddMonths clamps the day, so a clock of May 31 with retentionMonths 3 gives a cutoff of
        // Feb 28, or Feb 29 in a leap year. Rows exactly at the cutoff are kept because the
        // comparison is strict.
        var cutoff = _db.Clock().AddMonths(-retentionMonths);
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM LoginLogs WHERE At < $cutoff;";
        cmd.Parameters.AddWithValue("$cutoff", AuthDatabase.ToText(cutoff));
        return cmd.ExecuteNonQuery();
    }
}
