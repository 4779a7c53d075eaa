/*
 * Decides whether the project-management app must stop on staff PCs while the server reports an
 * update hold, and carries out that stop. A per-PC watch timer (StartWatch) checks the session
 * every PollInterval and then reads the shared LastHolding value. ReadFrom is one place that value
 * is filled from bridge JSON. If the app is closed, the watch cuts the NAS. If the app is open, it
 * shows one countdown notice and revokes the app session when time runs out, on OK or when the
 * notice is closed. The static flags timer and warned are kept across ticks so the watch starts
 * only once and each hold warns only once. Admin PCs are exempted at each entry point.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// <summary>
/// アップデートの停止。「止める」は NAS の停止ではなく、プロジェクト管理だけを止める。
/// 止めが出ている間、社員の PC ではプロジェクト管理を開かず、開いていれば知らせてから閉じ、
/// 開いていなければ NAS を切る。管理者の PC は止めない。
/// </summary>
public static class UpdateHoldGate
{
    /// <summary>閉じることへの知らせ（60 秒の待ちと一緒に出す・社名は出さない）。</summary>
    public const string ClosingText = "アップデートのため、プロジェクト管理を閉じます。入力中の物は保存してください。（60 秒後に閉じます。［OK］を押すと今すぐ閉じます）";

    /// <summary>自分で開こうとした時の知らせ（止めが出ている間は開かない）。</summary>
    public const string BlockedText = "新しい版に入れ替えています。少し待ってから、もう一度開いてください。";

    public const string StopButton = "社員のプロジェクト管理を止める";
    public const string CompleteButton = "完了（止めるのをやめる）";

    public const string StopConfirmText =
        "社員の PC のプロジェクト管理を止めます。開いている人には「アップデートのため、プロジェクト管理を閉じます」と出て、60 秒後に閉じます。止めている間、社員はプロジェクト管理を開けません（管理者の PC は止めません）。止めますか？";

    public const string CompleteConfirmText =
        "止めるのをやめます。社員は 1 分ほどで、またプロジェクト管理を開けるようになります。よろしいですか？";

    /// <summary>
    /// Relative paths resolved against the HttpClient's base address. SendAsync GETs HoldPath when
    /// path is null and POSTs to StopPath or CompletePath otherwise.
    /// </summary>
    public const string HoldPath = "api/v3/admin/company/update-hold";
    public const string StopPath = "api/v3/admin/company/update-hold/stop";
    public const string CompletePath = "api/v3/admin/company/update-hold/complete";

    /// <summary>サーバーにつながらない時の限界の案内文。</summary>
    public const string OfflineLimitText =
        "NWSサーバーにつながらない時は、古い版のままでも、この PC に残っている控えでログインできてしまいます。会社の NAS の管理者のパスワードを変えると、その PC から NAS も使えなくなります。";

    /// <summary>
    /// Non-null once StartWatch has run, which makes any later StartWatch call return early.
    /// </summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// Set when a close has been scheduled for the current hold, so later ticks don't stack a
    /// second notice. It is cleared when the session is gone or the hold is no longer true.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// Deserialized with the web JSON defaults in SendAsync, so camelCase server properties map
    /// onto these members.
    /// </summary>
    public sealed record HoldState(
        bool Holding, long Generation, string ChangedBy, string ChangedAtUtc, string? MinimumClientReason = null);

    /// <summary>直近の自動確認で見えた止めの状態（null は未確認）。プロジェクト管理の開閉の判定に使う。</summary>
    public static bool? LastHolding { get; set; }

    /// <summary>社員の PC で閉じるまでの 60 秒（差し替え可）。</summary>
    public static TimeSpan CloseDelay { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>自動確認の間隔（1 分）。</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>社員の PC にだけ効く＝管理者の PC はプロジェクト管理を止めない。プロジェクト管理の入口の判定。</summary>
    public static bool BlocksOpen(string appId, bool isAdmin, bool? holding)
        => appId == "brilevio.progressboard" && !isAdmin && holding == true;

    /// <summary>止めが出ている時にプロジェクト管理を閉じるか＝開いていれば一回だけ閉じる（社員の PC にだけ）。</summary>
    public static bool ShouldWarnAndClose(bool? holding, bool pmOpen, bool isAdmin, bool alreadyWarned)
        => holding == true && pmOpen && !isAdmin && !alreadyWarned;

    /// <summary>いつ閉じるか（サーバーの決めた時刻・UTC）。ブリッジから読んだ状態に入る。</summary>
    public static DateTime? CloseAtUtc { get; set; }

    /// <summary>ブリッジから読んだ状態から止めの状態（LastHolding と閉じる時刻）を読む。</summary>
    public static void ReadFrom(JsonElement root)
    {
        // Only a JSON true or false counts. A missing property, null or any other kind leaves the
        // state unknown, and BlocksOpen and ShouldCutNas treat unknown as not holding.
        LastHolding = root.TryGetProperty("updateHold", out var h)
            && h.ValueKind is JsonValueKind.True or JsonValueKind.False ? h.GetBoolean() : null;
        // RoundtripKind keeps a trailing Z or offset. A string with neither parses as Unspecified,
        // and ToUniversalTime then reads it as local time.
        CloseAtUtc = root.TryGetProperty("updateHoldCloseAtUtc", out var c)
            && c.ValueKind == JsonValueKind.String && DateTime.TryParse(c.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;
    }

    /// <summary>閉じるまでの残りの下限（5 秒）。</summary>
    public static readonly TimeSpan MinimumNotice = TimeSpan.FromSeconds(5);

    /// <summary>閉じる時刻から残りを出す＝なければ CloseDelay・下は MinimumNotice・上は CloseDelay で打ち切る。</summary>
    public static TimeSpan RemainingFor(DateTime? closeAtUtc, DateTime nowUtc)
        => closeAtUtc is not { } until ? CloseDelay : (until - nowUtc) switch
        {
            var r when r < MinimumNotice => MinimumNotice,
            var r when r > CloseDelay => CloseDelay,
            var r => r,
        };

    /// <summary>残りの秒数を文の中に入れた知らせ。</summary>
    public static string ClosingTextFor(int seconds)
        => $"アップデートのため、プロジェクト管理を閉じます。入力中の物は保存してください。（{seconds} 秒後に閉じます。［OK］を押すと今すぐ閉じます）";

    /// <summary>止めを送る（空の体で送る・戻りは現在の状態・読めなければ null）。</summary>
    public static Task<HoldState?> SendAsync(HttpClient http, string path, CancellationToken cancel)
        => SendAsync(http, path, new { }, cancel);

    /// <summary>{ keepMinimum: true } の体。</summary>
    public static readonly object KeepMinimumBody = new { keepMinimum = true };

    /// <summary>path が null なら状態を取りに行き、それ以外は body を JSON 体にして送る。</summary>
    public static async Task<HoldState?> SendAsync(HttpClient http, string path, object body, CancellationToken cancel)
    {
        // Only network, cancellation or timeout, invalid-state and JSON errors are swallowed as
        // null. Any other exception reaches the caller.
        try
        {
            // The two-argument overload posts an empty object, so a stop or complete request sends
            // the body {}.
            using var response = path == null
                ? await http.GetAsync(HoldPath, cancel)
                : await http.PostAsJsonAsync(path, body, cancel);
            // An HTTP error and an unreadable body both come back as null, so callers cannot tell
            // them apart.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // A body of JSON null also yields null here.
            return await response.Content.ReadFromJsonAsync<HoldState>(new JsonSerializerOptions(JsonSerializerDefaults.Web), cancel);
        }
        catch (Exception error) when (
            error is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>自分では開けないことの知らせ（プロジェクト管理を開こうとした時だけ出す・社名は出さない）。</summary>
    public static void ShowBlocked(Window? owner, string caption)
    {
        // An owner that isn't visible is dropped, so the notice appears without an owner rather
        // than being tied to a hidden window.
        var dialog = new BrilevioDialog.Request(owner?.IsVisible == true ? owner : null, BlockedText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        // When the dialog answer hook is set, the request goes to the hook and no window is built.
        if (BrilevioDialog.Answer is { } answer)
        {
            answer(dialog);
            return;
        }
        var window = BrilevioDialog.Build(dialog);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Topmost and taskbar entry keep the notice findable even when it has no owner. Show is
        // non-modal, so the caller isn't blocked.
        window.Topmost = true;
        window.ShowInTaskbar = true;
        window.Show();
        try
        {
            // A failed activation is ignored. The notice is already shown.
            window.Activate();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>プロジェクト管理を開いていない時に NAS を切るか。止めが出ている時だけ。</summary>
    public static bool ShouldCutNas(bool? holding, bool pmOpen)
        => holding == true && !pmOpen;

    /// <summary>止めの自動確認を始める（一分ごと・社員の PC だけ）。止めが出たら、開いていなければ NAS を切り、開いていたら知らせてから閉じる。</summary>
    public static void StartWatch(Dispatcher dispatcher, bool isAdmin, Func<bool> pmOpen, Action revokePm, Func<Window?> owner)
    {
        // Admin PCs never watch, and a second call keeps the first timer.
        if (isAdmin || timer != null)
        {
            return;
        }
        // Ticks run on the given dispatcher's thread. The first check comes one PollInterval after
        // start, not immediately, and PollInterval is read only here.
        timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = PollInterval };
        timer.Tick += async (_, _) =>
        {
            var handle = ServerHttp.CurrentHandle();
            // With no session, the state goes back to unknown and warned is re-armed, so a later
            // session can be warned again.
            if (handle == null)
            {
                LastHolding = null;
                warned = false;
                return;
            }
            try
            {
                // A short-lived 5-second client is used for each tick. The tick then acts on
                // whatever LastHolding holds after the check.
                using var http = ServerHttp.Create(TimeSpan.FromSeconds(5));
                await SessionGate.CheckAsync(http, handle, CancellationToken.None);
            }
            catch (InvalidOperationException)
            {
                // A failed check makes the state unknown but leaves warned as it was.
                LastHolding = null;
                return;
            }
            // False or unknown re-arms the warning, so a hold that returns later warns again.
            if (LastHolding != true)
            {
                warned = false;
                return;
            }
            // pmOpen is read fresh for each decision. This call is made on every tick while the
            // hold lasts and the app is closed.
            if (ShouldCutNas(LastHolding, pmOpen()))
            {
                StopNasCut.RunOnce(isAdmin, CompanyFolderGate.CurrentFolder());
            }
            if (!ShouldWarnAndClose(LastHolding, pmOpen(), isAdmin, warned))
            {
                return;
            }
            // Set before the notice is shown, so a later tick during the same hold sees the close
            // as already scheduled.
            warned = true;
            AppLog.Write("アップデートの停止：プロジェクト管理に知らせてから閉じる");
            WarnThenClose(dispatcher, revokePm, owner());
        };
        timer.Start();
    }

    /// <summary>
    /// Runs three paths to one revoke: the countdown expiring, OK through the answer hook, or the
    /// notice window closing. The local done flag makes revokePm run at most once whichever comes
    /// first.
    /// </summary>
    private static void WarnThenClose(Dispatcher dispatcher, Action revokePm, Window? owner)
    {
        var done = false;
        void closeNow()
        {
            if (done)
            {
                return; // 二度呼ばない（期限で閉じる時と OK で閉じる時）
            }
            done = true;
            AppLog.Write("アップデートの停止：プロジェクト管理の会期を取り消した");
            revokePm();
        }

        // RemainingFor clamps the server close time into the range from MinimumNotice to
        // CloseDelay. A close time 90 s away gives 60 s, 2 s away or already past gives 5 s, and
        // no close time gives 60 s.
        var initialRemaining = RemainingFor(CloseAtUtc, DateTime.UtcNow);
        var countdown = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = initialRemaining };
        // Handlers run in subscription order. This one stops the timer and revokes first, then the
        // later handler closes the window, whose Closed event reaches closeNow again and is
        // stopped by done.
        countdown.Tick += (_, _) =>
        {
            countdown.Stop();
            closeNow();
        };
        countdown.Start();
        var parentForDialog = owner?.IsVisible == true ? owner : null;
        // The shown seconds are rounded, so 59.6 s reads as 60.
        var dialog = new BrilevioDialog.Request(parentForDialog, ClosingTextFor((int)Math.Round(initialRemaining.TotalSeconds)), "アップデート", MessageBoxButton.OK, MessageBoxImage.Information);
        if (BrilevioDialog.Answer is { } answer)
        {
            // Through the hook, any answer other than OK leaves the countdown running, and the app
            // still closes when it fires.
            if (answer(dialog) == MessageBoxResult.OK)
            {
                countdown.Stop();
                closeNow();
            }
            return;
        }
        var window = BrilevioDialog.Build(dialog);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Topmost = true;
        window.ShowInTaskbar = true;
        // Closing the notice by any means (OK or the title-bar close) revokes at once instead of
        // waiting.
        window.Closed += (_, _) =>
        {
            countdown.Stop();
            closeNow();
        };
        // 期限が来たら窓も閉じる。
        countdown.Tick += (_, _) =>
        {
            if (window.IsVisible)
            {
                window.Close();
            }
        };
        // The notice is non-modal, so this method returns and the countdown can fire while it is
        // open.
        window.Show();
        try
        {
            window.Activate(); // 後ろでも前に出す
        }
        catch (InvalidOperationException)
        {
        }
        AppLog.Write($"アップデートの停止：知らせの小窓を出した（見えている={window.IsVisible}・持ち主={(parentForDialog == null ? "なし" : "あり")}）");
    }
}
