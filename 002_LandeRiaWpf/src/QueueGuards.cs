/*
 * Two small guards against running the same work twice. OneAtATime is a gate that takes one caller
 * at a time and then stays shut for a quiet period after Exit. SingleFlight hands back the running
 * task instead of starting another one.
 */
using System.Threading.Tasks;

namespace LandeRia.Wpf;

/// <summary>
/// 一度に一つだけ入れる扉。出たあとは決めた静かな時間が過ぎるまで次を入れない
/// </summary>
public sealed class OneAtATime
{
    TimeSpan quiet;
    readonly Func<DateTime> now;
    bool busy;
    DateTime quietUntil;

    public OneAtATime(TimeSpan quiet, Func<DateTime>? clock = null)
    {
        this.quiet = quiet;
        // The clock can be injected, so the quiet period can be checked without waiting in real
        // time.
        now = clock ?? (() => DateTime.UtcNow);
        quietUntil = DateTime.MinValue;
    }

    public bool Busy => busy;

    public bool CanEnterNow => !busy && now() >= quietUntil;

    public bool TryEnter()
    {
        if (busy || now() < quietUntil) return false;
        busy = true;
        return true;
    }

    public void Exit()
    {
        busy = false;
        // Example: with quiet of 2 s, Exit at time t makes TryEnter return false until t+2 s.
        quietUntil = now() + quiet;
    }
}

/// <summary>
/// 走っている作業があればそれを返し、無ければ新しく始める（同じ作業を重ねて走らせない）
/// </summary>
public sealed class SingleFlight
{
    Task? current;

    public bool Running
    {
        get
        {
            var c = current;
            return c is not null && !c.IsCompleted;
        }
    }

    public Task Run(Func<Task> work)
    {
        var c = current;
        // While a task runs, that task is returned even when a different work delegate is passed.
        // A finished or faulted task is replaced by a new one.
        if (c is not null && !c.IsCompleted) return c;
        current = work();
        return current;
    }
}
