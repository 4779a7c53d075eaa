using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AltaRo.Wpf;

namespace LandeRia.Wpf;

/// <summary>
/// Branded dialog (generic sibling of <see cref="AltaRo.Wpf.ConfirmDialog"/>) —
/// replaces the WPF <c>MessageBox</c>. White surface, logo in the title bar.
/// Yes/No buttons are “はい/いいえ” by design.
/// </summary>
public static class BrilevioDialog
{
    /// <summary>The logo image as a pack URI.</summary>
    public const string LogoUri = "pack://application:,,,/LandeRia.Wpf;component/Assets/ixvofen-logo-bar-2x.png";

    /// <summary>Loads the logo; null when the pack resource cannot be loaded.</summary>
    public static BitmapImage? Logo()
    {
        try { _ = PackUriHelper.UriSchemePack; return new BitmapImage(new Uri(LogoUri)); }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException)
        { return null; }
    }

    /// <summary>Test seam: when set, <see cref="Show(Window?, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
    /// returns its answer instead of showing a window. null → present the window.</summary>
    public static Func<Request, MessageBoxResult>? Answer { get; set; }

    /// <summary>MessageBox.Show compatible overload sets.</summary>
    public static MessageBoxResult Show(string text)
        => Show(null, text, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption)
        => Show(null, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons)
        => Show(null, text, caption, buttons, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        => Show(null, text, caption, buttons, image, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image,
        MessageBoxResult defaultResult)
        => Show(null, text, caption, buttons, image, defaultResult);

    public static MessageBoxResult Show(Window? owner, string text, string caption = "IXVOFEN",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // A null text becomes empty and a blank caption falls back to IXVOFEN, so both the test
        // seam and the window always see filled-in values.
        var request = new Request(owner, text ?? "",
            string.IsNullOrWhiteSpace(caption) ? "IXVOFEN" : caption, buttons, image, defaultResult);
        // Reading the property once means a concurrent reset to null cannot slip in between the
        // null check and the call.
        var answerFn = Answer;
        // When a test answer is set, no window is built or shown and its result is returned as is.
        if (answerFn != null) return answerFn(request);

        // Placement is decided here, not in Build, because it depends on whether the owner is
        // visible at show time.
        var w = Build(request);
        // Owned + CenterOwner when the owner is visible, otherwise CenterScreen +
        // topmost, then an explicit raise before showing modally.
        if (owner != null && owner.IsVisible)
        {
            // An owner that is hidden is ignored: centering on it would place the dialog relative
            // to a window the user cannot see.
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost stands in for the missing owner so the unowned dialog does not open behind
            // other windows.
            w.Topmost = true;
        }
        ConfirmDialog.BringToFront(w);
        w.ShowDialog();
        // Result holds the close result unless a button click overwrote it before closing.
        return w.Result;
    }

    /// <summary>Buttons of a modality — はい/いいえ (Yes/No), not “はい/いえ”.</summary>
    public static IReadOnlyList<(MessageBoxResult Result, string Label)> ButtonsOf(MessageBoxButton buttons)
        => buttons switch
        {
            MessageBoxButton.YesNo => new[] { (MessageBoxResult.Yes, "はい"), (MessageBoxResult.No, "いいえ") },
            MessageBoxButton.YesNoCancel => new[]
                { (MessageBoxResult.Yes, "はい"), (MessageBoxResult.No, "いいえ"), (MessageBoxResult.Cancel, "キャンセル") },
            MessageBoxButton.OKCancel => new[] { (MessageBoxResult.OK, "OK"), (MessageBoxResult.Cancel, "キャンセル") },
            _ => new[] { (MessageBoxResult.OK, "OK") },
        };

    /// <summary>The close result of the window's × box / Escape — the modality's
    /// natural cancel (Cancel/No), otherwise OK.</summary>
    public static MessageBoxResult CloseResultOf(MessageBoxButton buttons)
        => buttons switch
        {
            MessageBoxButton.YesNoCancel or MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => MessageBoxResult.OK,
        };

    /// <summary>The default (focused, Enter) button — the wanted result when the
    /// modality has it, otherwise the first button.</summary>
    public static MessageBoxResult DefaultOf(MessageBoxButton buttons, MessageBoxResult wanted)
        => ButtonsOf(buttons).Any(b => b.Result == wanted) ? wanted : ButtonsOf(buttons)[0].Result;

    /// <summary>Accent of the icon-kind strip: error #C62828, question/warning
    /// #E67E00, otherwise the brand #1E63B4.</summary>
    public static Brush AccentOf(MessageBoxImage image)
        => image switch
        {
            MessageBoxImage.Error => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
            MessageBoxImage.Question or MessageBoxImage.Warning => new SolidColorBrush(Color.FromRgb(0xE6, 0x7E, 0x00)),
            _ => new SolidColorBrush(Color.FromRgb(0x1E, 0x63, 0xB4)),
        };

    /// <summary>Window construction split out of <see cref="Show(Window?, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>.</summary>
    public static BrilevioDialogWindow Build(Request r)
    {
        // The window starts with the close result, so closing by the × box or Escape returns
        // Cancel, No or OK according to the modality.
        var w = new BrilevioDialogWindow(CloseResultOf(r.Buttons))
        {
            Title = r.Caption,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            MinWidth = 360, MaxWidth = 560,
            // A taskbar entry only when unowned.
            ShowInTaskbar = r.Owner == null,
            Background = Brushes.White                          // white surface is fixed
        };
        var root = new DockPanel { Margin = new Thickness(20, 14, 20, 16), LastChildFill = true };

        // Title bar composite: [logo] [caption] — leading logo + caption next to it.
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var logo = new Image
        {
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "IXVOFEN-LOGO"
        };
        // The logo is drawn at 22 px from a double-resolution bitmap, so high-quality scaling
        // keeps the downscale smooth.
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);   // 2x source
        // Logo() may return null; the image is then left empty and the caption still shows.
        logo.Source = Logo();
        AutomationProperties.SetAutomationId(logo, "DIALOG-LOGO");
        title.Children.Add(logo);
        var heading = new TextBlock
        {
            Text = r.Caption, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        AutomationProperties.SetAutomationId(heading, "DIALOG-TITLE");
        title.Children.Add(heading);
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        // Buttons, right aligned — the modality's own labels.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // A default result the modality lacks falls back to its first button, e.g. Cancel asked
        // with YesNo gives Yes.
        var def = DefaultOf(r.Buttons, r.Default);

        foreach (var (result, label) in ButtonsOf(r.Buttons))
        {
            // Exactly one button is the default, so Enter always maps to a single result.
            var b = new Button { Content = label, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = result == def };
            // Primary style for the default button, the plain style for the rest.
            b.SetResourceReference(FrameworkElement.StyleProperty, result == def ? "BrilevioButtonPrimary" : "BrilevioButton");
            // Automation ids follow the result name, e.g. DIALOG-YES, DIALOG-CANCEL.
            AutomationProperties.SetAutomationId(b, $"DIALOG-{result.ToString().ToUpperInvariant()}");
            // Each lambda captures its own loop variable result, so every button returns its own
            // value.
            b.Click += (_, _) => { w.Result = result; w.Close(); };
            buttons.Children.Add(b);
            // Focus is deferred to Loaded because a button cannot take keyboard focus before the
            // window is shown.
            if (result == def) w.Loaded += (_, _) => b.Focus();     // the default button gets focus
        }
        // The button row is docked before the message is added so that the last child, the
        // message, fills what is left.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        // Message line — the icon strip is a LEFT border of the message area only.
        var accent = new Border { BorderBrush = AccentOf(r.Image), BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(12, 2, 0, 2) };
        // MaxWidth 480 plus the 4 px border, 12 px padding and 40 px root margins stays inside the
        // window's 560 maximum, so long text wraps instead of being clipped.
        var msg = new TextBlock { Text = r.Text, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22, MaxWidth = 480 };
        AutomationProperties.SetAutomationId(msg, "DIALOG-TEXT");
        accent.Child = msg;
        root.Children.Add(accent);

        w.Content = root;
        return w;
    }

    /// <summary>One Show() request, carried into the window creation (test seam).</summary>
    public sealed record Request(Window? Owner, string Text, string Caption, MessageBoxButton Buttons,
        MessageBoxImage Image, MessageBoxResult Default = MessageBoxResult.None);
}
