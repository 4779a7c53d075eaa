/*
 * Builds three pieces of a guidance panel: a large clickable card for the current step, a
 * non-interactive intro card, and a small two-line label block. All colours come from frozen
 * brushes created once and shared by every card. The step card's blue comes from NextHereGuide.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LandeRia.Wpf;

public static class NowCard
{
    /// <summary>
    /// Freezing makes each brush read-only, so one instance can be reused by every card this class
    /// builds.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br;
    }
    private static readonly Brush Label = Frozen(0xCF, 0xE0, 0xFF);
    private static readonly Brush Text = Frozen(0xE0, 0xEC, 0xFF);
    private static readonly Brush IntroBg = Frozen(0xEE, 0xF4, 0xFF);
    private static readonly Brush IntroLine = Frozen(0xBF, 0xD6, 0xF6);
    private static readonly Brush Gray = Frozen(0x6B, 0x72, 0x80);

    /// <summary>
    /// 「今やること」を大きく示すボタン型のカード。
    /// </summary>
    public static Button Build(string title, string text, bool compact = false)
    {
        // Three stacked lines: a fixed small label, the title and the body text. Title and body
        // wrap, and compact shrinks the title from 22 to 18.
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = "今やること",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Label,
        });
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = compact ? 18.0 : 22.0,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Text,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        // Compact also tightens the padding and drops the minimum height from 110 to 0, so the
        // card shrinks to fit its text.
        var background = new Border
        {
            Background = NextHereGuide.HereBlue,
            CornerRadius = new CornerRadius(10),
            Padding = compact ? new Thickness(16, 8, 16, 10) : new Thickness(20, 14, 20, 14),
            MinHeight = compact ? 0 : 110,
            Child = content,
        };

        // A template made only of a ContentPresenter drops the Button's default border and
        // background visuals. The blue Border becomes the whole visible surface, and the control
        // still raises Click.
        var t = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)),
        };
        var button = new Button
        {
            Name = "NowButton",
            Content = background,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            Template = t,
        };
        // The accessible name is the fixed label plus the title; the body text is not part of it.
        AutomationProperties.SetName(button, "今やること：" + title);
        return button;
    }

    /// <summary>何をするためのツールかを説明する、操作しない案内カード。</summary>
    public static Border Intro(string automationId)
    {
        // Unlike Build, all of its texts are fixed; only the automation id comes from the caller.
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = "はじめに",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = NextHereGuide.HereBlue,
        });
        content.Children.Add(new TextBlock
        {
            Text = "右上の「利用方法」を読んでください",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text = "読み終えると、ここに「今やること」が大きく出ます。",
            FontSize = 11,
            Foreground = Gray,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        // A plain Border with no input handling, so it shows guidance but does nothing when
        // clicked. Its 110 minimum height matches the non-compact step card.
        var card = new Border
        {
            Background = IntroBg,
            BorderBrush = IntroLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 16, 20, 16),
            MinHeight = 110,
            Child = content,
        };
        AutomationProperties.SetAutomationId(card, automationId);
        return card;
    }

    public static StackPanel SmallContent(string label, string sub)
    {
        // Left alignment keeps the panel at its content width instead of stretching across its
        // container. The bold label sits above a smaller gray subline, and both wrap.
        return new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = sub,
                    FontSize = 10,
                    Foreground = Gray,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
    }
}
