/*
 * Shows the setup steps for one screen as a WPF card. The current unfinished step is drawn large
 * with its purpose, finished steps fold into one line, the next step gets its own box, and the
 * remaining steps fold behind a toggle. Refresh gathers automatic and manually recorded completion
 * through OnboardingFlow, stores the derived state, decides whether Root is visible and calls
 * Build to recreate the rows. Clicking a row calls ShowDetail, which fills a separate detail area
 * below; Build calls it again so an open detail survives a rebuild. MarkDone records a manual
 * completion and raises Changed, but the display only changes on the next Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// 各画面の上段につける「導入手順」。
/// いまやる 1 つを大きく出し、済んだ物は「✓ 済んだ手順（n つ）」の一行に畳む方式です。
/// 自動で見分けられない手順にだけ「済にする」ボタンが出ます。
/// 計算は OnboardingFlow.Resolve。ここでは結果を表示するだけです。
/// </summary>
public sealed class OnboardingPanel
{
    /// <summary>
    /// Element a screen places in its layout; it starts collapsed and only Refresh can make it
    /// visible.
    /// </summary>
    public Border Root { get; }

    /// <summary>社員ごとの権限の決め方を案内する一文。</summary>
    public const string PermissionsLine =
        "社員ごとにできる事は、［このアプリを使う社員を選ぶ］の表で、使う社員と一緒に決めます。";

    /// <summary>Brush は Freeze して使います。</summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// These brushes are static and shared by every panel, so they are frozen. The card frame and
    /// background come from the "Line" and "CardBg" resources instead.
    /// </summary>
    private static readonly Brush Ink = Frozen(27, 36, 48);
    private static readonly Brush Gray = Frozen(107, 114, 128);
    private static readonly Brush Green = Frozen(46, 125, 50);
    private static readonly Brush GreenBg = Frozen(240, 250, 243);
    private static readonly Brush BlueBg = Frozen(234, 242, 255);
    private static readonly Brush NextLine = Frozen(191, 214, 246);

    /// <summary>いまやる手順。できていない最初の 1 つ（無いときは null。全部できた印です）。</summary>
    public int? CurrentStep { get; private set; }

    /// <summary>全部できたか。</summary>
    public bool IsAllDone { get; private set; }

    /// <summary>出来た手順の数（画面に出す分だけ）。</summary>
    public int DoneCount { get; private set; }

    /// <summary>この画面の手順の数。</summary>
    public int StepTotal => steps.Length;

    /// <summary>
    /// screen selects the step list, titles and display rules; person and screen together key the
    /// manual-completion records read and written under folder.
    /// </summary>
    private readonly string screen;
    private readonly string person;
    private readonly string folder = OnboardingFlow.DefaultFolder;

    /// <summary>
    /// Shows "n / total 済"; Build sets it from the shown-done count.
    /// </summary>
    private readonly TextBlock countText = new()
    {
        FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Green,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Each Build clears and refills body. detailHeading and detailBody belong to ShowDetail, so a
    /// rebuild does not wipe an open detail.
    /// </summary>
    private readonly StackPanel body = new();

    /// <summary>
    /// 1-based global step numbers for this screen, in display order. A position in this array
    /// gives the number shown to the user, while a value minus one indexes the global tables such
    /// as StepPurposes and AutoDetectable.
    /// </summary>
    private readonly int[] steps;

    /// <summary>各手順のできて／できていないの印。</summary>
    public bool[] Done { get; private set; } = new bool[OnboardingFlow.StepCount];
    private readonly TextBlock detailHeading = new()
    {
        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap
    };
    private readonly StackPanel detailBody = new();
    /// <summary>
    /// Set by ForceShow and never cleared here, so every later Refresh keeps the panel visible even
    /// when all steps are done.
    /// </summary>
    private bool forceShow;
    /// <summary>
    /// 0-based global step index whose detail is open, or -1 for none; Build replays it after
    /// rebuilding body.
    /// </summary>
    private int expanded = -1;
    /// <summary>
    /// Fold states for the done rows and the remaining rows; Build reads them, so they survive
    /// rebuilds and toggles.
    /// </summary>
    private bool doneOpen;
    private bool restOpen;

    /// <summary>Refresh で表示を計算し直したとき。</summary>
    public event Action? StateChanged;

    /// <summary>
    /// Builds the fixed frame once: a header grid with the title in a star column and the count in
    /// an auto column, then body, detail heading and detail body stacked inside a ScrollViewer
    /// inside Root. Nothing step-specific is drawn until Refresh.
    /// </summary>
    public OnboardingPanel(string screen, string person)
    {
        this.screen = screen;
        this.person = person;
        steps = OnboardingFlow.StepsOf(screen);

        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "導入手順", FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Ink
        });
        Grid.SetColumn(countText, 1);
        header.Children.Add(countText);
        System.Windows.Automation.AutomationProperties.SetAutomationId(countText, "ONBOARDING-COUNT");

        var layout = new StackPanel();
        layout.Children.Add(header);
        layout.Children.Add(body);
        layout.Children.Add(detailHeading);
        layout.Children.Add(detailBody);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = layout
        };

        Root = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = scroller,
            Visibility = Visibility.Collapsed
        };
        Root.SetResourceReference(Border.BorderBrushProperty, "Line");
        Root.SetResourceReference(Border.BackgroundProperty, "CardBg");
        System.Windows.Automation.AutomationProperties.SetAutomationId(Root, "ONBOARDING-PANEL");
        NextHereGuide.Install();
    }

    /// <summary>人の手で済にしたとき。</summary>
    public event Action? Changed;

    /// <summary>人の手で「済」にする。</summary>
    public void MarkDone(int stepNumber)
    {
        // Stores the completion under folder, person and screen, then notifies listeners. The
        // panel is not rebuilt here, so the ✓ appears only after the next Refresh.
        OnboardingFlow.MarkManualDone(folder, person, screen, stepNumber);
        Changed?.Invoke();
    }

    /// <summary>
    /// 画面の今の事実から計算し直して表示します。
    /// </summary>
    public void Refresh(bool? folderChosen, AppSettingsSnapshot? snap, bool? installed, bool? employeesExist = default)
    {
        // Automatic completion combines the caller's facts with whether the app with code
        // "brilevio.progressboard" has been opened. Null facts are passed on unchanged for
        // OnboardingFlow to interpret.
        var auto = OnboardingFlow.AutoDone(folderChosen, snap, installed, employeesExist, OnboardingFlow.AppOpened(folder, "brilevio.progressboard"));

        var manual = OnboardingFlow.ReadManualDone(folder, person, screen);
        // done is indexed by global step number minus one and merges the automatic and manual
        // results. CurrentIn, ShownDoneIn and GuideStepIn each read it against this screen's
        // steps.
        var done = OnboardingFlow.Resolve(auto, manual);
        OnboardingFlow.IsDismissed(folder, person, screen);
        Done = done;

        CurrentStep = OnboardingFlow.CurrentIn(done, steps);
        // CurrentStep is a step number taken from steps; null means nothing is left to do on this
        // screen.
        IsAllDone = CurrentStep == null;
        // Counts the shown-done flags, which may differ from the true entries in done; AheadNote
        // labels steps that fall in that gap.
        DoneCount = System.Linq.Enumerable.Count(OnboardingFlow.ShownDoneIn(done, steps), x => x);

        // The panel is visible while steps remain, after ForceShow, and always on the
        // BrilevioAppSettingsWindow screen. When it is hidden Build is skipped, so body keeps its
        // old rows until shown again.
        var show = forceShow || !IsAllDone || screen == "BrilevioAppSettingsWindow";
        Root.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            Build(done, CurrentStep, manual);
        }

        // 現在地の案内線（出さないときは NextHereGuide 側で消します）。
        NextHereGuide.Publish(Root, OnboardingFlow.GuideStepIn(done, steps, forceShow), IsAllDone);

        // Raised after every Refresh, hidden or not, once CurrentStep, IsAllDone and DoneCount
        // hold their new values.
        StateChanged?.Invoke();
    }

    /// <summary>全部済でもパネルを出して表示し直します。</summary>
    public void ForceShow(bool? folderChosen, AppSettingsSnapshot? snap, bool? installed, bool? employeesExist = default)
    {
        // The flag is permanent for this panel, not just for this one call.
        forceShow = true;
        Refresh(folderChosen, snap, installed, employeesExist);
    }

    /// <summary>手順 1 行のボタン。押すとその手順の説明を下に出します。</summary>
    private Button Row(int n, string text, string? note, Brush ink, double size, bool bold)
    {
        // n is the 1-based step number; it names the automation id. text already carries the mark
        // and position number. A note, if given, follows after a full-width space in smaller gray
        // type.
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            Foreground = ink,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };
        label.Inlines.Add(new Run(text));
        if (note != null)
        {
            label.Inlines.Add(new Run("　" + note)
            {
                FontSize = 10,
                FontWeight = FontWeights.Normal,
                Foreground = Gray
            });
        }

        var row = new Button
        {
            Content = label,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(2, 2, 2, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(row, $"ONBOARDING-STEP-{n}");
        // ShowDetail expects a 0-based index, so step 4 opens index 3.
        row.Click += (_, _) => ShowDetail(n - 1);
        return row;
    }

    /// <summary>畳んだ一覧を開け閉めする小さなボタン。</summary>
    private static Button Toggle(string text, Brush ink, string id, Action click)
    {
        // Flat text button. In Build the action flips a fold flag and rebuilds with the same
        // captured state.
        var toggle = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 11, Foreground = ink },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 2, 4, 2),
            Cursor = Cursors.Hand
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(toggle, id);
        toggle.Click += (_, _) => click();
        return toggle;
    }

    /// <summary>
    /// 済なのに表示上は済に数えない手順に付ける注記（人の手で済にしたか、設定があるか）。
    /// </summary>
    private string? AheadNote(bool[] done, bool[] shown, IReadOnlySet<int> manual, int i)
    {
        // A note is given only to steps that are done in the merged result but not counted as
        // shown-done. i is 0-based while manual holds 1-based step numbers, so i = 2 counts as
        // manual when manual contains 3.
        if (!done[i] || shown[i])
        {
            return null;
        }

        return manual.Contains(i + 1)
            ? "（済にしてあります）"
            : "（設定はあります）";
    }

    private void Build(bool[] done, int? current, IReadOnlySet<int> manual)
    {
        // Only body is cleared; the detail area is left to ShowDetail.
        body.Children.Clear();

        // One flag per position in steps, not per global step as in done.
        var doneList = OnboardingFlow.ShownDoneIn(done, steps);
        var doneCount = System.Linq.Enumerable.Count(doneList, x => x);
        countText.Text = $"{doneCount} / {steps.Length} 済";

        // Spreads doneList back to done's global indexing so AheadNote can compare both at one
        // index. For example, steps {2, 5} with doneList {true, false} sets stepDone[1] and leaves
        // stepDone[4] false.
        var stepDone = new bool[done.Length];
        for (var si = 0; si < steps.Length; si++)
        {
            stepDone[steps[si] - 1] = doneList[si];
        }

        // One row per position. The number shown is the position (i + 1), not the step number.
        // Rows before and after the current and next steps are reused below; the current and next
        // steps get fresh rows.
        var entries = new Button[steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            var step = steps[i];
            var mark = doneList[i] ? "✓ " : (current == step ? "▶ " : "・");
            entries[i] = Row(
                step,
                mark + (i + 1) + "　" + OnboardingFlow.TitleOf(screen, step),
                AheadNote(done, stepDone, manual, step - 1),
                doneList[i] ? Green : Ink,
                12,
                false);
        }

        // All done: the full list sits behind one toggle and the method returns early, so neither
        // the open detail nor the permissions line is added in this case.
        if (current == null)
        {
            // 全部済：一覧は畳んでおき、押すと見られる。
            var list = new StackPanel { Visibility = doneOpen ? Visibility.Visible : Visibility.Collapsed };
            foreach (var r in entries)
            {
                list.Children.Add(r);
            }

            var doneToggle = new Border { Background = GreenBg, CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 2, 4, 2) };
            // The toggle rebuilds from the captured done, current and manual values, so storage is
            // not read again.
            doneToggle.Child = (Toggle($"✓ 導入手順はすべて済みました（{doneCount} / {steps.Length}）　{(doneOpen ? "▾ とじる" : "▸ 見る")}", Green, "ONBOARDING-DONE-TOGGLE", () => { doneOpen = !doneOpen; Build(done, current, manual); }));
            body.Children.Add(doneToggle);
            body.Children.Add(list);
            return;
        }

        // Position of the current step in steps; it numbers the rows and splits them into before,
        // current, next and rest.
        var currentIndex = System.Array.IndexOf(steps, current.Value);
        var currentStep = current.Value;

        // できた手順：一行に畳む。
        if (doneCount > 0)
        {
            var doneFold = new Border { Background = GreenBg, CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(0, 0, 0, 8) };
            doneFold.Child = (Toggle($"✓ 済んだ手順（{doneCount} つ）　{(doneOpen ? "▾ とじる" : "▸ ひらく")}", Green, "ONBOARDING-DONE-TOGGLE", () => { doneOpen = !doneOpen; Build(done, current, manual); }));
            body.Children.Add(doneFold);
        }

        // Holds every row before the current position. It is added regardless of doneCount and
        // shows only while doneOpen is set.
        var doneRows = new StackPanel { Visibility = doneOpen ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 6) };
        for (var j = 0; j < currentIndex; j++)
        {
            doneRows.Children.Add(entries[j]);
        }

        body.Children.Add(doneRows);

        // 現在地：大きく、説明つき
        var nowBox = new StackPanel();
        nowBox.Children.Add(Row(
            currentStep,
            "▶ " + (currentIndex + 1) + "　" + OnboardingFlow.TitleOf(screen, currentStep),
            AheadNote(done, stepDone, manual, currentStep - 1),
            NextHereGuide.HereBlue,
            14,
            true));
        nowBox.Children.Add(new TextBlock
        {
            Text = "何のために：" + OnboardingFlow.StepPurposes[currentStep - 1],
            FontSize = 11, Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0)
        });

        // 自動で見分けられない手順だけ「済にする」を出す。
        if (!OnboardingFlow.AutoDetectable[currentStep - 1])
        {
            var markDone = new Button { Content = "済にする", Margin = new Thickness(2, 8, 0, 0), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left };
            markDone.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
            System.Windows.Automation.AutomationProperties.SetAutomationId(markDone, $"ONBOARDING-MARKDONE-{currentStep}");
            var stepNumber = currentStep;
            markDone.Click += (_, _) => MarkDone(stepNumber);
            nowBox.Children.Add(markDone);
        }

        nowBox.Children.Add(new TextBlock
        {
            Text = "いまの手順です", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = NextHereGuide.HereBlue,
            Margin = new Thickness(2, 8, 0, 0)
        });

        var nowCard = new Border
        {
            Background = BlueBg,
            BorderBrush = NextHereGuide.HereBlue,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Child = nowBox
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(nowCard, "ONBOARDING-NOW");
        // 現在地を、スクロールしてでも目に入る所へ出す。
        nowCard.Loaded += (_, _) => nowCard.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Deferred from Loaded at Loaded priority so the card is laid out inside the
            // ScrollViewer before it is scrolled into view; this runs each time the card loads.
            nowCard.BringIntoView();
        }));

        body.Children.Add(nowCard);

        // 次の手順
        if (currentIndex + 1 < steps.Length)
        {
            // The next step shows position currentIndex + 2.
            var nextStep = steps[currentIndex + 1];
            var nextRow = Row(
                nextStep,
                "次：" + (currentIndex + 2) + "　" + OnboardingFlow.TitleOf(screen, nextStep),
                AheadNote(done, stepDone, manual, nextStep - 1),
                Ink,
                12,
                true);
            body.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = NextLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 10, 0, 0),
                Child = nextRow
            });
        }

        // その先の手順は畳む。
        var remaining = steps.Length - (currentIndex + 2);
        // remaining counts the positions after the next step. For example, with 6 steps and
        // current at index 1, the rest is 6 - 3 = 3 rows (indexes 3 to 5).
        if (remaining > 0)
        {
            body.Children.Add(Toggle($"あと {remaining} つ　{(restOpen ? "▾ とじる" : "▸ ひらく")}", Gray, "ONBOARDING-REST-TOGGLE", () => { restOpen = !restOpen; Build(done, current, manual); }));
            var tail = new StackPanel { Visibility = restOpen ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 0) };
            for (var i = currentIndex + 2; i < steps.Length; i++)
            {
                tail.Children.Add(entries[i]);
            }

            body.Children.Add(tail);
        }

        // Reopens the detail the user last picked; ShowDetail clears its own area first, so
        // repeated builds do not stack content.
        if (expanded >= 0)
        {
            ShowDetail(expanded);
        }

        // Shown only on the settings screen and only while steps remain, because the all-done
        // branch returns earlier.
        if (screen == "BrilevioAppSettingsWindow")
        {
            body.Children.Add(new TextBlock
            {
                Text = PermissionsLine,
                FontSize = 11, Foreground = Gray, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 10, 0, 0)
            });
        }
    }

    /// <summary>
    /// 手順の説明を下に出します。手順書（BrilevioAppSettingsWindow.md）に該当の節があればそれを、無ければ要約を出します。
    /// </summary>
    private void ShowDetail(int index)
    {
        // index is a 0-based global step index; keeping it in expanded lets Build reopen it.
        expanded = index;
        // The heading uses the on-screen position when the step belongs to steps, otherwise the
        // global step number. For example, steps {1, 3, 5} with index 2 gives section 1 and
        // heading "2 …".
        var section = System.Array.IndexOf(steps, index + 1);
        detailHeading.Text = $"{(section >= 0 ? section + 1 : index + 1)}　{OnboardingFlow.TitleOf(screen, index + 1)}";
        detailBody.Children.Clear();

        // Help text always comes from the BrilevioAppSettingsWindow markdown, whatever the screen;
        // MarkdownSectionOf maps the step to one of its sections.
        var raw = QuickHelpExternal.LoadMarkdown("BrilevioAppSettingsWindow", out var sourcePath);
        var sections = raw == null ? null : QuickHelpExternal.SplitStepSections(raw);

        var sectionIndex = sections != null ? OnboardingFlow.MarkdownSectionOf(index, sections) : null;
        // Falls back to the summary when there is no markdown, no sections, no mapped section, or
        // a mapped index out of range.
        if (sections != null && sections.Length > 0 && sectionIndex is int mi && mi < sections.Length)
        {
            foreach (var element in QuickHelpExternal.Render(sections[mi], sourcePath))
            {
                detailBody.Children.Add(element);
            }
        }
        else
        {
            detailBody.Children.Add(new TextBlock { Text = OnboardingFlow.StepSummaries[index], TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
        }
        // いまの手順の「済にする」は上のカードにあるので、それ以外の手順にだけ出す。
        if (!OnboardingFlow.AutoDetectable[index] && index + 1 != CurrentStep)
        {
            // Compares against CurrentStep from the last Refresh. Clicking only records the
            // completion; the detail stays as it is until a later Refresh rebuilds the panel.
            var markDone = new Button { Content = "済にする", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left };
            markDone.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
            System.Windows.Automation.AutomationProperties.SetAutomationId(markDone, $"ONBOARDING-MARKDONE-{index + 1}");
            var stepNumber = index + 1;
            markDone.Click += (_, _) => MarkDone(stepNumber);
            detailBody.Children.Add(markDone);
        }
    }
}
