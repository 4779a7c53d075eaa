using System.Windows;
using System.Windows.Input;

namespace LandeRia.Wpf;

/// <summary>
/// どの窓も Esc で閉じられるようにする（プロセスで 1 回だけ入れる）。窓が自分で Esc を扱った時
/// （PreviewKeyDown などで Handled にした時）は何もしない。
/// </summary>
public static class EscClose
{
    private static bool installed;

    /// <summary>窓の KeyDown に Esc の扱いを付ける。2 回目以降は何もしない。</summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent,
            new KeyEventHandler((sender, e) =>
            {
                if (e.Handled || e.Key != Key.Escape || sender is not Window w) return;
                e.Handled = true;
                w.Close();
            }));
    }
}
