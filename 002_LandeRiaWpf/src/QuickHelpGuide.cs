using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>
/// 画面のボタンの役目（利用方法の窓で、使い方の本文の前に出す案内）。使い方（操作の手順）は QuickHelpText。
/// </summary>
public static class QuickHelpGuide
{
    /// <summary>1 画面分の案内：題、この画面ですること、ボタンとその役目の並び。</summary>
    public sealed record Guide(string Title, string Doing, IReadOnlyList<(string Button, string Does)> Buttons);

    /// <summary>閉じるボタンと見出しの青。</summary>
    public static Brush BlueBrush { get; } = Frozen(0x25, 0x63, 0xEB);

    /// <summary>案内の枠と区切りの線。</summary>
    public static Brush EdgeBrush { get; } = Frozen(0xD6, 0xDE, 0xE8);

    /// <summary>案内の窓の地。</summary>
    public static Brush PageBackground { get; } = Frozen(0xF3, 0xF7, 0xFB);

    /// <summary>
    /// 画面の鍵（QuickHelpText.ByScreen と同じ鍵）ごとの案内。案内の無い画面は、使い方の本文だけを出す。
    /// </summary>
    public static IReadOnlyDictionary<string, Guide> ByScreen { get; } = new Dictionary<string, Guide>(StringComparer.Ordinal);

    /// <summary>案内を窓に置く形に組む（heading が null なら案内の題を見出しにする）。</summary>
    public static UIElement Build(Guide guide, string? heading)
    {
        var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 10) };
        panel.Children.Add(new TextBlock
        {
            Text = heading ?? guide.Title,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = BlueBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(new TextBlock
        {
            Text = guide.Doing,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        var list = new StackPanel();
        foreach (var (button, does) in guide.Buttons)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var name = new TextBlock
            {
                Text = "［" + button + "］",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                MinWidth = 180,
                Margin = new Thickness(0, 0, 12, 0),
            };
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            row.Children.Add(new TextBlock { Text = does, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            list.Children.Add(row);
        }
        panel.Children.Add(new Border
        {
            BorderBrush = EdgeBrush,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 6),
            Child = list,
        });
        return panel;
    }

    /// <summary>案内を文にする（AI に渡す説明・文だけの利用方法に使う）。</summary>
    public static string AsText(Guide guide) =>
        string.Join("\n", new[] { guide.Title, guide.Doing }
            .Concat(guide.Buttons.Select(b => "・［" + b.Button + "］：" + b.Does)));

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
