/*
 * Guards two failure paths: finding the storage folder under a time limit, and exceptions the UI
 * dispatcher did not handle. ResolveFolder runs the resolver on the thread pool and returns null
 * on a timeout or a storage error. Any other error reaches the caller. OnDispatcherException,
 * hooked up by Attach, logs the exception and marks it handled. It shows a warning at most once
 * per DialogInterval, using lastShown under the gate lock. ResetDialogClock lets the next warning
 * appear at once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>会社の保存先（NAS）が見えない時の起動と、画面で取りこぼした例外を記録して止める。</summary>
public static class StartupGuard
{
    /// <summary>保存先に届かない時に出す案内。</summary>
    public const string NasUnreachableText =
        "会社の保存先（NAS）につながりません。社内のネットワークと NAS の電源を確かめて、もう一度開いてください。";

    /// <summary>それ以外の予期しない問題の時に出す案内。</summary>
    public const string UnexpectedText =
        "問題が起きました。記録を残しました。もう一度お試しください。";

    /// <summary>保存場所を決めるのを待つ時間の上限。</summary>
    public static TimeSpan FolderLimit { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>案内の小窓を続けて出さない間隔。</summary>
    public static TimeSpan DialogInterval { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// MinValue makes the very first exception always pass the interval check.
    /// </summary>
    static DateTime lastShown = DateTime.MinValue;
    static readonly object gate = new();

    /// <summary>保存場所を決める。時間内に終わらない時や保存先の例外の時は null を返す。</summary>
    public static string? ResolveFolder(Func<string> resolve, TimeSpan? limit = null)
    {
        // Running off the caller's thread lets the wait give up while the resolver is still busy.
        var task = Task.Run(resolve);
        try
        {
            // If the task faults within the limit, Wait throws an AggregateException, which the
            // catch below takes only for storage errors.
            if (!task.Wait(limit ?? FolderLimit))
            {
                // The abandoned task keeps running, and this continuation reads its Exception so
                // that a later fault is observed.
                _ = task.ContinueWith(t => t.Exception, TaskScheduler.Default);
                AppLog.Write($"起動：会社の保存先（NAS）の置き場を決めるのが {(limit ?? FolderLimit).TotalSeconds} 秒で終わらなかった");
                return null;
            }
            return task.Result;
        }
        catch (AggregateException ex) when (ex.InnerException is { } inner && IsStorageError(inner))
        {
            AppLog.Error("起動：会社の保存先（NAS）", ex.InnerException);
            return null;
        }
    }

    /// <summary>保存先が見えない時の例外（.NET の I/O・権限と SQLite）か。</summary>
    public static bool IsStorageError(Exception ex) =>
        ex is System.IO.IOException
        || ex is UnauthorizedAccessException
        || ex.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException";

    /// <summary>案内の小窓を次はすぐ出せるように戻す。</summary>
    public static void ResetDialogClock()
    {
        lock (gate) lastShown = DateTime.MinValue;
    }

    public static void Attach(Dispatcher dispatcher) =>
        dispatcher.UnhandledException += OnDispatcherException;

    /// <summary>画面で取りこぼした例外を記録し、間隔をあけて案内を出す。</summary>
    public static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("画面", e.Exception);
        e.Handled = true;   // 画面を塗りつけたままにしない
        bool show;
        lock (gate)
        {
            // With a 30 s interval and the last warning 10 s ago, nothing is shown. The check and
            // the update share one lock.
            show = DateTime.UtcNow - lastShown >= DialogInterval;
            if (show) lastShown = DateTime.UtcNow;
        }
        // If the warning cannot be shown, the failure is logged and swallowed, so the handler
        // itself never throws that error.
        if (show)
            try { BrilevioDialog.Show(IsStorageError(e.Exception) ? NasUnreachableText : UnexpectedText, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (InvalidOperationException ex) { AppLog.Error("画面：小窓を出せなかった", ex); }
    }
}
