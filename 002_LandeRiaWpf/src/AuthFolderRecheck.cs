/*
 * Checks whether the folder that holds login data has changed since this process started and, if
 * so, restarts the same executable with the same arguments. StartedWith holds the folder seen at
 * start. ReopenNeeded compares it with Current() through Moved, which normalizes both paths and
 * compares them without regard to case. ReopenNow first shows the saved-folder notice and then
 * calls Relaunch. It shuts this application down only when a new process started; otherwise it
 * shows the failure message and keeps running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// ログイン後にデータを保管するフォルダが変わったかを確かめ、変わっていれば同じ引数で開き直す。
/// いま開いているフォルダの覚えは StartedWith。
/// </summary>
public static class AuthFolderRecheck
{
    /// <summary>開き直しの確認文言。</summary>
    public const string ReopenMessage = "IXVOFEN のデータを保管する場所が変わったため、IXVOFEN を開き直します。\n\nもう一度ログインしてから、使うアプリのボタンを押してください。";

    // 設定画面で新しい場所を保存したあと、開き直す前に見せる文言。
    public const string SavedReopenMessage = "IXVOFEN のデータを保管する場所を保存しました。新しい場所で使うため、IXVOFEN を開き直します。\n\nもう一度ログインしてください。";
    public const string RelaunchFailedMessage = "IXVOFEN を開き直せませんでした。IXVOFEN を閉じて、デスクトップの「IXVOFEN」から開き直してください。";

    /// <summary>いま開いているフォルダ。null はまだ覚えていない。</summary>
    public static string? StartedWith { get; set; }

    /// <summary>フォルダ変更ダイアログを閉じたあと、行先が変わっていれば開き直しを促す。</summary>
    public static bool ReopenNeeded()
    {
        // No reopen is requested until StartedWith has been set. When Current() returns null
        // because the folder could not be read, Moved treats it as blank and reports no move.
        var before = StartedWith;
        return before is not null && Moved(before, Current(), false);
    }

    /// <summary>設定画面で新しい場所を保存したあとに呼ぶ。知らせてから同じ引数で開き直し、自分は終了する。
    /// 開き直せなければその旨を知らせる。</summary>
    public static void ReopenNow(Window? owner)
    {
        if (owner is not null)
        {
            BrilevioDialog.Show(owner, SavedReopenMessage, "IXVOFEN 設定", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            BrilevioDialog.Show(SavedReopenMessage, "IXVOFEN 設定", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // The first command-line element is the executable itself, so it is skipped and only the
        // real arguments are passed on.
        if (Relaunch(Environment.GetCommandLineArgs().Skip(1).ToArray()))
        {
            // Shutdown runs only after a process object came back, so a failed relaunch leaves
            // this instance open.
            System.Windows.Application.Current?.Shutdown();
        }
        else
        {
            BrilevioDialog.Show(RelaunchFailedMessage, "IXVOFEN 設定", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>見直したフォルダの行先が起動したときから変わったか。
    /// fixture 下と、いまの行先が空のときは常に false。</summary>
    public static bool Moved(string startedWith, string now, bool fixture) =>
        !fixture && !string.IsNullOrWhiteSpace(now) &&
        !string.Equals(Normalize(startedWith), Normalize(now), StringComparison.OrdinalIgnoreCase);

    /// <summary>表記の形が違っても同じ場所を比べられるよう覚える前に整える。</summary>
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

    /// <summary>いま選んでいるフォルダ (行先表記) 。読めないときは null。</summary>
    public static string? Current()
    {
        // Only IO and access errors from reading the folder setting become null; any other
        // exception reaches the caller.
        try
        {
            return BrilevioPaths.AuthFolder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>同じ実行ファイル・同じ引数で起動し直す。</summary>
    public static bool Relaunch(string[] args)
    {
        try
        {
            // A missing process path throws InvalidOperationException, which the catch below turns
            // into false.
            var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("no-process-path"))
            {
                UseShellExecute = false,
            };
            foreach (var arg in args)
            {
                // ArgumentList passes each argument as its own element, so arguments containing
                // spaces or quotes arrive unchanged.
                start.ArgumentList.Add(arg);
            }

            // 新しい子へ前面を奪える権利を渡す。再起動先は shell が前面化してくれる保証がない。
            AllowSetForegroundWindow(-1);
            // True means only that a Process object was returned, not that the new instance
            // finished starting.
            return Process.Start(start) is not null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            AppLog.Error("開き直し", ex);
            return false;
        }
    }

    /// <summary>新しい起動へ前面を奪える権利を渡す。失敗しても値は使わない。</summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
