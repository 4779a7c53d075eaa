/*
 * Shows and edits one app's options held on a server, reached through AppPermissionClient: two
 * use/don't-use choices, a note-count gauge, and a list of save targets, each with an allow flag.
 * The constructor puts read-only placeholder values and a notice on screen, and the Loaded event
 * runs LoadAsync, which fetches the real options and passes them to Show with editing on. Show
 * stores the loaded values in fields and in each Row's WasAllowed, so HasChanges can compare what
 * is on screen against them. SaveAsync sends the whole current state and, on success, reloads,
 * which resets that baseline. Window_Closing asks for confirmation whenever HasChanges is true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf
{
    /// <summary>
    /// アプリごとのオプション画面。
    /// NotebookLM と AI ワークスペースを使う／使わない、書き込む先ごとに保存してよいかを選び、サーバーに保存します。
    /// 題名の出し方は <see cref="NotebookLmWording"/> にまとめてあります。
    /// </summary>
    public partial class BrilevioAppOptionsWindow : Window
    {
        public const string NotReadyMessage = "NWSサーバーにつながってから、オプションを変えられます。";
        public const string LoadingMessage = "NWSサーバーから今の設定を読んでいます…";
        public const string WantedEndpoint =
            "GET/POST /api/v3/admin/apps/{app}/options に {useNotebookLm:bool, saveTargets:[{code, allowPersonalSave:bool}]} "
            + "／ GET は noteCount・noteLimit と saveTargets の name も返す";

        /// <summary>100 件セットの上限。これ以上を使う方法は、この画面からはまだありません。</summary>
        public const int NoteLimit = 100;

        public const string AiWorkspaceText =
            "「使わない」にすると、プロジェクト管理に AI ワークスペースの入口が出なくなります。今までの資料は消えません（「使う」に戻すとまた見えます）。";

        /// <summary>
        /// Always true, so the Save button and SaveAsync depend only on canEdit and on a client
        /// being present.
        /// </summary>
        public static bool SaveAvailable => true;

        /// <summary>
        /// 使える件数の上限を出す文。
        /// </summary>
        public static string NoteLimitLabel(int limit)
        {
            return $"今は {limit} 件まで使えます。{limit} 件より多く使うことは、この画面ではまだできません。";
        }

        public static string NoteCountLabel(int? count, int limit)
        {
            // For example, count 37 and limit 100 give "37 ／ 100 件", and a null count gives a dash
            // in place of the number.
            return count is { } c ? $"{c} ／ {limit} 件" : $"— ／ {limit} 件";
        }

        private readonly string appCode;
        private readonly string appName;
        private readonly AppPermissionClient client;
        /// <summary>
        /// Baseline for HasChanges. Show sets it from the last options it displayed.
        /// </summary>
        private bool loadedUseNotebookLm;

        private readonly ObservableCollection<Row> rows = new();
        /// <summary>
        /// False until a successful load. While false, the radios and grid are locked, the Save
        /// button is hidden, HasChanges is false and SaveAsync does nothing.
        /// </summary>
        private bool canEdit;
        private bool loadedUseAiWorkspace = true;

        public BrilevioAppOptionsWindow(string appCode, string appName, AppPermissionClient? client = null)
        {
            this.appCode = appCode;
            this.appName = appName;
            // A null result is possible here, and the null checks in LoadAsync, Show and SaveAsync
            // rely on it.
            this.client = client ?? AppPermissionClient.FromEnvironment();

            InitializeComponent();
            AdminFrame.Apply(this, appCode);
            TitleText.Text = $"{appName}　オプション";
            TargetRows.ItemsSource = rows;
            Closing += Window_Closing;

            // 出す前に読む。読んでいる間は何も変えられない
            if (this.client is null)
            {
                ShowNotice(NotReadyMessage, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
            }
            else
            {
                ShowNotice(LoadingMessage, "");
            }
            // Placeholder values with no targets and canEdit false, so the layout and notice show
            // before the server answers.
            Show(new AppOptions(false, null, NoteLimit, System.Array.Empty<SaveTarget>(), true), canEdit: false);
            // Loading starts only once the window is loaded, so the controls exist when Show fills
            // them.
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>
        /// このアプリのオプションを読み、画面に出します。
        /// 読めなかった時は、いま出している値を残し、案内だけを出します。
        /// </summary>
        public async Task LoadAsync()
        {
            if (client is null)
            {
                ShowNotice(NotReadyMessage, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
                return;
            }
            var result = await client.LoadOptionsAsync(appCode);
            if (!result.Succeeded || result.Value is null)
            {
                ShowNotice(result.Message, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
                // The values already on screen and the current canEdit stay as they are. Only the
                // notice text changes.
                return;
            }
            HideNotice();
            Show(result.Value, canEdit: true);
        }

        /// <param name="canEdit">
        /// 値を直せるか。直せない時も見せはするが、保存ボタンは出さない。
        /// </param>
        public void Show(AppOptions options, bool canEdit)
        {
            this.canEdit = canEdit;

            loadedUseNotebookLm = options.UseNotebookLm;
            UseRadio.IsChecked = options.UseNotebookLm;
            NotUseRadio.IsChecked = !options.UseNotebookLm;
            UseRadio.IsEnabled = NotUseRadio.IsEnabled = canEdit;
            // 文は <see cref="NotebookLmWording"/> にまとめてある
            NlmLine1.Text = NotebookLmWording.Line1;
            NlmLine2.Text = NotebookLmWording.Line2;
            NlmLine2.Visibility = NotebookLmWording.Line2.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            loadedUseAiWorkspace = options.UseAiWorkspace;
            AiWsUseRadio.IsChecked = options.UseAiWorkspace;
            AiWsNotUseRadio.IsChecked = !options.UseAiWorkspace;
            AiWsUseRadio.IsEnabled = AiWsNotUseRadio.IsEnabled = canEdit;
            AiWsText.Text = AiWorkspaceText;

            NoteCountText.Text = NoteCountLabel(options.NoteCount, options.NoteLimit);
            NoteBar.Maximum = options.NoteLimit;
            // The bar is clamped so it never runs past its maximum. With 130 notes and a limit of
            // 100, the bar shows 100 while the text still reads 130. A null count counts as 0.
            NoteBar.Value = System.Math.Min(options.NoteCount ?? 0, options.NoteLimit);
            NoteLimitText.Text = NoteLimitLabel(options.NoteLimit);

            // Rows are rebuilt from the options. Each new row starts with WasAllowed equal to
            // Allowed, so no row counts as changed right after Show.
            rows.Clear();
            foreach (var target in options.Targets)
                rows.Add(new Row { Code = target.Code, Name = target.Name, WasAllowed = target.AllowPersonalSave, Allowed = target.AllowPersonalSave });

            TargetRows.IsReadOnly = !canEdit;
            EmptyTargetsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyTargetsText.Text = canEdit ? "保存の対象は、まだありません。" : "NWSサーバーにつながってから、対象の一覧が出ます。";

            // 保存できない時は、ボタンが押せないまま並ぶのではなく、見えないほうがいい
            SaveButton.Visibility = canEdit && client is not null && SaveAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowNotice(string message, string next)
        {
            NoticeText.Text = message;
            NoticeNextText.Text = next;
            NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
            NoticeBox.Visibility = Visibility.Visible;
        }

        public void HideNotice()
        {
            NoticeBox.Visibility = Visibility.Collapsed;
        }

        public string AppCode => appCode;

        /// <summary>
        /// 直せる時に、読んだ値から変えたところがあるか。閉じる時に見ます。
        /// </summary>
        public bool HasChanges
        {
            get
            {
                // A read-only screen never reports changes, so closing it never asks for
                // confirmation.
                if (!canEdit) return false;
                // A radio whose IsChecked is null counts as "not used".
                if ((UseRadio.IsChecked == true) != loadedUseNotebookLm) return true;
                if ((AiWsUseRadio.IsChecked == true) != loadedUseAiWorkspace) return true;
                return rows.Any(x => x.Changed);
            }
        }

        public IReadOnlyList<Row> Rows => rows;

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        /// <summary>
        /// 画面で直したところを、サーバーに送る。
        /// 止まった時は、いま出している値を消さない。
        /// </summary>
        public async Task SaveAsync()
        {
            // Same conditions as the Save button's visibility, so a direct call to SaveAsync also
            // does nothing when the screen is not editable.
            if (!canEdit || client is null || !SaveAvailable) return;
            // Disabled while the request runs, so a second click cannot start another save. It is
            // enabled again whether the save succeeds or fails.
            SaveButton.IsEnabled = false;

            // Every row is sent, changed or not, so the server gets the full list of targets.
            var targets = rows
                .Select(x => new SaveTarget(x.Code, x.Name, x.Allowed))
                .ToArray();
            var result = await client.SaveOptionsAsync(
                appCode,
                UseRadio.IsChecked == true,
                targets,
                useAiWorkspace: AiWsUseRadio.IsChecked == true);

            SaveButton.IsEnabled = true;
            if (!result.Succeeded)
            {
                // 失敗時は画面の値を消さない。理由をその場に出すだけ
                StatusText.Text = result.Message;
                return;
            }

            // Reloading resets the loaded values and each row's WasAllowed to what the server now
            // holds, so HasChanges turns false. The status text is set after the reload.
            await LoadAsync();
            StatusText.Text = "保存しました。アプリの次の起動から効きます。";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!HasChanges) return;
            var answer = BrilevioDialog.Show(
                this,
                "保存していない変更があります。保存せずに戻りますか？",
                appName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.None);
            // Any answer other than Yes, including closing the dialog, cancels the close.
            if (answer != MessageBoxResult.Yes) e.Cancel = true;
        }

        /// <summary>
        /// 保存の対象（アプリの中の「覚え書きを書き込む先」）の一行。
        /// </summary>
        public sealed class Row : INotifyPropertyChanged
        {
            private bool allowed;

            public required string Code { get; init; }
            public required string Name { get; init; }
            public bool WasAllowed { get; init; }

            public bool Allowed
            {
                get => allowed;
                set
                {
                    // Setting the same value raises no notification, so the object initializer in
                    // Show and repeated grid edits stay quiet.
                    if (allowed == value) return;
                    allowed = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Allowed)));
                    // AllowedText is derived from Allowed, so it is announced as well. Without
                    // this, its displayed text would not update.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowedText)));
                }
            }

            public string AllowedText => Allowed ? "保存してよい" : "保存させない";

            /// <summary>読み終わった時と変わっているか。</summary>
            public bool Changed => Allowed != WasAllowed;

            public event PropertyChangedEventHandler? PropertyChanged;

            public override string ToString()
            {
                // The display text for a row, for example when a control shows the row without a
                // template.
                return Name;
            }
        }

        /// <summary>
        /// NotebookLM を使う／使わないの「題名の部分」。
        ///
        /// Ready が true の時は準備完了の文と 2 行目を、false の時は準備中の文だけを出す。
        /// </summary>
        public static class NotebookLmWording
        {
            /// <summary>
            /// Line1 and Line2 choose their text from this value. Show hides the second line when
            /// Line2 is empty.
            /// </summary>
            public const bool Ready = true;

            // 準備完了（Ready = true）のときの文
            public const string ReadyLine1 = "NotebookLM を使う：社員が自分の Google アカウントを登録し、プロジェクトに NotebookLM のノートの住所を登録すると、タスクから開けます。";
            public const string ReadyLine2 = "ノートの共有は、管理者が NotebookLM で行います。";

            // 準備中（Ready = false）のときの文。2 行目は出さない
            public const string NotReadyLine1 = "NotebookLM：準備中です（今は使えません）。";

            public static string Line1 => Ready ? ReadyLine1 : NotReadyLine1;
            public static string Line2 => Ready ? ReadyLine2 : "";

            /// <summary>説明に出す一行</summary>
            public static string HelpLine => $"・NotebookLM（AI でノートを作る道具）：「使う」か「使わない」を選びます。{ReadyLine1.Replace("NotebookLM を使う：", "「使う」にすると、")}";
        }
    }
}
