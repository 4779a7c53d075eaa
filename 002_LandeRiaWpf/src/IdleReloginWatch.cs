/*
 * Watches for a long stretch without human input and then runs a sign-out that the server must
 * agree to. Start installs a foreground-window hook and a 250 ms timer, and both feed one
 * IdleClock. When idle time reaches the limit, the tick asks the server for a sign-out time and
 * shows a countdown. At that time it combines the server state, a local mark and whether project
 * management is open into a decision. Input during the countdown, a refusal, or project management
 * staying open cancels the server schedule. Revoke stops the watch, revokes the human session and
 * relaunches.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using LandeRia.Storage;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// 人の操作が無いまま決めた時間（既定 1 時間半）が過ぎたとき、60 秒の知らせを出してから共通ログインの
/// 人の会期を自分から取り消し、再ログインへ戻す仕組み。
/// 閉じる時刻は NWSサーバーに書いてもらい、プロジェクト管理が開いている時は閉じるのを待つ。
/// </summary>
public static class IdleReloginWatch
{
    /// <summary>
    /// The WinEvent code for a change of foreground window, used as both ends of the hooked range
    /// so only that event arrives.
    /// </summary>
    const uint EVENT_SYSTEM_FOREGROUND = 3;
    const uint WINEVENT_OUTOFCONTEXT = 0;

    /// <summary>
    /// Compared case-insensitively with the process name behind a window handle.
    /// </summary>
    public static readonly string[] IxvofenProcessNames =
        { "BrilevioAppBroker", "ProgressBoard", "BrilevioPcDiagnostic", "BrilevioRescue" };

    /// <summary>前の窓＝IXVOFEN の起動物かを、窓のプロセス名で見る</summary>
    public static bool IsIxvofen(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        // A window whose process has already exited makes GetProcessById throw ArgumentException,
        // which is reported as not IXVOFEN.
        GetWindowThreadProcessId(hwnd, out uint pid);
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            return IxvofenProcessNames.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    /// <summary>前の窓が変わるたびに呼ばれる関数（参照が切れて集められないよう静的フィールドに控える）</summary>
    delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time);
    static WinEventProc? keep;
    static IntPtr hook;

    [DllImport("user32.dll")]
    static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr hmod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    static uint LastInput()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed read reports tick 0 rather than throwing.
        if (!GetLastInputInfo(ref info)) return 0;   // 読めなかった
        return info.dwTime;
    }

    /// <summary>
    /// Truncated to uint so it has the same millisecond unit and 32-bit wraparound as
    /// LASTINPUTINFO.dwTime, and the two can be compared directly.
    /// </summary>
    static uint Now() => unchecked((uint)Environment.TickCount);


    /// <summary>画面を開いている間、操作の無い時間を見張る仕組み</summary>
    /// <param name="sessionHandle">いまの共通ログインの handle（無ければ null＝サーバーへは何もしない）</param>
    /// <param name="pmOpen">プロジェクト管理が開いているかを答える</param>
    /// <param name="relaunch">人のログアウトをしたあと、ログインの流れへ戻す</param>
    public static void Start(Dispatcher dispatcher,
        Func<string?> sessionHandle, Func<bool> pmOpen, Func<IReadOnlyList<System.Diagnostics.Process>> pmProcesses,
        Action revokeHuman, Action relaunch)
    {
        var clock = new IdleClock(Now(), IsIxvofen(GetForegroundWindow()));
        // The callback passes the event time, whether the new foreground window is IXVOFEN and the
        // latest input tick, so the clock can tell switches between windows apart from typing.
        keep = (_, _, hwnd, _, _, _, time) => clock.OnForeground(time, IsIxvofen(hwnd), LastInput());
        hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, keep, 0, 0, WINEVENT_OUTOFCONTEXT);
        if (hook == IntPtr.Zero)
        {
            clock.HookFailed();
            AppLog.Write("1 時間半の再ログイン：前の窓の知らせを付けられなかった＝2 回続けての見方で数える");
        }
        // The idle limit is read through the environment-variable lookup, so it can be changed
        // without rebuilding.
        var limit = IdleReloginRules.IdleLimit(Environment.GetEnvironmentVariable);

        // These locals are captured by the tick handler and survive across ticks. The handler and
        // its await continuations run on the dispatcher thread, so they are never touched
        // concurrently.
        DateTime? scheduledAt = null;     // NWSサーバーが申し込みを受けた閉じる時刻
        Window? notice = null;
        uint noticeStartHuman = 0;
        DateTime nextTry = DateTime.MinValue;       // 申し込みに入る時刻
        DateTime nextDecide = DateTime.MinValue;    // 閉じる時刻を過ぎてからの見直し
        bool deciding = false;      // 決めている間の再入りを防ぐ

        var poll = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        { Interval = TimeSpan.FromMilliseconds(250) };
        poll.Tick += async (_, _) =>
        {
            // The clock is fed on every tick, even while a decision is being awaited, so input
            // made during an await is still counted.
            clock.OnPoll(LastInput(), Now(), IsIxvofen(GetForegroundWindow()));
            // The handler awaits network calls while the timer keeps ticking; without this flag a
            // later tick could schedule or decide a second time.
            if (deciding) return;
            // 知らせの間に人の操作が出た＝取り消しをやめる
            if (notice is not null && clock.LastHumanTick != noticeStartHuman)
            {
                notice.Close(); notice = null;
                // Cleared before the await so that no later tick can enter the decide branch for a
                // schedule that is being cancelled.
                scheduledAt = null;
                AppLog.Write("1 時間半の再ログイン：知らせの間に触った＝取り消しをやめる");
                // サーバーの予定を取り消す
                deciding = true;
                try { await CancelAsync(sessionHandle(), "human-input"); }
                finally { deciding = false; }
                return;
            }
            // 予定まで 60 秒の知らせ（申し込めなかった回は知らせを出さず、1 分後に入り直す）
            if (notice is null && scheduledAt is null
                && clock.IdleMs(Now()) >= limit.TotalMilliseconds && DateTime.UtcNow >= nextTry)
            {
                deciding = true;
                try { scheduledAt = await ScheduleAsync(sessionHandle()); }
                finally { deciding = false; }
                if (scheduledAt is null)
                {
                    // Retries are limited to one per minute while the server keeps refusing or
                    // cannot be reached.
                    nextTry = DateTime.UtcNow.AddMinutes(1);
                    AppLog.Write("1 時間半の再ログイン：NWSサーバーに予定を書けない＝知らせを始めない（1 分後にもう一度）");
                    return;
                }
                // Saved so the first branch can detect input that arrives after the countdown
                // opens.
                noticeStartHuman = clock.LastHumanTick;
                notice = NoticeWindow(scheduledAt.Value);
                notice.Show();
                AppLog.Write("1 時間半の再ログイン：60 秒の知らせを出した");
                return;
            }
            // 閉じる時刻を過ぎた＝決める（まだ決められない時は 1 分後に見直す）
            if (scheduledAt is { } at && DateTime.UtcNow >= at && DateTime.UtcNow >= nextDecide)
            {
                deciding = true;
                try
                {
                    // Server state, the local IXVOFEN mark and whether project management is open
                    // together choose the decision.
                    var state = await ServerStateAsync(sessionHandle(), at);
                    // Reads the mark from the same Root()/IXVOFEN folder that LastLoginEmail uses
                    // by default.
                    var mark = IdleReloginRules.ReadMark(Path.Combine(LocalUserData.Root(), "IXVOFEN"));
                    var decision = IdleReloginRules.Decide(pmOpen(), mark, at, state);
                    AppLog.Write($"1 時間半の再ログイン：閉じる時刻の決め＝{decision}");
                    // AskAgainLater returns before the countdown is closed, so the window stays
                    // up, showing 0 seconds, until the next decision.
                    if (decision == IdleReloginRules.Decision.AskAgainLater)
                    { nextDecide = DateTime.UtcNow.AddMinutes(1); return; }
                    notice?.Close(); notice = null;
                    // プロジェクト管理が終わるまで待つ（PmExitWait まで）
                    if (decision == IdleReloginRules.Decision.WaitPmExitThenRevoke)
                    {
                        // Checks every 500 ms until every listed process has exited or PmExitWait
                        // runs out. A process whose HasExited throws counts as exited.
                        var until = DateTime.UtcNow + IdleReloginRules.PmExitWait;
                        while (DateTime.UtcNow < until
                               && pmProcesses().Any(p => { try { return !p.HasExited; } catch (InvalidOperationException) { return false; } }))
                            await Task.Delay(500);
                        // The final check uses pmOpen rather than the process list, so project
                        // management reported open through that callback still blocks the
                        // sign-out.
                        if (pmOpen())
                        {   // 待っても閉じなかった＝取り消さない
                            AppLog.Write("1 時間半の再ログイン：プロジェクト管理が 30 秒で終わらない＝取り消さない");
                            await CancelAsync(sessionHandle(), "not-closed");
                            // Reset starts a new idle period, so the countdown cannot reappear on
                            // the very next tick.
                            scheduledAt = null; clock.Reset(Now());
                            return;
                        }
                        decision = IdleReloginRules.Decision.Revoke;
                    }
                    if (decision == IdleReloginRules.Decision.Revoke)
                    {
                        AppLog.Write("人の操作が 1 時間半無かったのでログアウトした");
                        // The timer and hook are stopped first, so no tick or foreground callback
                        // runs during the revoke or relaunch.
                        poll.Stop(); Stop();
                        QuestionDraft.SaveOpen();
                        revokeHuman();           // 人の会期を消す
                        relaunch();
                        return;
                    }
                    // Every decision not handled above reaches here and ends the same way as the
                    // not-closed case.
                    await CancelAsync(sessionHandle(), "pm-not-ready");   // ready 未記録＝再ログインをしない
                    scheduledAt = null; clock.Reset(Now());
                }
                finally { deciding = false; }
            }
        };
        poll.Start();
    }

    public static void Stop()
    {
        // Removes only the foreground hook and zeroes the handle, so a second call does nothing;
        // the poll timer is stopped separately.
        if (hook != IntPtr.Zero) { UnhookWinEvent(hook); hook = IntPtr.Zero; }
    }

    /// <summary>閉じる時刻までの残り秒を見せる知らせ窓（最前へ出す）</summary>
    static Window NoticeWindow(DateTime atUtc)
    {
        var text = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(20),
            MaxWidth = 460
        };
        var win = new Window
        {
            Title = "IXVOFEN", SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = text, Tag = "IXVOFEN-DIALOG", ShowInTaskbar = true
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(text, "IDLE-RELOGIN-NOTICE");
        void Refresh()
        {
            // Remaining seconds are rounded up and floored at 0. Example: 59.2 s left shows 60,
            // and a time already passed shows 0.
            int s = Math.Max(0, (int)Math.Ceiling((atUtc - DateTime.UtcNow).TotalSeconds));
            text.Text = "1 時間半お使いがなかったため、60 秒後にログアウトします。書きかけの物を保存してください。"
                        + $"\n（あと {s} 秒）";
        }
        Refresh();
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) => Refresh();
        t.Start();
        // Without this the one-second timer would keep updating the text after the window has
        // closed.
        win.Closed += (_, _) => t.Stop();
        ConfirmDialog.BringToFront(win);
        return win;
    }

    /// <summary>
    /// Web defaults give camelCase property names on writing and case-insensitive names on reading.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>閉じる時刻を NWSサーバーに書いてもらう</summary>
    static async Task<DateTime?> ScheduleAsync(string? handle)
    {
        // With no handle nothing is sent, and the caller treats null as a refusal.
        if (handle is null) return null;
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            using var res = await http.PostAsJsonAsync("api/v3/desktop/relogin-schedule", new { handle }, Json);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // A missing field or an unparseable time gives null. A non-string value makes
            // GetString throw InvalidOperationException, which the filter below catches.
            return doc.RootElement.TryGetProperty("reloginAtUtc", out var v)
                   && DateTime.TryParse(v.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                   ? d.ToUniversalTime() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   or System.Text.Json.JsonException or InvalidOperationException)
        { return null; }                       // 書けない＝知らせを出さない（再ログインはしない側に振る）
    }

    static async Task CancelAsync(string? handle, string reason)
    {
        if (handle is null) return;
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            // The response is disposed without checking its status; only a thrown exception gets
            // logged.
            using var _ = await http.PostAsJsonAsync("api/v3/desktop/relogin-cancel", new { handle, reason }, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        { AppLog.Write("1 時間半の再ログイン：取り消しを書けなかった（共通ログインは人の会期を残す）"); }
    }

    static async Task<IdleReloginRules.ServerState> ServerStateAsync(string? handle, DateTime atUtc)
    {
        if (handle is null) return IdleReloginRules.ServerState.Unknown;
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            using var res = await http.PostAsJsonAsync("api/v3/desktop/session-state", new { handle }, Json);
            // An HTTP failure gives Unknown, which Decide receives as a separate case from a time
            // that does not match.
            if (!res.IsSuccessStatusCode) return IdleReloginRules.ServerState.Unknown;
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // サーバーに自分の予定と同じ時刻が残っている＝同意（違う・読めない時は IXVOFEN だけの扱い）
            return doc.RootElement.TryGetProperty("reloginAtUtc", out var v)
                   && v.ValueKind == System.Text.Json.JsonValueKind.String
                   && DateTime.TryParse(v.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                   && Math.Abs((d.ToUniversalTime() - atUtc).TotalSeconds) < 1
                   ? IdleReloginRules.ServerState.Scheduled : IdleReloginRules.ServerState.NotScheduled;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   or System.Text.Json.JsonException or InvalidOperationException)
        { return IdleReloginRules.ServerState.Unknown; }
    }
}
