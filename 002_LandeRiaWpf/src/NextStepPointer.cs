/*
 * Draws a red frame and a labelled callout over one element per window as an adorner, leaving the
 * target's own children untouched. Point records the target and its mark in a static per-window
 * table, and Clear removes both the record and the adorner. Each new Point on a window first
 * clears that window's previous mark. A mark clears itself when its target is clicked, but only
 * while it is still the window's current mark. Mark places its callout using the target's position
 * inside the adorner layer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>
/// 次の操作を<strong>視線と手を誘導して</strong>示す赤枠ポインタ。
///
/// 画面を開いたのにテキストを読まない人は一定いる。文章で書いた案内には絶対に
/// 届かないので、操作対象要素に赤枠と吹き出しで<b>「ここを押してください」</b>と示す。
///
/// Adorner 方式にしたのは、対象の子要素を触らずに済むからである。
///
/// 解除経路は 2 本:
/// 対象を押せば消える / 画面を開くたびに自動で消える
/// </summary>
public static class NextStepPointer
{
    public const string DefaultText = "ここを押してください";

    /// <summary>
    /// Frozen so this one read-only brush can be shared by every mark's frame and callout.
    /// </summary>
    private static readonly Brush Red = Frozen();

    private static Brush Frozen()
    {
        var b = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Holds at most one entry per window. The stored Mark lets Clear find the adorner to remove,
    /// and lets click handlers check whether their own mark is still current.
    /// </summary>
    private static readonly Dictionary<Window, (FrameworkElement Target, Mark Mark)> shown = new();

    /// <summary>
    /// その画面で今いま指差している要素。誰も指差していなければ null。
    /// </summary>
    public static FrameworkElement? PointedIn(Window w)
    {
        return shown.TryGetValue(w, out var s) ? s.Target : null;
    }

    /// <summary>その画面の指差しに出ている文言（文言差し替えの検証用）。</summary>
    public static string? TextIn(Window w)
    {
        return shown.TryGetValue(w, out var s) ? s.Mark.Text : null;
    }

    /// <summary>
    /// 画面を開くたびに呼ぶ。前の案内が残っていたら消す
    /// （次にやることが変わっているのに古い赤枠が残ると、かえって混乱する）。
    /// </summary>
    public static void Point(FrameworkElement target, string text = DefaultText)
    {
        var w = Window.GetWindow(target);
        if (w is null) return;

        // Clearing runs before the adorner layer lookup, so a call that then returns early still
        // leaves the window with no pointer.
        Clear(w);
        target.BringIntoView();

        var layer = AdornerLayer.GetAdornerLayer(target);
        if (layer is null) return;

        var mark = new Mark(target, text);
        layer.Add(mark);
        shown[w] = (target, mark);

        // 解除経路 1: 対象を押したら消える。
        // ボタンは「クリック」で、それ以外はマウスで押した時に消す。
        if (target is System.Windows.Controls.Primitives.ButtonBase button)
        {
            // Handlers are never detached, so a target pointed at again gains another handler;
            // later clicks only run Clear while this handler's own mark is still the window's entry.
            button.Click += (_, _) => { if (shown.TryGetValue(w, out var s) && s.Mark == mark) Clear(w); };
        }
        else
        {
            // フォーカスが当たっただけでは消さない。クリックした時に初めて消える。
            target.PreviewMouseDown += (_, _) => { if (shown.TryGetValue(w, out var s) && s.Mark == mark) Clear(w); };
        }

        // 画面を閉じたら記録を捨てる。
        w.Closed += (_, _) => shown.Remove(w);
    }

    public static void Clear(Window w)
    {
        if (!shown.Remove(w, out var s)) return;
        try
        {
            // The layer is looked up again from the target at removal time; if none is found, only
            // the record is dropped.
            AdornerLayer.GetAdornerLayer(s.Target)?.Remove(s.Mark);
        }
        catch (InvalidOperationException)
        {
            // 対象がレイアウトから外れていた場合は何もしない。
        }
    }

    /// <summary>
    /// 対象を囲む赤枠と、脇に置く吹き出し。
    ///
    /// IsHitTestVisible=false にしてクリックを透過させ、対象を触りたい人を邪魔しない。
    /// </summary>
    private sealed class Mark : Adorner
    {
        private readonly VisualCollection children;
        private readonly Border frame;
        private readonly Border callout;

        /// <summary>画面に出た吹き出しの文言（差し替え・受け入れテストの検証用）。</summary>
        public string Text { get; }

        public Mark(UIElement target, string text) : base(target)
        {
            Text = text;
            // With hit testing off, clicks pass through to the target underneath and reach the
            // handlers registered in Point.
            IsHitTestVisible = false;

            frame = new Border
            {
                BorderBrush = Red,
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(6),
            };
            callout = new Border
            {
                Background = Red,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                },
            };

            // 読み上げには吹き出しの文言そのものを出す。
            AutomationProperties.SetAutomationId(callout, "NEXT-STEP-POINTER");
            AutomationProperties.SetName(callout, text);

            children = new VisualCollection(this) { frame, callout };
        }

        /// <summary>
        /// Gives 0 while children is still unassigned, so reading the count before the constructor
        /// builds the collection does not throw.
        /// </summary>
        protected override int VisualChildrenCount => children?.Count ?? 0;
        protected override Visual GetVisualChild(int index) => children[index];

        protected override Size MeasureOverride(Size constraint)
        {
            frame.Measure(constraint);
            // Measuring with unlimited space gives the callout its natural unwrapped size, which
            // ArrangeOverride reads back as DesiredSize.
            callout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Adorner 自身は対象と同じ位置・大きさで置かれるので、実寸を返すだけでよい。
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The frame extends 6 px past each side of the target: a 100×30 target gets a 112×42
            // frame at (-6, -6).
            var targetSize = AdornedElement.RenderSize;

            // 枠は対象の外側に少し広げて置く。
            frame.Arrange(new Rect(-6, -6, targetSize.Width + 12, targetSize.Height + 12));

            // The right-side test checks, in layer coordinates, where the callout's right edge
            // would land, with an 8 px margin. A target at x 500, 100 wide, with a 120-wide
            // callout ends at 500+100+12+120 = 732, which fits an 800-wide layer (under 792).
            var s = callout.DesiredSize;

            // 対象の脇に置く。右脇の吹き出しの右端が窓の内に収まれば右脇、無ければ上に出す。
            bool rightSide = AdornedElement is FrameworkElement host2
                             && VisualTreeHelper.GetParent(this) is AdornerLayer layer2
                             && host2.TranslatePoint(
                                    new Point(targetSize.Width + 12 + s.Width, 0),
                                    layer2).X < layer2.ActualWidth - 8;

            // 上に出す時、吹き出しが窓の右端から溢れ、対象の右端に揃えれば
            // 左端も窓の内に収まるなら、右端揃えにずらす。
            var dx = 0.0;
            // Runs only for the above placement. A target at x 700, 80 wide, with a 120-wide
            // callout in an 800-wide layer fails the right-side test (912). It overflows when
            // left-aligned (820 > 792) and fits when right-aligned (660 ≥ 0), so dx = -40 lines
            // its right edge up with the target's.
            if (!rightSide
                && AdornedElement is FrameworkElement host3
                && VisualTreeHelper.GetParent(this) is AdornerLayer layer3)
            {
                bool rightOverflow = host3.TranslatePoint(
                                         new Point(s.Width, 0), layer3).X
                                     > layer3.ActualWidth - 8;
                bool leftFits = host3.TranslatePoint(
                                    new Point(targetSize.Width - s.Width, 0), layer3).X >= 0;
                if (rightOverflow && leftFits)
                    dx = targetSize.Width - s.Width;
            }
            // A right-side callout sits 12 px after the target and is centred vertically: (30 −
            // 20) / 2 = 5 for a 20-high callout beside a 30-high target. Above, it sits 10 px over
            // the target's top. If the host is not a FrameworkElement or the parent is not an
            // AdornerLayer, it goes above, left-aligned.
            callout.Arrange(rightSide
                ? new Rect(targetSize.Width + 12,
                           (targetSize.Height - s.Height) / 2,
                           s.Width, s.Height)
                : new Rect(dx, -s.Height - 10, s.Width, s.Height));
            return finalSize;
        }
    }
}
