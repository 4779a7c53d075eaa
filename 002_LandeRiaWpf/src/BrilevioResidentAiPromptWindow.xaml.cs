using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// すべてのアプリの AI に渡す、会社共通の指示（常駐 AI のプロンプト）を書く管理者の画面。
/// 読んで、直して、［保存］で NWSサーバーに送ります。［元に戻す］で読んだ時の文に戻します。
/// </summary>
public partial class BrilevioResidentAiPromptWindow : Window
{
    public const string NotReadyMessage = "NWSサーバーにつながってから、AI への指示を書けます。";
    public const string LoadingMessage = "NWSサーバーから今の指示を読んでいます…";
    public const string ReopenHint = "いまは見るだけです。つながってから、もう一度この画面を開いてください。";

    private readonly string appCode;
    private readonly string appName;
    private readonly AppPermissionClient? client;

    /// <summary>読んだ時の中身。null の間は読めていない（見るだけ）。</summary>
    private ResidentAiPrompt? loaded;
    private bool quiet;

    public BrilevioResidentAiPromptWindow(string appCode, string appName, AppPermissionClient? client = null)
    {
        this.appCode = appCode;
        this.appName = appName;
        this.client = client ?? AppPermissionClient.FromEnvironment();
        InitializeComponent();
        AdminFrame.Apply(this, appCode, null);
        UnsavedGuard.Attach(this, () => HasChanges);

        ShowNotice(this.client is null ? NotReadyMessage : LoadingMessage, this.client is null ? ReopenHint : "");
        Show(null);
        Loaded += async (_, _) => await LoadAsync();
    }

    public string AppCode => appCode;

    public string AppName => appName;

    /// <summary>読んだ時の文から変えたか。前後の空白だけの違いは変えたとみなさない。</summary>
    public bool HasChanges => loaded is not null && PromptText.Text.Trim() != loaded.Prompt.Trim();

    /// <summary>今の指示を読み、画面に出します。読めない時は今の文を残し、知らせだけを出します。</summary>
    public async Task LoadAsync()
    {
        if (client is null)
        {
            ShowNotice(NotReadyMessage, ReopenHint);
            return;
        }
        var result = await client.LoadResidentAiPromptAsync(CancellationToken.None);
        if (!result.Succeeded || result.Value is null)
        {
            ShowNotice(result.Message, ReopenHint);
            return;
        }
        HideNotice();
        Show(result.Value);
    }

    /// <summary>読んだ中身を出す。null は「まだ読めていない」見るだけの状態。</summary>
    public void Show(ResidentAiPrompt? prompt)
    {
        loaded = prompt;
        // Setting Text fires TextChanged; quiet keeps that from counting as an edit.
        quiet = true;
        PromptText.Text = prompt?.Prompt ?? "";
        quiet = false;
        PromptText.IsReadOnly = prompt is null || client is null;
        UpdatedText.Text = UpdatedLabel(prompt);
        ShowButtons();
    }

    /// <summary>最後に保存した日時と人。</summary>
    public static string UpdatedLabel(ResidentAiPrompt? prompt)
    {
        if (prompt is null) return "NWSサーバーにつながってから出ます。";
        if (!DateTime.TryParse(prompt.UpdatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
            return prompt.Prompt.Length == 0 ? "まだ書いていません。" : "";
        var by = string.IsNullOrWhiteSpace(prompt.UpdatedBy) ? "" : "　" + prompt.UpdatedBy;
        return $"最後に保存：{at.ToLocalTime():yyyy-MM-dd HH:mm}{by}";
    }

    // 書くと［保存］［元に戻す］が出る
    private void ShowButtons()
    {
        var shown = HasChanges && client is not null ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = RevertButton.Visibility = shown;
    }

    private void Prompt_Changed(object sender, TextChangedEventArgs e)
    {
        if (quiet || SaveButton is null) return;
        StatusText.Text = "";
        ShowButtons();
    }

    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        Show(loaded);
        StatusText.Text = "保存する前に戻しました。";
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    /// <summary>
    /// 書いた指示を送ります。AI の種類と禁止事項は読んだ時のまま送り返します。
    /// 止まった時は、書いた文を消しません。
    /// </summary>
    public async Task SaveAsync()
    {
        if (client is null || loaded is null || !HasChanges) return;
        SaveButton.IsEnabled = RevertButton.IsEnabled = false;
        var text = PromptText.Text.Trim();
        var result = await client.SaveResidentAiPromptAsync(
            text, loaded.AiProvider, CancellationToken.None, loaded.Prohibitions);
        SaveButton.IsEnabled = RevertButton.IsEnabled = true;
        if (!result.Succeeded)
        {
            StatusText.Text = result.Message;
            return;
        }
        // The saved text becomes the baseline even if the reload below fails; the reload then
        // brings the date and person the server now holds.
        Show(loaded with { Prompt = text });
        await LoadAsync();
        StatusText.Text = !string.IsNullOrEmpty(result.Value) ? result.Value : "保存しました。";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    public void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
