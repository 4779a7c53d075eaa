/*
 * Makes a press of project management during an update hold wait in a small window and open the
 * app once the hold lifts. Start records a single current Wait and shows the window. TickAsync
 * then checks, in order, that the session handle hasn't changed, that MaxWait hasn't passed, and
 * what the server says. It is run by a DispatcherTimer every Interval, or called from outside when
 * UseTimer is false. A hold of false stops the wait and calls the open action. An unknown answer
 * or a timeout stops it with a message, and a user closing the window stops it silently. Every
 * outside dependency is a replaceable delegate.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

namespace LandeRia.Wpf;

/// <summary>
/// アップデートの待ち。止めが出ている間に押された時は、待っていることを小窓で見せ、
/// 止めが下りたら開く。人が窓を閉じた・会期が替わった・上限を過ぎた・サーバーに聞けない時は、
/// 自分では開かない。
/// </summary>
public static class UpdateHoldWait
{
    /// <summary>待っている間に見せる文。</summary>
    public const string WaitingText = "いま新しい版を取り込んでいます。終わると自動で開きます。";

    /// <summary>待ちが時間切れになった時の案内。</summary>
    public const string TimeoutText = "新しい版の取り込みに時間がかかっています。終わったら、もう一度［プロジェクト管理］を押してください。";

    /// <summary>サーバーに聞けない時の案内。</summary>
    public const string UnreachableText = "NWSサーバーにつながりません。少し待ってから、もう一度［プロジェクト管理］を押してください。";

    /// <summary>検証用に上限（分）を短くする環境変数。</summary>
    public const string TestVariable = "IXVOFEN_HOLDWAIT_TEST_MIN";

    /// <summary>待ちの上限の既定（15 分）。</summary>
    public static readonly TimeSpan MaxWaitDefault = TimeSpan.FromMinutes(15);

    /// <summary>上限（既定＝上の定数・環境変数で既定より短くできる）。</summary>
    public static TimeSpan MaxWait
    {
        // The environment value can only shorten the wait. For example "3" gives 3 minutes, while
        // "20", "0" or "abc" give the 15-minute default. The value is read on each access.
        get
        {
            if (int.TryParse(Env(TestVariable)?.Trim(), out var minutes)
                && minutes > 0 && TimeSpan.FromMinutes(minutes) < MaxWaitDefault)
            {
                return TimeSpan.FromMinutes(minutes);
            }
            return MaxWaitDefault;
        }
    }

    /// <summary>問い合わせの間隔（既定 5 秒・差し替え可）。</summary>
    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>環境変数（差し替え可）。</summary>
    public static Func<string, string?> Env { get; set; } = Environment.GetEnvironmentVariable;

    /// <summary>いまの時刻（UTC・差し替え可）。</summary>
    public static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>いまの会期の取っ手（差し替え可）。</summary>
    public static Func<string?> Handle { get; set; } = () => ServerHttp.CurrentHandle();

    /// <summary>問い合わせ（既定＝会期を確かめて止めの状態を UpdateHoldGate から読む・聞けなかった時は null）。</summary>
    public static Func<string, Task<bool?>> AskHolding { get; set; } = async handle =>
    {
        // The hold state is read from UpdateHoldGate.LastHolding only when the session check
        // returns "ok". That value can itself be null, which TickAsync treats as unreachable.
        // Exceptions other than InvalidOperationException propagate.
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(4));
            return await SessionGate.CheckAsync(http, handle, CancellationToken.None) == "ok"
                ? UpdateHoldGate.LastHolding
                : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    };

    /// <summary>待ちの小窓を開く（差し替え可）。</summary>
    public static Func<Window, string, Action, IView> OpenView { get; set; } = RealOpenView;

    /// <summary>案内窓（既定＝BrilevioDialog）。</summary>
    public static Action<Window?, string, string> Tell { get; set; } = (owner, text, caption) =>
        BrilevioDialog.Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>待っている間、タイマーで問い合わせを回すか（false なら TickAsync を外から呼ぶ）。</summary>
    public static bool UseTimer { get; set; } = true;

    /// <summary>
    /// One pending wait. Asking marks a server question in flight, so overlapping ticks don't ask
    /// twice.
    /// </summary>
    private sealed class Wait
    {
        public required IView View;
        public required string Handle;
        public required DateTime Started;
        public required Action Open;
        public required Window Owner;
        public required string Caption;
        public DispatcherTimer? Timer;
        public bool Asking;
    }

    public static void ResetForTest()
    {
        if (current is { } w)
        {
            Stop(w);
        }
        current = null;
    }

    public interface IView
    {
        void Front();
        void Close();
    }

    /// <summary>
    /// At most one wait exists. It is null when nothing is waiting.
    /// </summary>
    private static Wait? current;
    public static bool IsWaiting => current != null;

    /// <summary>待ちを始める（待っている間の押しは窓を前に出して終わる＝二つ目の窓を出さない）。会期がなければ始めない。</summary>
    public static bool Start(Window owner, string caption, Action open)
    {
        // A second press only brings the existing window forward and returns false.
        if (current is { } running)
        {
            running.View.Front();
            return false;
        }
        var handle = Handle();
        // With no or an empty session handle, no window opens and the caller gets false.
        if (handle == null || handle.Length <= 0)
        {
            return false;
        }
        // w is declared first so the close callback can capture it. A close that fires before w is
        // assigned, or after the wait was replaced, is ignored.
        Wait? w = null;
        var view = OpenView(owner, caption, () =>
        {
            // 人が閉じた＝待つのをやめる（自分では開かない）。
            if (w != null && ReferenceEquals(current, w))
            {
                AppLog.Write("アップデートの待ち：窓を閉じたので待つのをやめた");
                Stop(w);
            }
        });
        w = new Wait { View = view, Handle = handle, Started = Now(), Open = open, Owner = owner, Caption = caption };
        current = w;
        AppLog.Write($"アップデートの待ち：始めた（最長 {MaxWait.TotalMinutes:0} 分・{Interval.TotalSeconds:0} 秒ごと）");
        if (UseTimer)
        {
            // Without a current Application, no timer is made and nothing polls unless TickAsync
            // is called from outside.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                w.Timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = Interval };
                w.Timer.Tick += async (_, _) => await TickAsync();
                w.Timer.Start();
            }
        }
        return true;
    }

    /// <summary>一回だけの検査。true＝続いている・false＝おわった（開いた・やめた・会期が変わった）。</summary>
    public static async Task<bool> TickAsync()
    {
        // With no wait, the result is false. While a question is in flight, the result is true
        // without asking again.
        if (current is not { } w || w.Asking)
        {
            return current != null;
        }
        // A changed handle (logout or another company) ends the wait without opening.
        if (Handle() != w.Handle)
        {
            AppLog.Write("アップデートの待ち：会期が替わった（ログアウト・会社替え）ので待つのをやめた");
            Stop(w);
            return false;
        }
        // Started at t with the default limit, the first tick at or after t plus 15 minutes stops
        // the wait and shows TimeoutText.
        if (Now() - w.Started >= MaxWait)
        {
            AppLog.Write("アップデートの待ち：時間が過ぎたので待つのをやめた（自分では開かない）");
            Stop(w);
            Tell(w.Owner, TimeoutText, w.Caption);
            return false;
        }
        // The finally clears Asking even if AskHolding throws, and the exception then leaves
        // TickAsync.
        w.Asking = true;
        bool? holding;
        try
        {
            holding = await AskHolding(w.Handle);
        }
        finally
        {
            w.Asking = false;
        }
        // 聞いている間に待ちが終わった・替わった
        if (current is not { } latest || !ReferenceEquals(latest, w))
        {
            return false;
        }
        // Unknown means the server couldn't be asked, and the wait ends instead of retrying.
        if (holding == null)
        {
            AppLog.Write("アップデートの待ち：NWSサーバーに聞けないので待つのをやめた");
            Stop(w);
            Tell(w.Owner, UnreachableText, w.Caption);
            return false;
        }
        if (holding == true)
        {
            return true;
        }
        // 止めが下りた＝開く
        AppLog.Write("アップデートの待ち：止めが下りた＝起動の確かめを通して開く");
        // Stop runs before Open, so the wait is already gone while the open action runs.
        Stop(w);
        w.Open();
        return false;
    }

    /// <summary>
    /// A wait that is no longer current is ignored, so repeated or stale stops do nothing. current
    /// is cleared before the view is closed.
    /// </summary>
    private static void Stop(Wait w)
    {
        if (!ReferenceEquals(current, w))
        {
            return;
        }
        current = null;
        w.Timer?.Stop();
        try
        {
            w.View.Close();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>待ちの小窓（持ち主の上・タスクバーに出す）。</summary>
    private static IView RealOpenView(Window owner, string caption, Action closedByUser)
    {
        var dialog = new BrilevioDialog.Request(owner?.IsVisible == true ? owner : null, WaitingText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        var window = BrilevioDialog.Build(dialog);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Topmost = true;
        window.ShowInTaskbar = true;
        var view = new RealView(window);
        window.Closed += (_, _) =>
        {
            // 人が閉じた時だけ知らせる（こちらから閉じた時は知らせない）。
            if (!view.Closing)
            {
                closedByUser();
            }
        };
        window.Show();
        view.Front();
        return view;
    }

    private sealed class RealView : IView
    {
        private readonly BrilevioDialogWindow window;
        public bool Closing;

        public RealView(BrilevioDialogWindow w) => window = w;

        /// <summary>
        /// Activation failures are ignored, and the window simply stays where it is.
        /// </summary>
        public void Front()
        {
            try
            {
                window.Activate();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Close()
        {
            Closing = true;
            if (window.IsVisible)
            {
                window.Close();
            }
        }
    }
}
