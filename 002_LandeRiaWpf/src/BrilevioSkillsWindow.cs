/*
 * Shows the skills the AI has learned, fetched through the permission client, and lets an
 * administrator edit, retire, or pause them. The constructor first renders an empty read-only
 * state, and the real load runs when the window is loaded. LoadAsync calls Show, which rebuilds
 * the rows, counters, warnings and button visibility, and stores the page and edit flag that the
 * click handlers read. The edit, retire and toggle actions go through SendAsync. It locks the
 * buttons during the call, then reloads the list before it posts the completion message.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// 会社の管理者が、AI の覚えたスキルを見て、直す・消す・止めるための画面。
/// 消しても記録は残します。
/// </summary>
public partial class BrilevioSkillsWindow : Window
{
    /// <summary>会社共通の上限（行）</summary>
    public const int CompanyLimit = 500;

    /// <summary>個人の上限（行）</summary>
    public const int PersonalLimit = 50;

    /// <summary>
    /// この画面が読み書きに使う入口
    /// </summary>
    public const string WantedEndpoint =
        "GET /api/v3/admin/skills（{enabled, items:[{id,scope,text,approvedBy,approvedAtUtc,usedCount}], companyCount, personalMax}）／ "
      + "POST …/skills/{id}/retire・…/skills/{id}/edit {text}・…/skills/enabled {enabled}（消しても記録は残す）";

    /// <summary>つながっていない時に出す文</summary>
    public const string NotReadyMessage =
        "NWSサーバーにつながってから、覚えたスキルの一覧が出ます。";

    /// <summary>読んでいる間に出す文</summary>
    public const string LoadingMessage =
        "NWSサーバーから覚えたスキルを読んでいます…";

    private readonly string appCode;
    private readonly AppPermissionClient? client;
    private readonly ObservableCollection<Row> rows = [];
    /// <summary>
    /// The last page passed to Show. Toggle_Click reads its Enabled flag to decide which way to
    /// switch.
    /// </summary>
    private SkillPage? page;
    /// <summary>
    /// Set only in Show. It becomes true only when a page is present and the caller allowed
    /// editing, which only LoadAsync does after a successful fetch.
    /// </summary>
    private bool canEdit;

    public BrilevioSkillsWindow(string appCode, AppPermissionClient? client = null)
    {
        this.appCode = appCode;
        // With no client passed in, it falls back to the environment. If that also yields null,
        // the window stays read-only for its whole life.
        this.client = client ?? AppPermissionClient.FromEnvironment();
        InitializeComponent();
        AdminFrame.Apply(this, appCode, null);
        Rows.ItemsSource = rows;

        if (this.client is null)
        {
            ShowNotice(NotReadyMessage, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
        }
        else
        {
            ShowNotice(LoadingMessage, "");
        }
        // Renders dashes and hides the action buttons before any data arrives, so nothing can be
        // edited until a load succeeds.
        Show(null, canEdit: false);

        // Loading is deferred to Loaded so the window appears with the loading notice first.
        Loaded += async (_, _) => await LoadAsync();
    }

    public string AppCode => appCode;

    /// <summary>覚えたスキルを読んで並べます。読めない時は知らせを出します</summary>
    public async Task LoadAsync()
    {
        if (client is null)
        {
            ShowNotice(NotReadyMessage, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
            return;
        }

        var result = await client.LoadSkillsAsync();
        // A success without a value is treated as a failure too. Show is not called, so any rows
        // and edit state from an earlier load stay on screen under the notice.
        if (!result.Succeeded || result.Value is null)
        {
            ShowNotice(result.Message, "いまは見るだけです。つながってから、もう一度この画面を開いてください。");
            return;
        }

        HideNotice();
        Show(result.Value, canEdit: true);
    }

    /// <summary>取って来た一覧・上限を画面に出し、ボタンを出すかどうかを決める。
    /// <paramref name="page"/> が null のときは一覧のない見るだけの状態</summary>
    public void Show(SkillPage? page, bool canEdit)
    {
        this.page = page;
        // Edit is forced off when there is no page, even if the caller asked for it.
        this.canEdit = canEdit && page is not null;

        // The rows are rebuilt from scratch on every call. The grid is bound to this collection,
        // so it refreshes itself.
        rows.Clear();
        foreach (var item in page?.Items ?? [])
        {
            rows.Add(new Row
            {
                Id = item.Id,
                ScopeText = ScopeLabel(item.Scope),
                Text = item.Text,
                ApprovedText = $"{item.ApprovedAtLocal:yyyy-MM-dd HH:mm}　{item.ApprovedBy}",
                UsedCount = item.UsedCount,
            });
        }
        // The empty text distinguishes no page (not connected) from a loaded page with zero
        // skills.
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = page is null
            ? "NWSサーバーにつながってから、一覧が出ます。"
            : "まだ覚えたスキルはありません。";

        CompanyCountText.Text = page is null ? $"— ／ {CompanyLimit} 行" : $"{page.CompanyCount} ／ {CompanyLimit} 行";
        // Clamps the bar value, so for example a count of 530 shows a full bar of 500 while the
        // text still says 530.
        CompanyBar.Value = Math.Min(page?.CompanyCount ?? 0, CompanyLimit);
        CompanyBar.Maximum = CompanyLimit;

        // Level uses integer arithmetic: 400 of 500 gives 4000 >= 4000 and so "near", 399 stays
        // "ok", and 500 or more is "full".
        var level = page is null ? "ok" : Level(page.CompanyCount, CompanyLimit);
        CompanyWarnText.Text = level switch
        {
            "full" => "上限に達したため、新しく覚えられません。不要な物を消してください。",
            "near" => "上限の 8 割を超えました。そろそろ整理してください。",
            _ => "",
        };
        // Any level other than full uses the warning colour, though the text is empty when the
        // level is ok.
        CompanyWarnText.Foreground = (System.Windows.Media.Brush)FindResource(level == "full" ? "NgInk" : "WarnInk");
        CompanyBar.Foreground = (System.Windows.Media.Brush)FindResource(
            level == "full" ? "NgInk" : level == "near" ? "WarnInk" : "Brand");

        // Only the largest per-person count is shown, not each person.
        PersonalCountText.Text = page is null
            ? $"— ／ {PersonalLimit} 行"
            : $"いちばん多い人 {page.PersonalMax} ／ {PersonalLimit} 行";

        EnabledText.Text = page is null ? "—" : page.Enabled ? "使っています" : "止めています";
        EnabledText.Foreground = (System.Windows.Media.Brush)FindResource(
            page is null ? "InkSub" : page.Enabled ? "OkInk" : "WarnInk");
        // The button reads "resume" only when a loaded page says skills are disabled. With no page
        // it shows "stop", but it is hidden then.
        ToggleButton.Content = page?.Enabled == false ? "再開する" : "止める";

        // One flag drives all three action buttons together.
        var enabled = this.canEdit && client is not null && SaveAvailable ? Visibility.Visible : Visibility.Collapsed;
        RetireButton.Visibility = EditButton.Visibility = ToggleButton.Visibility = enabled;
    }

    /// <summary>直す・消す・止めるが動くか</summary>
    public static bool SaveAvailable
    {
        get => true;
    }

    /// <summary>範囲（company 会社／personal 個人）を、画面の言葉で出します</summary>
    public static string ScopeLabel(string scope) => scope switch
    {
        "company" => "会社",
        "personal" => "個人",
        _ => "—",
    };

    /// <summary>行数の今の段（上限の 8 割でそろそろ、上限に達したら）</summary>
    public static string Level(int count, int limit) =>
        count >= limit ? "full" : count * 10 >= limit * 8 ? "near" : "ok";

    /// <summary>画面に出している行</summary>
    public IReadOnlyList<Row> ShownRows => rows;

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The same gate used for button visibility is checked again before acting.
        if (!canEdit || client is null || !SaveAvailable) return;
        if (Rows.SelectedItem is not Row row)
        {
            StatusText.Text = "直す行を、一覧から選んでください。";
            return;
        }

        var next = AskNewText(row.Text);
        // Null means the user cancelled, left the text empty, or left it unchanged, so no request
        // is sent.
        if (next is null) return;
        await EditAsync(row.Id, next);
    }

    private async void Retire_Click(object sender, RoutedEventArgs e)
    {
        if (!canEdit || client is null || !SaveAvailable) return;
        if (Rows.SelectedItem is not Row row)
        {
            StatusText.Text = "消す行を、一覧から選んでください。";
            return;
        }

        // The dialog defaults to No, so pressing Enter does not retire the skill.
        var ask = BrilevioDialog.Show(this, "このスキルを使わなくしますか？\n\n" + row.Text + "\n\n誰がいつ消したかは記録に残ります。",
            "覚えたスキル", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (ask != MessageBoxResult.Yes) return;
        await RetireAsync(row.Id);
    }

    /// <summary>[止める]／[再開する]——会社共通の止め方</summary>
    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (!canEdit || client is null || !SaveAvailable || page is null) return;
        var next = !page.Enabled;
        // Only stopping asks for confirmation. Resuming is sent straight away.
        if (!next)
        {
            var ask = BrilevioDialog.Show(this, "この会社で、覚えたスキルを使うのを止めますか？\n\n止めている間、AI は覚えたスキルを使いません。覚えた文は消えません。",
                "覚えたスキル", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (ask != MessageBoxResult.Yes) return;
        }
        await SetEnabledAsync(next);
    }

    /// <summary>スキルの文を直します。前の文は履歴に残ります</summary>
    public Task EditAsync(Guid skillId, string text) =>
        SendAsync(() => client!.EditSkillAsync(skillId, text), "直しました。前の文は履歴に残ります。");

    /// <summary>スキルを使わなくします。誰がいつ消したかは記録に残ります</summary>
    public Task RetireAsync(Guid skillId) =>
        SendAsync(() => client!.RetireSkillAsync(skillId), "使わなくしました。次から AI は使いません。");

    /// <summary>止める／再開する——会社共通の止め方</summary>
    public Task SetEnabledAsync(bool enabled) =>
        SendAsync(
            () => client!.SetSkillsEnabledAsync(enabled),
            enabled ? "再開しました。次から AI は覚えたスキルを使います。"
                    : "止めました。再開するまで AI は覚えたスキルを使いません。");

    private async Task SendAsync(Func<Task<AppPermissionResult<string>>> send, string done)
    {
        if (!canEdit || client is null || !SaveAvailable) return;

        // The buttons are disabled while the request is in flight so a second click cannot send a
        // duplicate.
        Button[] buttons = [EditButton, RetireButton, ToggleButton];
        foreach (var button in buttons) button.IsEnabled = false;
        var result = await send();
        foreach (var button in buttons) button.IsEnabled = true;

        // On failure the server message replaces the status and the list is not reloaded.
        if (!result.Succeeded)
        {
            StatusText.Text = result.Message;
            return;
        }

        // The list is reloaded before the status is set, so the completion message appears on the
        // refreshed list. LoadAsync does not write StatusText.
        await LoadAsync();
        StatusText.Text = done;
    }

    /// <summary>新しい文を打ち込んでもらう（モーダル）。空で OK・変わっていない OK は null——直さずに帰る</summary>
    private string? AskNewText(string current)
    {
        // The editor starts with the current text, and multi-line input is allowed.
        var box = new TextBox
        {
            Text = current,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var ok = new Button { Content = "直す", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        // IsCancel lets Esc or this button close the dialog with a non-true result.
        var cancel = new Button { Content = "やめる", MinWidth = 90, IsCancel = true };
        ok.SetResourceReference(StyleProperty, "BrilevioButtonPrimary");
        cancel.SetResourceReference(StyleProperty, "BrilevioButton");

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "新しい文を書いてください。前の文は履歴に残ります。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        panel.Children.Add(box);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, cancel },
        });

        var dialog = new Window
        {
            Title = "スキルを直す",
            Owner = this,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = panel,
        };
        // 色と形はアプリの資源（起動時に取り込んだ A01Theme）から引く
        dialog.SetResourceReference(BackgroundProperty, "PageBg");
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        ok.Click += (_, _) => { dialog.DialogResult = true; };
        // Selecting all on open means typing replaces the old text at once.
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };

        if (dialog.ShowDialog() != true) return null;
        var next = box.Text.Trim();
        // Both sides are trimmed before comparing, so "abc " against "abc" counts as unchanged and
        // returns null.
        return next.Length == 0 || next == current.Trim() ? null : next;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowNotice(string message, string next)
    {
        // The second line tells the user what to do next. LoadAsync passes an empty string while
        // loading.
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        NoticeBox.Visibility = Visibility.Visible;
    }

    public void HideNotice()
    {
        // Only the notice box is hidden, and its texts stay as they were.
        NoticeBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>一覧の一行</summary>
    public sealed class Row
    {
        /// <summary>
        /// Each row holds values already formatted for display, with the scope label and the
        /// approval time plus approver combined into one string.
        /// </summary>
        public required Guid Id { get; init; }
        public required string ScopeText { get; init; }
        public required string Text { get; init; }
        public required string ApprovedText { get; init; }
        public required int UsedCount { get; init; }
    }
}
