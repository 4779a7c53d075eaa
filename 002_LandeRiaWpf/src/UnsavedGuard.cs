/*
 * Hooks a window's Closing event so that closing with unsaved changes first asks the user, unless
 * checks are off globally or the window was marked confirmed.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace LandeRia.Wpf;

/// <summary>
/// 保存していない変更がある窓を閉じようとした時に、確かめる窓を出す。
/// </summary>
public static class UnsavedGuard
{
    /// <summary>確かめる窓の題。</summary>
    public const string Title = "保存していない変更";

    /// <summary>Attach 済みの窓なら true。</summary>
    public static bool IsAttached(Window w) => guarded.TryGetValue(w, out _);

    /// <summary>確かめずに閉じてよいと決まった窓に印をつける。</summary>
    public static void Confirmed(Window w) => confirmed.AddOrUpdate(w, new object());

    /// <summary>
    /// 失う変更があれば、閉じるのを止めて確かめる。
    /// dirty が false の時は確かめずに閉じる。
    /// </summary>
    public static void Attach(Window w, Func<bool> dirty)
    {
        // Attaching the same window twice adds a second Closing handler, though the guarded mark
        // stays single.
        guarded.AddOrUpdate(w, new object());
        w.Closing += (_, e) =>
        {
            object? done;
            // A close already cancelled by another handler is left alone, and dirty is only called
            // after these cheap checks.
            if (!Enabled || e.Cancel || confirmed.TryGetValue(w, out done)) return;
            if (!dirty()) return;
            // When the dialog returns false, the close is cancelled and the window stays open with
            // its changes.
            if (!ConfirmDialog.Show(w, Title, Lines, null, "保存しないで閉じる", "戻る", null))
                e.Cancel = true;
        };
    }

    /// <summary>false の時は確かめずに閉じる。</summary>
    public static bool Enabled { get; set; } = true;

    public static readonly IReadOnlyList<string> Lines =
        new[] { "保存していない変更があります。", "保存しないで閉じますか？（変えた所は元に戻ります）" };

    /// <summary>
    /// Weak tables let closed windows be collected, and a confirmed mark lasts as long as the
    /// window itself.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> confirmed = new();
    private static readonly ConditionalWeakTable<Window, object> guarded = new();
}
