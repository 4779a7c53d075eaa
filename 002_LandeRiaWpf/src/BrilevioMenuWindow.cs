using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// 社員の入口「IXVOFEN メニュー」。使えるアプリのボタン、お試しの期限、自分の AI 使用量と、
/// 本人の用事（AI への自分の指示・覚えたスキル・AI に勉強してほしい事・パスワード）を並べる。
/// アプリの中身と本人の用事の開き方は呼ぶ側（BrilevioAppBroker）が決める。
/// </summary>
public sealed class BrilevioMenuWindow : Window
{
    private readonly StackPanel _apps = new();
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Collapsed };
    private readonly TextBlock _server = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _usage = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
    private readonly WrapPanel _personal = new() { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };

    /// <summary>［自分のパスワードを変える］を押した時。</summary>
    public event Action? PasswordRequested;

    /// <summary>［AI への自分の指示］を押した時。</summary>
    public event Action? AiPromptRequested;

    public BrilevioMenuWindow(string displayName)
    {
        Title = "IXVOFEN メニュー";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Apply(this);

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
        body.Children.Add(new TextBlock { Text = "IXVOFEN メニュー", FontSize = 20, FontWeight = FontWeights.Bold });
        body.Children.Add(new TextBlock { Text = displayName + " さん", FontSize = 14, Margin = new Thickness(0, 4, 0, 0) });

        // お試しの期限は、NWSサーバーが答えたログインの時だけ分かる。
        var central = BrilevioLoginWindow.LastCentralSession;
        var contract = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        ContractLine.Apply(contract, ContractLine.ForStaff(central?.ContractKind, central?.ContractEndDate, central?.ContractDaysLeft));
        body.Children.Add(contract);
        // NWSサーバーからの社員へのお知らせ（SessionGate が掲示板に入れた物）は、前に出るたびに読み直す。
        body.Children.Add(_server);
        Activated += (_, _) => ShowServerNotices();
        _usage.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
        body.Children.Add(_usage);

        body.Children.Add(new TextBlock { Text = "使えるアプリ", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 6) });
        body.Children.Add(_note);
        body.Children.Add(_apps);

        _personal.Children.Add(Small("AI への自分の指示", "L10-AIPROMPT", () => AiPromptRequested?.Invoke()));
        _personal.Children.Add(Small("覚えたスキル", "L10-SKILLS", () => MySkills.Open(this)));
        _personal.Children.Add(Small("AI に勉強してほしい事", "L10-AIREQUESTS", () => AiRequestsUi.OpenStaff(this)));
        _personal.Children.Add(Small("自分のパスワードを変える", "L10-PASSWORD", () => PasswordRequested?.Invoke()));
        body.Children.Add(_personal);

        var bottom = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        bottom.Children.Add(Small("共有フォルダーにつなぐ", "L10-SHARE", () => ShareCredentials.Reenter(this, DiskWatch.ShareRoot())));
        bottom.Children.Add(Small("ログアウトして閉じる", "L10-LOGOUT", Close));
        body.Children.Add(bottom);

        Content = body;
        // 社員向けなので管理者の帯は付かず、AI チャットだけが横に付く（AdminFrame.Screens）。
        AdminFrame.Apply(this);
    }

    /// <summary>本人の用事のボタン（パスワード・AI への指示など）を出すか。NWSサーバーのログインの時だけ出す。</summary>
    public bool ShowPersonalButtons
    {
        get => _personal.Visibility == Visibility.Visible;
        set => _personal.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>アプリのボタンを 1 つ足す。subLabel が空なら 1 行だけ。</summary>
    public void AddApp(string label, string subLabel, Action open)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = label, FontSize = 16 });
        if (!string.IsNullOrEmpty(subLabel))
            text.Children.Add(new TextBlock { Text = subLabel, FontSize = 11, FontWeight = FontWeights.Normal });
        var button = new Button
        {
            Content = text,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Theme.Primary(button);
        AutomationProperties.SetAutomationId(button, "L10-APP-" + _apps.Children.Count);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => open();
        _apps.Children.Add(button);
    }

    /// <summary>アプリの一覧の上に出す知らせ（使えるアプリが無い時など）。</summary>
    public void SetNote(string text)
    {
        _note.Text = text;
        _note.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>自分の AI 使用量の行。空か null なら出さない。</summary>
    public void SetUsage(string? text)
    {
        _usage.Text = text ?? "";
        _usage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>掲示板（EmployeeNoticeBoard）のサーバーからの知らせを出す。無ければ隠す。</summary>
    private void ShowServerNotices()
    {
        var texts = EmployeeNoticeBoard.Server.Select(n => n.Text).Where(t => t.Length > 0).ToList();
        _server.Text = string.Join("\n", texts);
        _server.Visibility = texts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Button Small(string label, string automationId, Action click)
    {
        var button = new Button { Content = label, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 8) };
        Theme.Normal(button);
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => click();
        return button;
    }
}
