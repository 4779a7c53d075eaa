/*
 * Picks which open WPF window should own a message box and shows the box over it. PickOwner takes
 * a snapshot of each window's visibility and active state, PickOwnerIndex chooses from that
 * snapshot, and Show restores and activates the chosen window before calling BrilevioDialog; with
 * no candidate the box is shown without an owner.
 */
using System.Windows;

namespace LandeRia.Wpf;

/// <summary>
/// 知らせの箱の所有者を、いま見えている窓から選んで出す（所有者の無い箱が前面の窓の後ろに隠れないように）
/// </summary>
public static class FrontDialog
{
    /// <summary>窓の並びから所有者を選ぶ。見えていて前面の窓を先に、無ければ最後の見えている窓、
    /// どちらも無い時は -1</summary>
    public static int PickOwnerIndex(IReadOnlyList<(bool visible, bool active)> windows)
    {
        // 見えていて前面の窓
        for (int i = 0; i < windows.Count; i++)
            if (windows[i].visible && windows[i].active) return i;
        // 無ければ最後の見えている窓
        for (int i = windows.Count - 1; i >= 0; i--)
            if (windows[i].visible) return i;
        // Example: [(false,false),(true,false),(true,false)] has no visible active window, so the
        // backward loop returns 2; an empty list returns -1.
        return -1;
    }

    /// <summary>出す知らせの所有者（見えている窓が無ければ null）</summary>
    public static Window? PickOwner()
    {
        var app = Application.Current;
        if (app is null) return null;
        // The windows are copied once so that the index PickOwnerIndex returns points at the same
        // window in wins.
        var wins = app.Windows.OfType<Window>().ToList();
        var views = new List<(bool visible, bool active)>();
        foreach (var w in wins) views.Add((w.IsVisible, w.IsActive));
        int i = PickOwnerIndex(views);
        return i >= 0 ? wins[i] : null;
    }

    /// <summary>
    /// 所有者の窓を元の大きさに戻して前へ出し、その上に知らせを出す。所有者が無い時は所有者なしで出す
    /// </summary>
    public static MessageBoxResult Show(string text, string caption = "IXVOFEN",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information)
    {
        var owner = PickOwner();
        if (owner is null) return BrilevioDialog.Show(text, caption, buttons, image);
        try
        {
            if (owner.WindowState == WindowState.Minimized)
                owner.WindowState = WindowState.Normal;   // 最小化の窓＝開き直して知らせを上へ出す
            owner.Activate();
        }
        catch (InvalidOperationException) { }   // 窓が閉じた等＝そのまま出す
        return BrilevioDialog.Show(owner, text, caption, buttons, image, MessageBoxResult.None);
    }
}
