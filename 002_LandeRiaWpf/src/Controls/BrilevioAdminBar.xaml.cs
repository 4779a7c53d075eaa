/*
 * Draws a header bar with a clickable breadcrumb, a signed-in user label, a heading with
 * description, an optional version label, an outside-office badge, and slots for help, question
 * and account buttons. The four dependency properties each call Refresh on change, and Refresh
 * clears the crumb panel and rebuilds it each time. CurrentUser and CurrentEmail are static, so
 * every bar shares them. RenameIfMe updates the name and raises the static Renamed event, which
 * each bar handles while loaded. Clicking a crumb runs GoBack, which closes windows up the Owner
 * chain. VersionLabel and OutsideNow are replaceable static delegates.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AltaRo;

namespace LandeRia.Wpf.Controls
{
    public partial class BrilevioAdminBar : UserControl
    {
        /// <summary>
        /// Crumb is split on the full-width ＞ only, so an ASCII &gt; stays part of a title.
        /// </summary>
        public static readonly DependencyProperty CrumbProperty = DependencyProperty.Register(
            nameof(Crumb), typeof(string), typeof(BrilevioAdminBar), new PropertyMetadata("", (d, _) => ((BrilevioAdminBar)d).Refresh()));
        /// <summary>
        /// Defaults to null so Refresh falls back to CurrentUser; an empty string is not null, so
        /// it hides the label because UserLabel returns null for blank names.
        /// </summary>
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register(
            nameof(User), typeof(string), typeof(BrilevioAdminBar), new PropertyMetadata(null, (d, _) => ((BrilevioAdminBar)d).Refresh()));
        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
            nameof(Heading), typeof(string), typeof(BrilevioAdminBar), new PropertyMetadata("", (d, _) => ((BrilevioAdminBar)d).Refresh()));
        /// <summary>
        /// Heading and Description are each hidden when blank or whitespace.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(BrilevioAdminBar), new PropertyMetadata("", (d, _) => ((BrilevioAdminBar)d).Refresh()));

        /// <summary>バーに出す <c>ＲＯＯＴ ＞ …</c> の組み立て。</summary>
        public const string Separator = " ＞ ";

        public string Crumb { get => (string)GetValue(CrumbProperty); set => SetValue(CrumbProperty, value); }
        public string User { get => (string)GetValue(UserProperty); set => SetValue(UserProperty, value); }
        public string Heading { get => (string)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

        /// <summary>
        /// いま使っている人。名前が変わると <see cref="RenameIfMe"/> が書き替える。
        /// </summary>
        public static string CurrentUser { get; set; }

        /// <summary>いま使っている人のメールアドレス。</summary>
        public static string CurrentEmail { get; set; }
        /// <summary>
        /// Static, so one rename reaches every bar in any window; each bar subscribes in Loaded and
        /// unsubscribes in Unloaded.
        /// </summary>
        static event Action<string, string> Renamed;

        /// <summary>
        /// 名前を変えた人がいま使っている人なら、その名前を書き替えて開いているバーへ知らせる。
        /// </summary>
        public static bool RenameIfMe(string email, string displayName)
        {
            // With no current email there is nothing to match, so the rename is ignored and false
            // is returned.
            if (string.IsNullOrWhiteSpace(CurrentEmail)) return false;
            if (!string.Equals(CurrentEmail.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

            var name = BrilevioUserDetailWindow.NameOf(displayName, email);
            // When NameOf yields the literal 名前未設定, the trimmed email is stored as the name
            // instead.
            name = name == "名前未設定" ? email.Trim() : name;

            // The old name goes to the handlers so each bar can tell whether its explicit User was
            // showing it.
            var before = CurrentUser;
            CurrentUser = name;
            Renamed?.Invoke(before, name);
            return true;
        }
        /// <summary>名前が書き替えられたら、バーの表示を合わせる。</summary>
        void OnRenamed(string before, string after)
        {
            // Renamed may be raised on any thread; the handler re-enters itself on the bar's
            // dispatcher with the same arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnRenamed(before, after));
                return;
            }
            // A bar whose own User equals the old name takes the new one, and setting User
            // refreshes it; any other bar just refreshes, which picks up CurrentUser when User is
            // null.
            if (User != null && User == before) User = after;
            else Refresh();
        }
        /// <summary>
        /// For example, "  Admin " becomes "ログイン中：Admin（管理者）"; a blank name gives null, which
        /// Refresh uses to hide the label.
        /// </summary>
        public static string UserLabel(string name) =>
            string.IsNullOrWhiteSpace(name) ? null : "ログイン中：" + name.Trim() + "（管理者）";

        /// <summary>いま出ている「ログイン中：…」。</summary>
        public string ShownUser => UserText.Visibility == Visibility.Visible ? UserText.Text : "";
        /// <summary>版名を返す。</summary>
        public static Func<string> VersionLabel { get; set; } = () => BrilevioVersion.DisplayText;

        /// <summary>版名を出すかどうか。</summary>
        public bool ShowVersion
        {
            get => VersionText.Visibility == Visibility.Visible;
            // VersionLabel is called each time the setter gets true, so a replaced delegate takes
            // effect on the next set; false clears the text and collapses it.
            set
            {
                VersionText.Text = value ? VersionLabel() : "";
                VersionText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>いま出ている版名。出していないのならば空。</summary>
        public string ShownVersion => ShowVersion ? VersionText.Text : "";
        /// <summary>いまのセッションが社外からの接続か。</summary>
        public static Func<bool> OutsideNow { get; set; } = () =>
            BrilevioLoginWindow.LastCentralSession?.OutsideOffice == true;
        /// <summary>
        /// Reflects the last Refresh, not a live call to OutsideNow.
        /// </summary>
        public bool ShowsOutside => OutsideBadge.Visibility == Visibility.Visible;

        public BrilevioAdminBar()
        {
            InitializeComponent();
            // Removing before adding keeps a bar from being subscribed twice when Loaded fires
            // more than once; this Refresh also picks up CurrentUser or OutsideNow changes since
            // construction.
            Loaded += (_, _) => { Refresh(); Renamed -= OnRenamed; Renamed += OnRenamed; };
            Unloaded += (_, _) => Renamed -= OnRenamed;
            // Runs after InitializeComponent, so the named parts exist; earlier property callbacks
            // may have returned without drawing.
            Refresh();
        }

        /// <summary>右の「アカウント」ボタン。渡していなければ null。</summary>
        public UIElement AccountButton => AccountSlot.Content as UIElement;
        /// <summary>
        /// Only crumb items carry a Tag, so the back button, its label and the ＞ separators are
        /// skipped; parts "A" and "B" read back as "A ＞ B".
        /// </summary>
        public string ShownCrumb => string.Join(Separator, CrumbPanel.Children
            .OfType<FrameworkElement>().Select(e => e.Tag as string).Where(t => t != null));

        /// <summary>右にヘルプのボタンを出す。</summary>
        public void ShowHelpButton(UIElement button) => HelpSlot.Content = button;
        /// <summary>右に質問のボタンを出す。</summary>
        public void ShowQuestionButton(UIElement button) => QuestionSlot.Content = button;
        /// <summary>右に「👤 アカウント」を出す。</summary>
        public void ShowAccountButton(UIElement button) => AccountSlot.Content = button;

        public UIElement HelpButton => HelpSlot.Content as UIElement;
        public UIElement QuestionButtonInBar => QuestionSlot.Content as UIElement;

        void Refresh()
        {
            // A property callback can run before InitializeComponent has connected the named
            // parts; then nothing is drawn yet.
            if (CrumbPanel is null) return;

            // Empty and whitespace-only pieces are dropped, so "＞＞A" gives one part and a null
            // Crumb gives none.
            var parts = (Crumb ?? "").Split('＞', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            CrumbPanel.Children.Clear();

            // The back button and its label appear only with two or more parts; the button goes
            // back one screen.
            if (parts.Length > 1)
            {
                var back = new Button
                {
                    Content = "← 戻る",
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                    BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 12, 0),
                    FontSize = 12, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "この画面を閉じて、1 つ前の画面へ戻ります",
                };
                AutomationProperties.SetAutomationId(back, "ADMIN-BAR-BACK");
                back.Click += (_, _) => GoBack(1);
                CrumbPanel.Children.Add(back);
                CrumbPanel.Children.Add(new TextBlock
                {
                    Text = "今開いている画面：", Foreground = Brushes.White, FontSize = 12,
                    Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
                });
                // いま開いている画面からみて、さきに開いた順（親 → 今）に並べる。
            }

            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    CrumbPanel.Children.Add(new TextBlock
                        { Text = "＞", Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });

                // With three parts, i = 0, 1, 2 gives 2, 1, 0; the last part is the current screen
                // and is drawn as bold text that cannot be clicked.
                var stepsBack = parts.Length - 1 - i;        // 今見ている画面から、この見出しまで何画面さかのぼるか
                if (stepsBack == 0)
                {
                    CrumbPanel.Children.Add(new TextBlock
                    {
                        Text = parts[i], Tag = parts[i],
                        Foreground = Brushes.White,
                        FontSize = 12, FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    continue;
                }

                // 今ここ以外は、下線つきの文字だけのボタンとして出し、押すとそこまで戻る。
                var crumb = new Button
                {
                    Content = new TextBlock { Text = parts[i], TextDecorations = TextDecorations.Underline },
                    Tag = parts[i],
                    Foreground = Brushes.White,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    FontSize = 12,
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Template = Plain(),
                    ToolTip = parts[i] + "へ戻る",
                };
                // IDs count from the left, so the root is CRUMB-0; the last part is not a button
                // and gets no ID.
                AutomationProperties.SetAutomationId(crumb, $"ADMIN-BAR-CRUMB-{i}");
                // stepsBack is declared inside the loop, so each lambda keeps its own count rather than
                // the last one.
                crumb.Click += (_, _) => GoBack(stepsBack);
                CrumbPanel.Children.Add(crumb);
            }

            // OutsideNow is read only here, so the badge changes only when the bar refreshes.
            OutsideBadge.Visibility = OutsideNow() ? Visibility.Visible : Visibility.Collapsed;

            // A non-null User wins over CurrentUser even when it is blank.
            var label = UserLabel(User ?? CurrentUser);
            UserText.Text = label ?? "";
            UserText.Visibility = label is null ? Visibility.Collapsed : Visibility.Visible;

            HeadingText.Text = Heading ?? "";
            DescriptionText.Text = Description ?? "";
            DescriptionText.Visibility = string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;
            HeadingPanel.Visibility = string.IsNullOrWhiteSpace(Heading) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// 指定した数だけ、いまの画面とその持ち主の画面を閉じてさかのぼり、残った画面を前に出す。
        /// </summary>
        void GoBack(int back)
        {
            var w = Window.GetWindow(this);
            // Each step closes the window and moves to its owner; the loop stops early when a
            // window has no owner.
            for (var i = 0; i < back && w is not null; i++)
            {
                var owner = w.Owner;
                w.Close();
                w = owner;
            }
            // Going back 2 from C, owned by B, owned by A, closes C and B and activates A; if the
            // chain ran out, nothing is activated.
            w?.Activate();
        }

        /// <summary>中身だけを出す、枠のないボタンの型。</summary>
        static ControlTemplate Plain()
        {
            // The template holds only a ContentPresenter, so the crumb shows just its underlined
            // text, without button border or hover look.
            return new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        }
    }
}
