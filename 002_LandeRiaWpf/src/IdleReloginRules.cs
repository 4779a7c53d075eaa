/*
 * Holds the idle-logout rules: the idle limit, with a shorter limit taken from environment
 * variables for local testing, how to read the ready-mark JSON file in a folder, and which of four
 * actions to take once the limit is reached. ReadMark turns the file into a ReadyMark, or null
 * when anything is missing or unreadable. Decide combines that mark with pmOpen, the scheduled
 * time and the server state.
 */
using System;

namespace LandeRia.Wpf;

public static class IdleReloginRules
{
    public static readonly TimeSpan Idle     = TimeSpan.FromMinutes(90);

    public static readonly TimeSpan TestIdle  = TimeSpan.FromMinutes(2);

    public const string ReadyFile = "再ログインの用意.json";
    public const string TestIdleMinutesVariable = "IXVOFEN_TEST_IDLE_MINUTES";

    /// <summary>1時間半 / 2分</summary>
    public static TimeSpan IdleLimit(Func<string, string?> env)
    {
        // The short test limit applies only when IXVOFEN_TEST_LOCAL is set.
        if (string.IsNullOrWhiteSpace(env("IXVOFEN_TEST_LOCAL"))) return Idle;
        // The variable must be plain digits after trimming, because NumberStyles.None rejects
        // signs and separators, and it must lie between 1 and 240. For example, "15" gives 15
        // minutes, while "0", "-5" or "300" fall back to TestIdle.
        int m;
        return int.TryParse(env(TestIdleMinutesVariable)?.Trim(),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out m) && m is >= 1 and <= 240
            ? TimeSpan.FromMinutes(m) : TestIdle;
    }

    public static readonly TimeSpan PmExitWait = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Notice  = TimeSpan.FromSeconds(60);
    public const string NoticeText = "1 時間半お使いがなかったため、60 秒後にログアウトします。書きかけの物を保存してください。";

    public enum ServerState { Scheduled, NotScheduled, Unknown }
    public enum Decision
    {
        Revoke,
        WaitPmExitThenRevoke,
        CancelAndRestart,
        AskAgainLater,
    }

    public sealed record ReadyMark(DateTime ReloginAtUtc, string State, DateTime AtUtc);

    /// <summary>
    /// プロジェクト管理が folder に置く「再ログインの用意」（<see cref="ReadyFile"/>：reloginAtUtc・state・atUtc）を読む。
    /// 無い・読めない・中身がおかしい時は null（印なしと同じに扱う）。
    /// </summary>
    public static ReadyMark? ReadMark(string folder)
    {
        try
        {
            var path = System.IO.Path.Combine(folder, ReadyFile);
            if (!System.IO.File.Exists(path)) return null;
            // Web defaults read the names without regard to case (reloginAtUtc or ReloginAtUtc).
            var wire = System.Text.Json.JsonSerializer.Deserialize<MarkWire>(
                System.IO.File.ReadAllText(path).TrimStart('\uFEFF'), MarkJson);
            // A time with "Z" or an offset converts exactly. A time with no zone parses as
            // unspecified, and ToUniversalTime then treats it as local time.
            static DateTime? Utc(string? text) =>
                DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;
            // All three fields must parse and State must be non-empty. Otherwise the result is
            // null, which is treated the same as having no mark.
            return wire is not null && Utc(wire.ReloginAtUtc) is { } relogin && wire.State is { Length: > 0 } state && Utc(wire.AtUtc) is { } at
                ? new ReadyMark(relogin, state, at)
                : null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions MarkJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>再ログインの用意のファイルの中身（時刻は UTC の文字）。</summary>
    private sealed record MarkWire(string? ReloginAtUtc, string? State, string? AtUtc);

    /// <summary>
    /// Without pmOpen, the server state alone decides. With it, the mark must be "saved" and point
    /// to the scheduled time within one second, so 10:00:00.4 matches 10:00:00. Only then does
    /// Scheduled lead to waiting and Unknown to asking again. Every other case cancels and
    /// restarts.
    /// </summary>
    public static Decision Decide(bool pmOpen, ReadyMark? mark, DateTime scheduledAtUtc, ServerState server)
    {
        if (!pmOpen)
            return server switch
            {
                ServerState.Scheduled => Decision.Revoke,
                ServerState.NotScheduled => Decision.CancelAndRestart,
                _ => Decision.AskAgainLater,
            };
        bool saved = mark is { State: "saved" } &&
            Math.Abs((mark.ReloginAtUtc - scheduledAtUtc).TotalSeconds) < 1;
        if (saved && server == ServerState.Scheduled) return Decision.WaitPmExitThenRevoke;
        if (saved && server == ServerState.Unknown) return Decision.AskAgainLater;
        return Decision.CancelAndRestart;
    }
}
