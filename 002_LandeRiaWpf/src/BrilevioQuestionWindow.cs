/*
 * A WPF window for sending a question or bug report about one screen. The user can draw numbered
 * rectangles over a screenshot and write text for each rectangle. The window also lists questions
 * already sent, with any replies. Mouse handlers on an overlay canvas turn drags into marks, and
 * each mark gets a row with its own text box. SendAsync checks the body, locks the controls,
 * renders the marks into a PNG that is shrunk if needed, scales the marks by the same factor, and
 * sends everything under operationId. The window then clears the inputs and reloads the sent list.
 * operationId is replaced whenever the content changes, so a retry of unchanged content reuses the
 * same key.
 */
namespace LandeRia.Wpf;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AltaRo;

/// <summary>
/// 画面から開く「質問」窓。スクショを背に、困っているところを枠で囲み、内容を添えて当社へ送る。
/// 送った質問と当社の回答もここに出す。
/// </summary>
public sealed class BrilevioQuestionWindow : Window
{
    /// <summary>
    /// Shown when clientOf returns null at send time.
    /// </summary>
    public const string NotSentText = "送れませんでした。もう一度［送る］を押してください。";
    /// <summary>
    /// Called at every send and every reload of the sent list, so the client can differ between
    /// calls; a null result means nothing is sent or loaded.
    /// </summary>
    private readonly Func<QuestionClient?> clientOf;
    private readonly string screenId;
    private readonly string screenName;
    /// <summary>
    /// True when the constructor gets a non-empty firstBody. It skips draft restore and makes a
    /// successful send show ReportSentText instead of the client's text.
    /// </summary>
    private readonly bool reportMode;   // 本文を初めから入れて開いた時
    public const string ReportSentText = "当社に届きました。返事はこの窓の［送った質問］に出ます。";

    /// <summary>
    /// When null, Build adds no screenshot, mark list or attach checkbox, and Evidence returns
    /// null, so no marks are sent.
    /// </summary>
    private readonly BitmapSource? shot;
    private readonly Canvas marksLayer = new();           // 画面の上に被さるキャンバス（枠の描き先）
    private readonly StackPanel markList = new();         // 番号ごとの説明欄
    /// <summary>
    /// Each mark pairs its geometry, in canvas units, with its description box. The mark's own Text
    /// stays empty until SendAsync copies in the box text.
    /// </summary>
    private readonly List<(QuestionMark Mark, TextBox Box)> marks = new();
    private readonly TextBox bodyBox = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly RadioButton askRadio = new() { Content = "質問", IsChecked = true, Margin = new(0, 0, 16, 0) };
    private readonly RadioButton bugRadio = new() { Content = "不具合" };
    private readonly CheckBox attachBox = new() { Content = "画面の写真を付ける", IsChecked = true, Margin = new(0, 8, 0, 0) };
    private readonly TextBlock errorText = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button sendButton = new() { Content = "送る", MinWidth = 110, Padding = new(10, 6, 10, 6) };
    private readonly StackPanel sentList = new();
    /// <summary>
    /// First argument to client.SendAsync. It is replaced on every edit and after a successful
    /// send, so it stays the same when a failed send is retried without changes.
    /// </summary>
    private string operationId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Non-null only between mouse down and mouse up on marksLayer.
    /// </summary>
    private Point? dragStart;
    private Rectangle? dragRect;
    /// <summary>
    /// Only ever increases, so removed numbers are not reused. After marks ① to ③ and removing ②,
    /// the next mark is ④.
    /// </summary>
    private int nextNo = 1;

    // 送っている最中は閉じさせず、「送っています」と見せる。
    public const string UnsentText = "送っていない内容があります。閉じると消えます。閉じますか？";
    public const string SendingText = "送っています…";

    private readonly Button closeButton = new() { Content = "閉じる", MinWidth = 90, Margin = new(8, 0, 0, 0), Padding = new(10, 6, 10, 6) };
    /// <summary>
    /// Set only through Lock; it blocks closing and mark removal during a send.
    /// </summary>
    private bool sending;

    /// <summary>本文の上限字数。</summary>
    public const int MaxBody = 4000;
    /// <summary>
    /// Set when a mark is added or removed and cleared after a successful send. It makes HasUnsent
    /// true even when every mark's text is blank.
    /// </summary>
    private bool marksChanged;
    /// <summary>
    /// Once true, OnClosing no longer asks before closing.
    /// </summary>
    private bool closeConfirmed;
    public bool IsSending => sending;

    /// <summary>囲める枠の数の上限。</summary>
    public const int MaxMarks = 10;

    public const string TooManyMarksText = "枠は 10 個までです。";
    public const string BodyTooLongText = "内容は 4000 字までです。減らしてから送ってください。";
    private readonly TextBlock bodyCount = new() { FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 2, 0, 0) };

    /// <summary>
    /// Longest side of the sent image in pixels; larger screenshots are scaled down by
    /// EvidenceScale.
    /// </summary>
    public const int MaxEvidenceSide = 1920;
    /// <summary>
    /// Limit on the encoded PNG length, checked after Evidence builds it.
    /// </summary>
    public const int MaxEvidenceBytes = 9000000;
    public const string PhotoTooLargeText = "写真が大きすぎて送れません。［画面の写真を付ける］を外すと送れます。";

    /// <summary>
    /// Numbers 1 to 20 become the Unicode circled digits starting at U+2460 (1 gives ①, 20 gives
    /// ⑳). Higher numbers are plain decimal, so 21 gives "21".
    /// </summary>
    private static string Circled(int n) => n is >= 1 and <= 20 ? ((char)(0x2460 + n - 1)).ToString() : n.ToString();

    /// <summary>
    /// 黙って閉じると、置いた枠や書いた内容が無言で消える。
    /// 送っていない内容があれば注意を出し、それでも閉じるなら閉じる。
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Escape also goes through Close, so it is blocked here during a send too.
        if (sending) { e.Cancel = true; ShowSending(); return; }
        // A No answer cancels the close and leaves everything as it was.
        if (!closeConfirmed && HasUnsent)
        {
            if (BrilevioDialog.Show(this, UnsentText, "質問",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
            closeConfirmed = true;
        }
        base.OnClosing(e);
    }

    /// <summary>送信中であることを表示行に出す。</summary>
    private void ShowSending()
    {
        errorText.Text = SendingText;
        // A resource reference, so the colour follows the current theme resources.
        errorText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        errorText.Visibility = Visibility.Visible;
    }

    /// <summary>送信中だけ触らせない。</summary>
    private void Lock(bool on)
    {
        // Besides the buttons and body box, hit testing on the overlay is turned off so no new
        // rectangle can be started mid-send.
        sending = on;
        sendButton.IsEnabled = !on;
        closeButton.IsEnabled = !on;
        bodyBox.IsReadOnly = on;
        askRadio.IsEnabled = bugRadio.IsEnabled = attachBox.IsEnabled = !on;
        marksLayer.IsHitTestVisible = !on;
        // Walks each mark row in markList, making its description box read-only and disabling its
        // remove button.
        foreach (StackPanel row in markList.Children.OfType<StackPanel>())
            foreach (var child in row.Children)
            {
                if (child is TextBox tb) tb.IsReadOnly = on;
                else if (child is Button b) b.IsEnabled = !on;
            }
    }

    /// <summary>いま入力中のものがあるか。</summary>
    public bool HasUnsent => bodyBox.Text.Trim().Length > 0 || marksChanged ||
        marks.Any(m => m.Box.Text.Trim().Length > 0);

    private void RefreshCount()
    {
        var count = bodyBox.Text.Trim().Length;
        bodyCount.Text = $"いま {count}／{MaxBody} 字";
        // For example, 4001 trimmed characters show "いま 4001／4000 字" in the error colour and
        // disable sending. During a send the button is left to Lock.
        bodyCount.SetResourceReference(TextBlock.ForegroundProperty, count > MaxBody ? "NgInk" : "MutedInk");
        if (!sending) sendButton.IsEnabled = count <= MaxBody;
    }

    /// <summary>書きかけを下書きとして取り出す。</summary>
    public QuestionDraft.Draft? DraftOrNull()
    {
        // Set even when this returns null, so closing after this call never prompts.
        closeConfirmed = true;  // 下書きに残すので OnClosing の注意は出さない
        var body = bodyBox.Text.Trim();
        // Only the trimmed body, kind and screen id are kept; marks and their texts are not part
        // of the draft.
        if (body.Length == 0) return null;
        var owner = QuestionDraft.Owner();
        // No draft when QuestionDraft.Owner gives nothing.
        if (owner is null) return null;
        var (tenantId, userId) = owner.Value;
        return new QuestionDraft.Draft(
            screenId,
            bugRadio.IsChecked == true ? "不具合" : "質問",
            body,
            DateTime.UtcNow,
            tenantId,
            userId);
    }

    /// <summary>
    /// Uses a fixed client and no first body, so a saved draft may be restored.
    /// </summary>
    public BrilevioQuestionWindow(QuestionClient client, string screenId, string screenName, BitmapSource? shot)
        : this(() => client, screenId, screenName, shot, null)
    {
    }

    /// <summary>
    /// 送信先を送る直前に決める。
    /// </summary>
    public BrilevioQuestionWindow(Func<QuestionClient?> clientOf, string screenId, string screenName,
        BitmapSource? shot, string? firstBody = null)
    {
        this.clientOf = clientOf;
        this.screenId = screenId;
        this.screenName = screenName;
        this.shot = shot;
        Title = "質問";
        Width = 900;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PageBg");
        // Build attaches the body TextChanged handler, so setting the body text afterwards also
        // refreshes the character count.
        Content = Build();
        reportMode = !string.IsNullOrEmpty(firstBody);
        if (reportMode)
        {
            bodyBox.Text = firstBody;
            bugRadio.IsChecked = true;
        }
        else
        {
            // 下書きがあれば戻す。
            var draft = QuestionDraft.Take(screenId);
            if (draft is not null)
            {
                bodyBox.Text = draft.Body;
                if (draft.Category == "不具合") bugRadio.IsChecked = true;
                errorText.Text = "前に書きかけた内容を戻しました。";
                errorText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
                errorText.Visibility = Visibility.Visible;
            }
        }
        // Fills the sent list once the window is shown.
        Loaded += async (_, _) => await LoadSentAsync();
        // Escape closes through Close, so the sending and unsent checks in OnClosing still apply.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }

    private UIElement Build()
    {
        var panel = new StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "質問", FontSize = 20, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = $"「{screenName}」の画面について、分からないこと・困ったことを当社へ送ります。", TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 10) });

        if (shot is not null)
        {
            panel.Children.Add(new TextBlock { Text = "困っている所を、写真の上でなぞって囲んでください。", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 4) });
            var image = new System.Windows.Controls.Image { Source = shot, Stretch = System.Windows.Media.Stretch.None };
            // The canvas takes the screenshot's pixel size. Because the Viewbox scales image and
            // canvas together, GetPosition(marksLayer) gives positions in canvas units whatever
            // size is shown.
            marksLayer.Width = shot.PixelWidth;
            marksLayer.Height = shot.PixelHeight;
            marksLayer.Background = Brushes.Transparent; // マウスを受けるため。背景の無い Canvas はヒットしない
            var stack = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Cursor = Cursors.Cross };
            stack.Children.Add(image);
            stack.Children.Add(marksLayer);
            marksLayer.MouseLeftButtonDown += StartDrag;
            marksLayer.MouseMove += Drag;
            marksLayer.MouseLeftButtonUp += EndDrag;
            // DownOnly shrinks a large screenshot to fit a height of 440 but never enlarges a
            // small one.
            var viewbox = new Viewbox { Child = stack, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxHeight = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            panel.Children.Add(new Border { BorderThickness = new(1), BorderBrush = Brushes.Gray, Child = viewbox, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            panel.Children.Add(markList);
            panel.Children.Add(attachBox);
            // 写真を付けるかを変えたら、操作キーを新しくする。
            attachBox.Checked += (_, _) => operationId = Guid.NewGuid().ToString("N");
            attachBox.Unchecked += (_, _) => operationId = Guid.NewGuid().ToString("N");
        }

        var kind = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 12, 0, 4) };
        kind.Children.Add(new TextBlock { Text = "種類：", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        kind.Children.Add(askRadio);
        kind.Children.Add(bugRadio);
        panel.Children.Add(kind);

        panel.Children.Add(new TextBlock { Text = "内容（必須）", Margin = new(0, 4, 0, 4) });
        panel.Children.Add(bodyBox);
        panel.Children.Add(bodyCount);
        // 本文を変えたら操作キーを新しくし、字数を出し直す。
        bodyBox.TextChanged += (_, _) => { operationId = Guid.NewGuid().ToString("N"); RefreshCount(); };
        // Sets the counter and button state for the empty box before any text is entered.
        RefreshCount();
        panel.Children.Add(errorText);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
        sendButton.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButtonPrimary");
        sendButton.Click += async (_, _) => await SendAsync();
        closeButton.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
        closeButton.Click += (_, _) => Close();
        buttons.Children.Add(sendButton);
        buttons.Children.Add(closeButton);
        panel.Children.Add(buttons);

        panel.Children.Add(new TextBlock { Text = "送った質問", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new(0, 20, 0, 6) });
        panel.Children.Add(sentList);

        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void StartDrag(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(marksLayer);
        // The rectangle is on the canvas from the first press. Capturing the mouse keeps move and
        // up events arriving when the pointer leaves the canvas.
        dragRect = new Rectangle { Stroke = new SolidColorBrush(Colors[marks.Count % Colors.Length]), StrokeThickness = 3 };
        Canvas.SetLeft(dragRect, dragStart.Value.X);
        Canvas.SetTop(dragRect, dragStart.Value.Y);
        marksLayer.Children.Add(dragRect);
        marksLayer.CaptureMouse();
    }

    private void Drag(object sender, MouseEventArgs e)
    {
        // Ignores moves when no drag is in progress.
        if (dragStart is not { } start || dragRect is null) return;
        var now = e.GetPosition(marksLayer);
        // Keeps width and height positive when dragging up or left. For example, start (100,80)
        // and pointer (40,50) give left 40, top 50, width 60, height 30.
        Canvas.SetLeft(dragRect, Math.Min(start.X, now.X));
        Canvas.SetTop(dragRect, Math.Min(start.Y, now.Y));
        dragRect.Width = Math.Abs(now.X - start.X);
        dragRect.Height = Math.Abs(now.Y - start.Y);
    }

    private void EndDrag(object sender, MouseButtonEventArgs e)
    {
        // Released first so capture never outlives the drag, even on the early returns.
        marksLayer.ReleaseMouseCapture();
        if (dragStart is null || dragRect is null) return;
        var x = Canvas.GetLeft(dragRect);
        var y = Canvas.GetTop(dragRect);
        var w = dragRect.Width;
        var h = dragRect.Height;
        var rect = dragRect;
        dragStart = null;
        dragRect = null;
        // A click without movement leaves Width unset (NaN). Rectangles under 6 units on either
        // side are removed as accidental.
        if (double.IsNaN(w) || w < 6 || h < 6) { marksLayer.Children.Remove(rect); return; }
        // 上限を超えた枠は置かない。
        if (marks.Count >= MaxMarks) { marksLayer.Children.Remove(rect); BrilevioDialog.Show(this, TooManyMarksText, "質問"); return; }
        AddMark(x, y, w, h, rect);
    }

    private void AddMark(double x, double y, double w, double h, Rectangle rect)
    {
        // The colour comes from the number, so a mark keeps its colour after others are removed.
        var no = nextNo++;
        var brush = new SolidColorBrush(Colors[(no - 1) % Colors.Length]);
        var label = new TextBlock { Text = Circled(no), Foreground = Brushes.White, Background = brush, FontWeight = FontWeights.Bold, Padding = new(4, 0, 4, 0) };
        Canvas.SetLeft(label, x);
        // The label sits just above the rectangle, clamped to the top edge: y = 10 puts it at 0.
        Canvas.SetTop(label, Math.Max(0, y - 18));
        marksLayer.Children.Add(label);

        var box = new TextBox { MinWidth = 400, Margin = new(6, 0, 0, 0) };
        box.TextChanged += (_, _) => operationId = Guid.NewGuid().ToString("N");
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
        row.Children.Add(new TextBlock { Text = Circled(no), Foreground = brush, FontWeight = FontWeights.Bold, FontSize = 15, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        row.Children.Add(box);
        var remove = new Button { Content = "✕", Width = 28, Margin = new(6, 0, 0, 0), ToolTip = "この枠を消す" };
        // Each remove button gets an automation id that ends in the mark number.
        AutomationProperties.SetAutomationId(remove, "QUESTION-MARK-REMOVE-" + no);
        row.Children.Add(remove);
        markList.Children.Add(row);

        // Text is left empty here; SendAsync fills it from the box.
        var entry = (new QuestionMark(no, x, y, w, h, ""), box);
        marks.Add(entry);
        marksChanged = true;
        // Removing does not renumber the remaining marks. Removal is ignored during a send.
        remove.Click += (_, _) => { if (sending) return; marksChanged = true; marksLayer.Children.Remove(rect); marksLayer.Children.Remove(label); markList.Children.Remove(row); marks.Remove(entry); operationId = Guid.NewGuid().ToString("N"); };
        operationId = Guid.NewGuid().ToString("N");
        // Moves focus to the new description box.
        box.Focus();
    }

    /// <summary>
    /// For example, 3840×2160 gives 1920/3840 = 0.5, and 1280×720 gives 1.5, capped to 1. The inner
    /// Max(1, …) avoids dividing by zero for an empty image.
    /// </summary>
    public static double EvidenceScale(int width, int height) =>
        Math.Min(1, (double)MaxEvidenceSide / Math.Max(1, Math.Max(width, height)));

    /// <summary>
    /// Scales position and size only; the number and text are kept by the with expression.
    /// </summary>
    public static QuestionMark ScaleMark(QuestionMark m, double s) =>
        m with { X = m.X * s, Y = m.Y * s, W = m.W * s, H = m.H * s };

    /// <summary>
    /// Returns null when there is no screenshot or attaching is off. Otherwise it draws the
    /// screenshot plus every current mark and its number into a PNG.
    /// </summary>
    private byte[]? Evidence()
    {
        if (shot is null || attachBox.IsChecked != true) return null;
        var scale = EvidenceScale(shot.PixelWidth, shot.PixelHeight);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // 元の座標で描き、出力する時だけ縮める。
            context.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
            context.DrawImage(shot, new System.Windows.Rect(0, 0, shot.PixelWidth, shot.PixelHeight));
            foreach (var (mark, _) in marks)
            {
                // Uses the same number-based colour as the on-screen rectangle.
                var b = new SolidColorBrush(Colors[(mark.No - 1) % Colors.Length]);
                context.DrawRectangle(null, new System.Windows.Media.Pen(b, 3), new System.Windows.Rect(mark.X, mark.Y, mark.W, mark.H));
                var label = new FormattedText(Circled(mark.No), CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Yu Gothic UI"), 16, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // A filled strip 20 units high above the rectangle, clamped to the top, behind the
                // number.
                context.DrawRectangle(b, null, new System.Windows.Rect(mark.X, Math.Max(0, mark.Y - 20), label.Width + 8, 20));
                context.DrawText(label, new System.Windows.Point(mark.X + 4, Math.Max(0, mark.Y - 20)));
            }
        }
        // Rounded to whole pixels and at least 1 each way. 96 DPI makes one unit one pixel, so the
        // transform alone sets the output size.
        var target = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(shot.PixelWidth * scale)),
            Math.Max(1, (int)Math.Round(shot.PixelHeight * scale)), 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private async Task SendAsync()
    {
        // Validation uses the trimmed body, so text of only spaces counts as empty.
        var body = bodyBox.Text.Trim();
        if (body.Length == 0) { ShowError("内容を書いてください。"); bodyBox.Focus(); return; }
        if (body.Length > MaxBody) { ShowError("内容は 4000 文字までにしてください。"); return; }
        errorText.Visibility = Visibility.Collapsed;
        var client = clientOf();
        // Returns before Lock, so the controls stay usable.
        if (client is null) { ShowError(NotSentText); return; }
        Lock(true);
        ShowSending();
        try
        {
            var evidence = Evidence();
            // This return still passes through finally and unlocks. ShowError replaces the sending
            // text, so the error stays visible.
            if (evidence is not null && evidence.Length > MaxEvidenceBytes)
            { ShowError(PhotoTooLargeText); return; }
            var scale = shot is null ? 1.0 : EvidenceScale(shot.PixelWidth, shot.PixelHeight);
            // Marks are sent only with the photo. They are scaled by the same factor as the image
            // so they line up with its pixels.
            IReadOnlyList<QuestionMark> sendingMarks = evidence is null
                ? Array.Empty<QuestionMark>()
                : new List<QuestionMark>(marks.Select(x => ScaleMark(x.Mark with { Text = x.Box.Text.Trim() }, scale)));
            var (ok, text) = await client.SendAsync(operationId, screenId, screenName,
                bugRadio.IsChecked == true ? "不具合" : "質問", body, evidence, sendingMarks, CancellationToken.None);
            // On failure the inputs and operationId are kept, so pressing send again reuses the
            // same key.
            if (!ok) { ShowError(text); BrilevioDialog.Show(this, text, "質問"); return; }
            // Uses the client's text when it is non-empty, otherwise a default message.
            BrilevioDialog.Show(this, reportMode ? ReportSentText : (text.Length > 0 ? text : "送りました。"),
                "質問", MessageBoxButton.OK, MessageBoxImage.Information);
            bodyBox.Clear();
            // The rectangles stay on the screenshot; only their boxes are emptied, and
            // marksChanged is cleared so closing does not prompt for them.
            foreach (var x in marks) x.Box.Clear();
            marksChanged = false;
            errorText.Visibility = Visibility.Collapsed;
            // 次の質問は新しい操作キーで送る。
            operationId = Guid.NewGuid().ToString("N");
            // Refreshes the list with the new question before finally unlocks.
            await LoadSentAsync();
        }
        finally
        {
            Lock(false);
            // Hides the line only if it still shows the sending text, so an error shown during the
            // send stays.
            if (errorText.Text == SendingText) errorText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowError(string text)
    {
        errorText.Text = text;
        errorText.SetResourceReference(TextBlock.ForegroundProperty, "NgInk");
        errorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A load result is used only if no newer load started meanwhile.
    /// </summary>
    public static bool IsLatest(int mine, int current) => mine == current;

    private async Task LoadSentAsync()
    {
        // Each call takes a new number. If call 1 is still waiting when call 2 starts, call 1
        // finds 1 ≠ 2 on return and leaves the list to call 2.
        var mine = ++loadGeneration;
        var client = clientOf();
        // No client and a null result from OwnAsync both lead to the cannot-read message.
        var latest = client is not null ? await client.OwnAsync(CancellationToken.None) : null;
        if (!IsLatest(mine, loadGeneration)) return;
        sentList.Children.Clear();
        if (latest is null) { sentList.Children.Add(new TextBlock { Text = "NWSサーバーにつながらないため、送った質問を読めませんでした。", TextWrapping = TextWrapping.Wrap }); return; }
        if (latest.Count == 0) { sentList.Children.Add(new TextBlock { Text = "まだ送った質問はありません。" }); return; }
        foreach (var item in latest)
        {
            var row = new StackPanel { Margin = new(0, 0, 0, 10) };
            // Converts the time to local time and shows the screen id when the screen name is
            // empty.
            row.Children.Add(new TextBlock { Text = $"{item.OccurredAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}　{(item.ScreenName.Length > 0 ? item.ScreenName : item.ScreenId)}　{item.Category}　{QuestionClient.StatusText(item)}", FontWeight = FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = item.Body, TextWrapping = TextWrapping.Wrap });
            // The reply line appears only when the reply is not blank.
            if (item.AdminReply.Trim().Length > 0) row.Children.Add(new TextBlock { Text = "当社の回答：" + item.AdminReply, TextWrapping = TextWrapping.Wrap, Margin = new(12, 2, 0, 0) });
            sentList.Children.Add(new Border { BorderThickness = new(0, 0, 0, 1), BorderBrush = Brushes.LightGray, Child = row, Padding = new(0, 0, 0, 6) });
        }
    }

    /// <summary>
    /// Increased only by LoadSentAsync.
    /// </summary>
    private int loadGeneration;

    /// <summary>
    /// Mark n uses Colors[(n - 1) % 5], so ⑥ reuses ①'s colour.
    /// </summary>
    private static readonly Color[] Colors =
    {
        Color.FromRgb(229, 57, 53), Color.FromRgb(30, 136, 229), Color.FromRgb(67, 160, 71),
        Color.FromRgb(251, 140, 0), Color.FromRgb(142, 36, 170),
    };
}
