using System;
using AltaRo;
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>窓の見た目をそろえる。色は A01Theme.xaml の値に置く。</summary>
public static class Theme
{
    /// <summary>起動時に一度だけ、A01Theme をアプリの資源に取り込む。どの窓もそこから色と形を引く。</summary>
    public static void Install(Application app) =>
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/LandeRia.Wpf;component/A01Theme.xaml", UriKind.Relative),
        });

    public static void Apply(Window window)
    {
        // This is a resource reference, so the background follows PageBg as found from this
        // window (the application's resources, merged once by Install).
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PageBg");
    }

    /// <summary>
    /// The style key resolves through the application's resources, where Install merged the theme.
    /// </summary>
    public static void Primary(Button button) =>
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "BrilevioButtonPrimary");

    public static void Normal(Button button) =>
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "BrilevioButton");
}
