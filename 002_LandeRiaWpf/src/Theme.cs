using System;
using AltaRo;
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>窓の見た目をそろえる。色は A01Theme.xaml の値に置く。</summary>
public static class Theme
{
    public static void Apply(Window window)
    {
        // Each call merges one more copy of the dictionary into this window's resources.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/LandeRia.Wpf;component/A01Theme.xaml", UriKind.Relative),
        });
        // This is a resource reference, so the background follows PageBg as found from this
        // window.
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PageBg");
    }

    /// <summary>
    /// The style key resolves through the window's resources, so it needs a window where Apply ran
    /// or app resources holding the key.
    /// </summary>
    public static void Primary(Button button) =>
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "BrilevioButtonPrimary");

    public static void Normal(Button button) =>
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "BrilevioButton");
}
