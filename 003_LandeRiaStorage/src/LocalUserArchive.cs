/*
 * Copies every row tied to one user out of the SQLite database into a JSON file, and can delete
 * those rows or put them back from that file. DeleteCore holds one immediate transaction while it
 * finds the user, asks Plan for each related table and its row filter, reads the rows, writes and
 * re-reads the file, and only then deletes and commits. Restore checks that the user is absent and
 * inserts the saved rows in reverse plan order, so referenced rows exist first. It then renames
 * the file so LatestFor skips it. CleanUp picks users by EmailHash and removes each through
 * DeleteWithArchive.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>
/// このサーバーの SQLite から消す社員を、消す直前に『消した物』フォルダへ社員ごとに別々の JSON ファイルとして控える。
/// 控えからは同じ行を入れ直して戻せる。
/// </summary>
public static class LocalUserArchive
{
    public const string FolderName = "消した物";
    /// <summary>
    /// Restore appends this same text to the file stem, and LatestFor skips stems that end with it.
    /// </summary>
    private const string RestoredMark = "_戻した";
    /// <summary>
    /// Called with the final path after the move but before the read-back check and any delete; if
    /// it throws, the transaction is never committed.
    /// </summary>
    public static Action<string>? AfterArchiveWritten { get; set; }

    /// <summary>
    /// Falls back to "." when the database path has no directory part.
    /// </summary>
    public static string FolderFor(AuthDatabase db)
        => Path.Combine(Path.GetDirectoryName(db.DatabasePath) ?? ".", FolderName);

    /// <summary>前後の空白を除き小文字にした社員名の SHA-256（ほかの PC で消された社員の照合に使う）。</summary>
    public static string EmailHash(string email)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant())));

    /// <summary>
    /// Returns null when no Users row has this id; otherwise returns the archive path after the
    /// rows are deleted.
    /// </summary>
    public static string? DeleteWithArchive(AuthDatabase db, int userId, string reason, DateTime nowUtc)
        => DeleteCore(db, userId, reason, nowUtc, overwrite: null, delete: true);

    /// <summary>削除はしないで、戻す用の控えだけを作る。</summary>
    public static string? WriteArchive(AuthDatabase db, int userId, string reason, DateTime nowUtc)
        => DeleteCore(db, userId, reason, nowUtc, overwrite: null, delete: false);

    /// <summary>指定した控えを書き直してから削除する。</summary>
    public static string? DeleteArchivedRows(AuthDatabase db, int userId, string archivePath, string reason, DateTime nowUtc)
        => DeleteCore(db, userId, reason, nowUtc, archivePath, delete: true);

    /// <summary>
    /// A non-null overwrite replaces that file instead of making a new name; with delete false the
    /// method returns before any DELETE, so the transaction ends uncommitted with nothing changed.
    /// </summary>
    private static string? DeleteCore(AuthDatabase db, int userId, string reason, DateTime nowUtc, string? overwrite, bool delete)
    {
        using var c = db.Open();
        // deferred false takes the write lock at once, so the rows copied to the file cannot
        // change before they are deleted.
        using var tx = c.BeginTransaction(deferred: false);
        // UserName supplies the $email value; a missing row or a non-text value returns null
        // before any file is written.
        if (Scalar(c, tx, "SELECT UserName FROM Users WHERE Id=$id", ("$id", userId)) is not string email)
        {
            return null;
        }

        var order = Plan(c, tx);
        // Every query gets both values; Cmd binds only the names that appear in its SQL.
        var identity = new[] { ("$id", (object)userId), ("$email", (object)email) };
        var tables = new JsonObject();
        var counts = new Dictionary<string, int>();
        foreach (var (table, where) in order)
        {
            var rows = ReadRows(c, tx, table, where, identity);
            tables[table] = rows;
            // The row counts per table are checked again after the file is read back.
            counts[table] = rows.Count;
        }
        var root = new JsonObject
        {
            ["version"] = 1,
            ["email"] = email,
            ["userId"] = userId,
            ["reason"] = reason,
            ["deletedAtUtc"] = nowUtc.ToUniversalTime().ToString("O"),
            ["order"] = new JsonArray(order.Select(p => (JsonNode)JsonValue.Create(p.Name)!).ToArray()),
            ["tables"] = tables
        };
        var dir = FolderFor(db);
        Directory.CreateDirectory(dir);
        // The name is the time stamp from Jst plus the Safe name, so a user " Ab/c " gives
        // "..._ab_c.json".
        var path = overwrite ?? Path.Combine(dir, $"{Jst(nowUtc):yyyyMMdd_HHmmss}_{Safe(email)}.json");
        // Same-second collisions get _2, _3 and so on; when a path is given to overwrite, no
        // suffix is added.
        for (var i = 2; overwrite is null && File.Exists(path); i++) path = Path.Combine(dir, $"{Jst(nowUtc):yyyyMMdd_HHmmss}_{Safe(email)}_{i}.json");
        // Writing to .tmp, flushing to disk, then moving means the final name only ever holds a
        // complete file.
        var tmp = path + ".tmp";
        var text = root.ToJsonString();
        {
            using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            fs.Write(Encoding.UTF8.GetBytes(text));
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: overwrite is not null);
        AfterArchiveWritten?.Invoke(path);
        var backRead = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?["tables"] as JsonObject;
        // The file must parse, hold the same row count for each table and match the written text
        // exactly; otherwise the IOException leaves the rows undeleted.
        if (backRead is null || counts.Any(kv => (backRead[kv.Key] as JsonArray)?.Count != kv.Value) || File.ReadAllText(path, Encoding.UTF8) != text)
            throw new IOException("消した物の控えを読み直せませんでした。");
        if (!delete) return path;
        // Plan lists the deepest tables first and Users last, so child rows go before the rows
        // they reference.
        foreach (var (table, where) in order)
        {
            using var del = Cmd(c, tx, $"DELETE FROM \"{table}\" WHERE " + where, identity);
            del.ExecuteNonQuery();
        }
        tx.Commit();
        return path;
    }

    /// <summary>まだ戻していない、その社員の一番新しい控えを返す。</summary>
    public static string? LatestFor(AuthDatabase db, string email)
    {
        var dir = FolderFor(db);
        if (!Directory.Exists(dir)) return null;
        // The leading underscore ties the name to the time stamp, so a longer name that ends the
        // same way does not match.
        var tail = "_" + Safe(email);
        return Directory.EnumerateFiles(dir, "*.json")
            .Where(f => !Path.GetFileNameWithoutExtension(f).EndsWith(RestoredMark, StringComparison.Ordinal))
            .Where(f =>
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                // A stem must be eight digits, "_", six digits, the name, and an optional _n,
                // ignoring case.
                return Regex.IsMatch(stem, "^\\d{8}_\\d{6}" + Regex.Escape(tail) + "(_\\d+)?$", RegexOptions.IgnoreCase);
            })
            .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>
    /// Returns false when the file cannot be read or parsed, lacks the tables, order or email
    /// fields, the user already exists, or an insert fails.
    /// </summary>
    public static bool Restore(AuthDatabase db, string archivePath)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(File.ReadAllText(archivePath, Encoding.UTF8)) as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
        if (root?["tables"] is not JsonObject tables || root["order"] is not JsonArray order) return false;
        var email = (string?)root["email"];
        if (email is null) return false;
        // A missing userId becomes 0.
        var userId = root["userId"]?.GetValue<long>() ?? 0L;
        using (var con = db.Open())
        using (var tx = con.BeginTransaction(deferred: false))
        {
            // An existing user with the same name in any case, or the same id, blocks the restore,
            // so nothing is inserted twice.
            if (Scalar(con, tx, "SELECT 1 FROM Users WHERE UserName=$e COLLATE NOCASE OR Id=$id", ("$e", email), ("$id", userId)) is not null) return false;
            try
            {
                // The saved order is reversed, giving Users first, then UserProfiles, then shallow
                // to deep tables.
                foreach (var table in order.Select(n => (string?)n).OfType<string>().Reverse())
                {
                    // Tables that are absent from the current schema or saved without a row array
                    // are skipped.
                    if (tables[table] is not JsonArray rows || !TableExists(con, tx, table)) continue;
                    foreach (JsonNode? n in rows)
                    {
                        if (n is not JsonObject row) continue;
                        Insert(con, tx, table, row);
                    }
                }
            }
            catch (SqliteException) { return false; }
            tx.Commit();
        }
        // Rename failures are ignored because the rows are already committed; an existing target
        // leaves the file under its old name.
        try { var done = Path.Combine(Path.GetDirectoryName(archivePath)!, Path.GetFileNameWithoutExtension(archivePath) + "_戻した.json"); if (!File.Exists(done)) File.Move(archivePath, done); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return true;
    }

    /// <summary>ほかの PC で消された社員（名前のハッシュが一致する社員）を、控えを取ってから消す。keepEmail の社員は消さない。</summary>
    public static int CleanUp(AuthDatabase db, IReadOnlyCollection<string> emailHashes, string keepEmail, DateTime nowUtc)
    {
        // An empty list returns 0 without loading any users.
        if (emailHashes.Count == 0) return 0;
        // EmailHash produces uppercase hex, so incoming hashes of either case still match.
        var hashes = new HashSet<string>(emailHashes, StringComparer.OrdinalIgnoreCase);
        var keep = (keepEmail ?? "").Trim().ToLowerInvariant();
        var changed = 0;
        var repo = new UserRepository(db);
        foreach (var u in repo.GetAll())
        {
            // Only users whose DeleteWithArchive call returns a path are counted.
            if (u.UserName.Trim().ToLowerInvariant() != keep && hashes.Contains(EmailHash(u.UserName))
                && DeleteWithArchive(db, u.Id, "ほかの PC で消された社員（NWSサーバーの消した物）", nowUtc) is not null) changed++;
        }
        return changed;
    }

    // 外部キーをたどって Users に連なる表と、その行を選ぶ条件を、深い表から順に並べる。
    private static List<(string Name, string Where)> Plan(SqliteConnection c, SqliteTransaction tx)
    {
        // Each entry holds the child table, its key columns, the referenced table and the
        // referenced columns.
        var pairs = new List<(string table, string from, string refTable, string idCol)>();
        var tables = new List<string>();
        using (var cmd = Cmd(c, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) tables.Add(r.GetString(0));
        foreach (var t in tables)
        {
            using var cmd = Cmd(c, tx, $"PRAGMA foreign_key_list(\"{t}\")");
            using var r = cmd.ExecuteReader();
            var keys = new List<(long id, string from, string refTable, string idCol)>();
            while (r.Read()) keys.Add((r.GetInt64(0), $"\"{r.GetString(3)}\"", r.GetString(2), r.IsDBNull(4) ? "\"Id\"" : $"\"{r.GetString(4)}\""));
            // The columns of one key (one id) stay together and are matched as one row value.
            foreach (var k in keys.GroupBy(k => k.id))
                pairs.Add((t, string.Join(",", k.Select(x => x.from)), k.First().refTable, string.Join(",", k.Select(x => x.idCol))));
        }
        // Each table keeps a set of alternative predicates joined with OR; Users starts with its
        // own id.
        var conds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal) { ["Users"] = ["Id=$id"] };
        var depth = new Dictionary<string, int>(StringComparer.Ordinal) { ["Users"] = 0 };
        string Join(string t) => "(" + string.Join(" OR ", conds[t].OrderBy(x => x, StringComparer.Ordinal)) + ")";
        // Conditions spread one foreign-key step at a time, stopping when a pass adds nothing or
        // after eight passes.
        for (int pass = 1; pass <= 8; pass++)
        {
            var changed = false;
            foreach (var p in pairs.Where(p => conds.ContainsKey(p.refTable) && p.table != p.refTable))
            {
                // For a key A.UserId to Users.Id this gives ("UserId") IN (SELECT "Id" FROM
                // "Users" WHERE (Id=$id)).
                var pred = $"({p.from}) IN (SELECT {p.idCol} FROM \"{p.refTable}\" WHERE {Join(p.refTable)})";
                // depth records the longest chain from Users, which sets the delete order.
                if (!conds.TryGetValue(p.table, out var set)) { conds[p.table] = set = []; depth[p.table] = depth[p.refTable] + 1; }
                else depth[p.table] = Math.Max(depth[p.table], depth[p.refTable] + 1);
                // A predicate built earlier for the same key from a smaller parent condition is
                // dropped, so each key keeps one current predicate.
                set.RemoveWhere(x => x.StartsWith($"({p.from}) IN (SELECT {p.idCol} FROM \"{p.refTable}\" WHERE ", StringComparison.Ordinal) && x != pred);
                if (set.Add(pred)) changed = true;
            }
            if (!changed) break;
        }
        List<(string Name, string Where)> result = conds.Keys.Where(t => t != "Users").OrderByDescending(t => depth[t]).ThenBy(t => t, StringComparer.Ordinal).Select(t => (t, Join(t))).ToList();
        // UserProfiles is matched by name rather than by foreign key and is removed just before
        // Users.
        if (tables.Contains("UserProfiles")) result.Add(("UserProfiles", "UserNameKey=$email COLLATE NOCASE"));
        result.Add(("Users", "Id=$id"));
        return result;
    }

    /// <summary>
    /// Adds nine hours to UTC for the file-name stamp only; the JSON keeps UTC in round-trip form.
    /// </summary>
    private static DateTime Jst(DateTime utc) => utc.ToUniversalTime().AddHours(9);

    /// <summary>
    /// Trims, lowercases and replaces each character that is invalid in a file name with '_'.
    /// </summary>
    private static string Safe(string email)
        => new string((email ?? "").Trim().ToLowerInvariant().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    private static JsonArray ReadRows(SqliteConnection c, SqliteTransaction tx, string table, string where, (string, object)[] ps)
    {
        var rows = new JsonArray();
        using var cmd = Cmd(c, tx, $"SELECT * FROM \"{table}\" WHERE " + where, ps);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new JsonObject();
            for (var i = 0; i < r.FieldCount; i++)
            {
                // Integers and reals stay JSON numbers, blobs become {"b64": ...}, NULL becomes
                // JSON null, and any other value is stored as an invariant-culture string.
                row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i) switch
                {
                    long l => (JsonNode?)JsonValue.Create(l),
                    double d => JsonValue.Create(d),
                    byte[] b => new JsonObject { ["b64"] = Convert.ToBase64String(b) },
                    object o => JsonValue.Create(Convert.ToString(o, CultureInfo.InvariantCulture))
                };
            }
            rows.Add(row);
        }
        return rows;
    }

    private static void Insert(SqliteConnection c, SqliteTransaction tx, string table, JsonObject row)
    {
        var columns = row.Select(kv => kv.Key).ToList();
        // Double quotes are stripped from saved column names, and values bind as $p0, $p1 and so
        // on in key order.
        using var cmd = Cmd(c, tx,
            $"INSERT INTO \"{table}\" ({string.Join(",", columns.Select(n => "\"" + n.Replace("\"", "") + "\""))}) VALUES ({string.Join(",", columns.Select((_, i) => "$p" + i))})");
        for (var i = 0; i < columns.Count; i++)
        {
            // Values map back as base64 to bytes, whole numbers to long, other numbers to double,
            // strings to text, and null to DBNull.
            object value = row[columns[i]] switch
            {
                JsonObject o when o["b64"] is JsonValue b => Convert.FromBase64String(b.GetValue<string>()),
                JsonValue v when v.TryGetValue<long>(out var l) => l,
                JsonValue v when v.TryGetValue<double>(out var d) => d,
                JsonValue v => v.GetValue<string>(),
                _ => DBNull.Value
            };
            cmd.Parameters.AddWithValue("$p" + i, value);
        }
        cmd.ExecuteNonQuery();
    }

    private static SqliteCommand Cmd(SqliteConnection c, SqliteTransaction tx, string sql, params (string name, object value)[] ps)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in ps)
        {
            // Binding depends on a plain text search of the SQL, so unused identity values are
            // left out.
            if (sql.Contains(name)) cmd.Parameters.AddWithValue(name, value);
        }
        return cmd;
    }

    private static bool TableExists(SqliteConnection c, SqliteTransaction tx, string name)
        => Scalar(c, tx, "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n", ("$n", name)) is not null;

    /// <summary>
    /// Returns null when no row comes back; a NULL column comes back as DBNull instead.
    /// </summary>
    private static object? Scalar(SqliteConnection c, SqliteTransaction tx, string sql, params (string, object)[] ps)
    {
        using var cmd = Cmd(c, tx, sql, ps);
        return cmd.ExecuteScalar();
    }
}
