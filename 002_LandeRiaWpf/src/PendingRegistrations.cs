/*
 * Stores pending registration operation ids in a JSON file, keyed by normalized email address.
 * Every public call reads the whole file, changes the dictionary in memory and, where needed,
 * writes it back through a temp file. Read returns null when the file exists but cannot be read or
 * parsed, and Add and Remove stop in that case rather than overwrite it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// 登録した依頼の操作番号を控えておく台帳（メールアドレスごと）。
/// </summary>
public static class PendingRegistrations
{
    public const string FileName = "途中の登録.json";
    public const string ReadFailedText = "前の控えを読めませんでした。もう一度お試しください。続く時は support@helpdesk.example へお知らせください。";

    private static string PathOf(string folder) => Path.Combine(folder, FileName);

    /// <summary>試験用：控えを書けなくする</summary>
    public static bool FailWritesForTest { get; set; }

    /// <summary>
    /// A missing file gives an empty ledger. A non-object root, or any entry that is neither a
    /// string nor an object with a string OperationId, rejects the whole file as null.
    /// </summary>
    private static Dictionary<string, Entry>? Read(string folder)
    {
        var path = PathOf(folder);
        try
        {
            if (!File.Exists(path)) return new();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var all = new Dictionary<string, Entry>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // A plain string value counts as an OperationId alone: {"k":"op1"} becomes
                // Entry("op1", "", "").
                if (p.Value.ValueKind == JsonValueKind.String) { all[p.Name] = new(p.Value.GetString() ?? ""); continue; }
                if (p.Value.ValueKind != JsonValueKind.Object
                    || !p.Value.TryGetProperty("OperationId", out var op) || op.ValueKind != JsonValueKind.String) return null;
                // Role and DisplayName fall back to "" when absent or not strings.
                all[p.Name] = new(op.GetString() ?? "",
                    p.Value.TryGetProperty("Role", out var role) && role.ValueKind == JsonValueKind.String ? role.GetString() ?? "" : "",
                    p.Value.TryGetProperty("DisplayName", out var dname) && dname.ValueKind == JsonValueKind.String ? dname.GetString() ?? "" : "");
            }
            return all;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // 読めない時は、控えが空だと誤認しない
            AppLog.Write("途中の登録の控えを読めなかった：" + e.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The data is written to a .tmp file and then moved over the real file, so a failed write
    /// leaves the previous ledger in place.
    /// </summary>
    private static bool Write(string folder, Dictionary<string, Entry> all)
    {
        try
        {
            // When the test flag is set, this takes the same failure path as a real IO error and
            // returns false.
            if (FailWritesForTest) throw new IOException("試験：書けない");
            Directory.CreateDirectory(folder);
            var tmp = PathOf(folder) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, PathOf(folder), overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("途中の登録の控えを書けなかった：" + e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Keys ignore case and surrounding spaces, and a null email maps to "".
    /// </summary>
    private static string Key(string email) => (email ?? "").Trim().ToLowerInvariant();

    public static bool CanRead(string folder) => Read(folder) is not null;

    /// <summary>
    /// Replaces any entry under the same key, and returns false if the read or the write fails.
    /// </summary>
    public static bool Add(string folder, string email, string registrationOperationId, string role = "", string displayName = "")
    {
        var all = Read(folder);
        if (all is null) return false;
        all[Key(email)] = new(registrationOperationId, role, displayName);
        return Write(folder, all);
    }

    public static void Remove(string folder, string email)
    {
        var all = Read(folder); // 読めない時は最後に書けた台帳を残す（空で上書きしない）
        if (all is null) return;
        // The file is rewritten only when the key was actually present.
        if (all.Remove(Key(email))) Write(folder, all);
    }

    /// <summary>
    /// Null covers both an unreadable ledger and a missing key; CanRead separates the two.
    /// </summary>
    public static Entry? Get(string folder, string email)
        => Read(folder) is { } all && all.TryGetValue(Key(email), out var e) ? e : null;

    public static string? Find(string folder, string email) => Get(folder, email)?.OperationId;

    /// <summary>
    /// JsonSerializer writes these property names, which are the same names Read looks for.
    /// </summary>
    public sealed record Entry(string OperationId, string Role = "", string DisplayName = "");
}
