/*
 * Reports the signed-in user's presence on a DispatcherTimer, sending whether project management
 * is open. All state is static: one timer and a stopped flag. Start requires a central session
 * handle and sends at once. SendSignedOut stops the timer, sets stopped so late ticks send
 * nothing, and sends one signed-out report, waiting at most 2 seconds. PresenceText and AgoText
 * format presence for display.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// <summary>
/// ログイン中の存在を 1 分ごとに伝えるタイマー。
/// </summary>
public static class PresenceReporter
{
    /// <summary>送る間隔</summary>
    public static TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(1);

    private static DispatcherTimer? timer;
    private static bool stopped; // 止めた後は遅れて届く送りで存在を蘇らせない

    /// <summary>
    /// ログインできたら始める。二重には始めない。
    /// </summary>
    public static void Start(Dispatcher dispatcher, Func<bool> projectManagementOpen)
    {
        // 中央のセッションの番号が無い時は始めない
        if (timer is not null
            || (BrilevioLoginWindow.LastCentralSession?.SessionHandle is not { Length: > 0 })) return;
        stopped = false;
        // Interval is read only here, so changing it later does not affect a timer that is already
        // running.
        timer = new(DispatcherPriority.Background, dispatcher) { Interval = Interval };
        timer.Tick += (_, _) => Send(projectManagementOpen);
        timer.Start();
        // The first report goes out immediately instead of waiting a full interval.
        Send(projectManagementOpen);
    }

    private static void Send(Func<bool> projectManagementOpen)
    {
        if (stopped) return; // Stop とティックが入れ替わる一瞬で届かないように
        bool managementOpen;
        try { managementOpen = projectManagementOpen(); }
        catch { managementOpen = false; } // 取れない時は開いていないとして送る（届けを止めない）
        // The returned task is not awaited, so Send returns without waiting for the report.
        DesktopStatus.SendPresenceAsync(managementOpen);
    }

    /// <summary>ログアウトの知らせをひとつだけ送る。最大 2 秒待つ。</summary>
    public static void SendSignedOut()
    {
        if (stopped) return; // 二度送らない
        // Setting stopped first makes a second call return at the check above.
        stopped = true;
        timer?.Stop();
        timer = null;
        // セッションの番号が無い時は送らない
        if (BrilevioLoginWindow.LastCentralSession?.SessionHandle is not { Length: > 0 }) return;
        // Wait returns false on timeout and that result is discarded; faults from the task arrive
        // as AggregateException.
        try { _ = DesktopStatus.SendPresenceAsync(projectManagementOpen: false, signedOut: true).Wait(TimeSpan.FromSeconds(2)); }
        catch (Exception e) when (e is AggregateException or TimeoutException or InvalidOperationException)
        { AppLog.Write($"ログアウトの知らせを送る途中で止まった：{e.GetType().Name}"); }
    }

    /// <summary>試験用：状態を初めに戻す</summary>
    public static void ResetForTest()
    {
        timer?.Stop();
        timer = null;
        // Clearing stopped lets Start and SendSignedOut run again.
        stopped = false;
    }

    /// <summary>
    /// 存在の表記：ログイン中・<q>最後の連絡 N 分前</q>。
    /// </summary>
    public static string PresenceText(string state, int? minutesSinceContact, bool? projectManagementOpen, string commonLoginVersion)
    {
        var ago = minutesSinceContact is { } m ? $"（最後の連絡 {AgoText(m)}）" : "";
        var verPart = string.IsNullOrWhiteSpace(commonLoginVersion) ? "" : $"・IXVOFEN {commonLoginVersion}";
        return state switch
        {
            "online" => $"ログイン中{ago}{(projectManagementOpen == true ? "・プロジェクト管理を開いています" : "")}{verPart}",
            "offline" => $"オフライン{ago}{verPart}",
            "uncountable" => "数えられない（古い版）",
            _ => "—",
        };
    }

    /// <summary>
    /// Under 60 gives minutes. 60 to 2879 gives whole hours, e.g. 150 → 2 時間前. 2880 and above gives
    /// whole days, e.g. 3000 → 50 hours → 2 日前.
    /// </summary>
    public static string AgoText(int minutes) => minutes >= 60
        ? minutes >= 60 * 48 ? $"{minutes / 60 / 24} 日前" : $"{minutes / 60} 時間前"
        : $"{minutes} 分前";
}
