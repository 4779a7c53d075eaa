/*
 * Loads a company's device enrollment settings through a `CompanySettingsClient`, fills the
 * checkboxes, radio buttons, text boxes and lists from the returned page, and lets an editor
 * change rules, manage network ranges, issue and revoke first codes, and open or close the
 * temporary window. The `loading` flag keeps change handlers quiet while `LoadAsync` writes into
 * controls, and `canEdit` gates the buttons and inputs. Each server action ends with
 * `RefreshAsync`, which rebuilds the whole view from the server's new state. Status and notice
 * text set after that reload survive it, because `LoadAsync` hides the notice and rewrites the
 * status itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// サーバー設定の「自動承認」タブ。
/// 03_サーバー設定の負担軽減設計.md §2/§3 が決めた操作を、担当者が
/// どう見てどう動かすかを 02_サーバー設定画面の操作と文言.md に従って並べる。
/// </summary>
public partial class DeviceRulesPanel : UserControl
{
    /// <summary>
    /// Stays null until `LoadAsync` receives a client, and every action handler returns early while
    /// it is null.
    /// </summary>
    private CompanySettingsClient? client;
    /// <summary>
    /// Holds the last successfully loaded snapshot. While it is null, `HasChanges` is false and
    /// `SaveAsync` does nothing.
    /// </summary>
    private CompanySettingsPage? page;
    private bool canEdit;
    /// <summary>
    /// Starts true so that events raised while `InitializeComponent` and `LoadAsync` set control
    /// values do not run `UpdateDirty` against a missing or stale page.
    /// </summary>
    private bool loading = true;
    private const string ReadOnlyHint = "いまは見るだけです。";

    public DeviceRulesPanel()
    {
        InitializeComponent();
        // Starts read-only, with panels matching the default radio selection, until a load
        // succeeds.
        SetCanEdit(false);
        ShowMethodPanels();
    }

    // ==== 読み込み ====
    public async Task LoadAsync(CompanySettingsClient? client)
    {
        this.client = client;
        loading = true;
        // Clearing the page and filling every list with placeholder text first means a failed or
        // offline load never leaves the previous data on screen.
        page = null;
        HideNotice();
        NetworkList.ItemsSource = new[] { "NWSサーバーにつながってから出ます" };
        ShowPersonalPc(Array.Empty<string>(), "NWSサーバーにつながってから出ます。");
        CodeList.ItemsSource = new[] { "NWSサーバーにつながってから出ます" };

        if (client is null)
        {
            ShowNotice(
                "NWSサーバーにつながっていないため、IXVOFEN 設定は変えられません。" +
                "つながってから、もう一度開いてください。",
                ReadOnlyHint);
            SetCanEdit(false);
            loading = false;
            ShowMethodPanels();
            return;
        }

        var loaded = await client.LoadAsync();
        if (!loaded.Succeeded || loaded.Value is null)
        {
            // Only an offline failure adds the read-only hint as a second line. Other failures
            // show just the server message.
            ShowNotice(loaded.Message, loaded.Failure == AppPermissionFailure.Offline ? ReadOnlyHint : "");
            SetCanEdit(false);
            loading = false;
            ShowMethodPanels();
            return;
        }

        page = loaded.Value;
        var s = page.Settings;
        // The saved method string then picks one radio button. Any value other than the three
        // named ones checks `MethodCode`, which matches the "FirstCode" fallback in `Method`.
        RegisteredOnlyBox.IsChecked = s.RegisteredPcOnly;
        (s.EnrollmentMethod switch
        {
            "PreRegistered" => MethodPre,
            "Provisional" => MethodProvisional,
            "Window" => MethodWindow,
            _ => MethodCode,
        }).IsChecked = true;
        WindowMinutesBox.Text = s.WindowMinutes.ToString();
        // Any scope other than "Selected", including null, is shown as All.
        ScopeAll.IsChecked = s.WindowScope != "Selected";
        ScopeSelected.IsChecked = s.WindowScope == "Selected";
        // A null maximum leaves the box empty, and `Max()` turns an empty box back into null.
        WindowMaxBox.Text = s.WindowMaxDevices?.ToString() ?? "";

        NetworkList.ItemsSource = page.Networks.Select(n => n.Cidr).ToList();
        NetworkEmptyNote.Visibility = page.Networks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ShowPersonalPc(
            page.PersonalPcUsers.Select(u => u.Email).ToList(),
            "まだいません。");

        // When codes exist, each row index equals its index in `FirstCodes`. The revoke handlers
        // depend on this and check against `Count`, so the single placeholder row at index 0 with
        // `Count` 0 is rejected.
        CodeList.ItemsSource = page.FirstCodes.Count == 0
            ? new[] { "まだありません" }
            : page.FirstCodes.Select(c => $"{StateText(c.State)}　{(c.GivenTo.Length == 0 ? "（渡す相手は未記入）" : c.GivenTo)}　期限 {Local(c.ExpiresAtUtc)}").ToList();

        WindowStateText.Text = page.WindowOpen
            ? "開いています（" + Local(s.WindowOpenUntilUtc) + " まで）"
            : "閉じています";

        // Hidden on every reload. `IssueCode_Click` sets it again after its own refresh, so a new
        // code stays visible only until the next load.
        IssuedCodeText.Visibility = Visibility.Collapsed;
        // `canEdit` must be set before `ShowMethodPanels`, which reads it. `UpdateDirty` runs
        // last, so the save button reflects the freshly loaded values.
        SetCanEdit(true);
        loading = false;
        ShowMethodPanels();
        UpdateDirty();
    }

    private Task RefreshAsync() => LoadAsync(client);

    /// <summary>
    /// Any state not listed, including null, shows the expired text.
    /// </summary>
    private static string StateText(string state) => state switch
    {
        "Active" => "使える",
        "Used" => "使用済み",
        "Revoked" => "止めた",
        _ => "期限切れ",
    };

    /// <summary>
    /// `RoundtripKind` keeps a trailing Z or offset, so `ToLocalTime` shifts from UTC to the local
    /// clock before formatting as month/day hour:minute. Text that does not parse shows a dash.
    /// </summary>
    private static string Local(string utc) =>
        DateTime.TryParse(utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("MM/dd HH:mm")
            : "—";

    // ==== 取り方（01 §2）によって見えるものを変える ====
    private string Method =>
        MethodPre.IsChecked == true ? "PreRegistered" :
        MethodProvisional.IsChecked == true ? "Provisional" :
        MethodWindow.IsChecked == true ? "Window" : "FirstCode";

    /// <summary>いま選んでいる取り方だけ、数値の欄を見せる。</summary>
    private void ShowMethodPanels()
    {
        CodePanel.Visibility = Method == "FirstCode" ? Visibility.Visible : Visibility.Collapsed;
        WindowPanel.Visibility = Method == "Window" ? Visibility.Visible : Visibility.Collapsed;
        ProvisionalText.Visibility = Method == "Provisional" ? Visibility.Visible : Visibility.Collapsed;
        // The open button follows the saved method, not the radio currently checked, so choosing
        // Window without saving does not enable it. The close button needs only an open window.
        // With no page, both stay disabled.
        var savedAsWindow = page?.Settings.EnrollmentMethod == "Window";
        OpenWindowButton.IsEnabled = canEdit && savedAsWindow && page?.WindowOpen == false;
        CloseWindowButton.IsEnabled = canEdit && page?.WindowOpen == true;
    }

    private void Method_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores radio events raised while `LoadAsync` sets the saved method.
        if (loading) return;
        ShowMethodPanels();
        UpdateDirty();
    }

    /// <summary>
    /// Two overloads let checkboxes and radios (routed events) and text boxes (`TextChanged`) share
    /// one handler name.
    /// </summary>
    private void Dirty(object sender, RoutedEventArgs e) { if (!loading) UpdateDirty(); }
    private void Dirty(object sender, TextChangedEventArgs e) { if (!loading) UpdateDirty(); }

    /// <summary>いま画面にある値が、読み込んだときと違うか。</summary>
    public bool HasChanges =>
        page is not null &&
        BrilevioCompanySettingsWindow.IsDirty(
            page.Settings,
            page.Settings.DataFolder,
            RegisteredOnlyBox.IsChecked == true,
            Method,
            WindowMinutesBox.Text,
            ScopeSelected.IsChecked == true ? "Selected" : "All",
            WindowMaxBox.Text);

    /// <summary>保存ボタンの出し方と、変わっていることのお知らせ（02 §7）。</summary>
    private void UpdateDirty()
    {
        // With no page, `HasChanges` is false, so the button is disabled and the status reads as
        // unchanged.
        SaveRulesButton.IsEnabled = canEdit && HasChanges;
        StatusText.Text = HasChanges
            ? "変わった所があります。保存すると次のログインから効きます。"
            : "変わった所はありません。";
    }

    // ==== A. 会社のネットワーク（01 §3）====
    private void Network_Changed(object sender, TextChangedEventArgs e)
    {
        // Blank text shows no format hint, and only text that passes `IsCidr` enables Add.
        AddNetworkButton.IsEnabled = canEdit && IsCidr(NetworkBox.Text);
        NetworkFormatHint.Visibility = NetworkBox.Text.Trim().Length > 0 && !IsCidr(NetworkBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>IPv4 のアドレスか、/0..32 のまとめ方（例 203.0.113.0/24）か。</summary>
    public static bool IsCidr(string text)
    {
        // Null is treated as empty, which then fails the four-part check.
        var s = (text ?? "").Trim();
        var slash = s.IndexOf('/');
        var address = slash < 0 ? s : s[..slash];
        var prefix = 32;
        if (slash >= 0 && (!int.TryParse(s[(slash + 1)..], out prefix) || prefix is < 0 or > 32)) return false;
        var parts = address.Split('.');
        return parts.Length == 4 && parts.All(p =>
            int.TryParse(p, out var n) && n is >= 0 and <= 255 && p == n.ToString());
    }

    private async void AddNetwork_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        // The box is cleared only after success, so rejected input stays there to correct.
        var added = await client.AddNetworkAsync(NetworkBox.Text.Trim());
        if (!added.Succeeded) { ShowNotice(added.Message, ""); return; }
        NetworkBox.Text = "";
        await RefreshAsync();
        // Written after the refresh, so it replaces the "no changes" text that `LoadAsync` leaves
        // through `UpdateDirty`.
        StatusText.Text = "ネットワークの範囲を足しました。";
    }

    private void NetworkList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RemoveNetworkButton.IsEnabled = canEdit && NetworkList.SelectedItem is string s && IsCidr(s);

    private async void RemoveNetwork_Click(object sender, RoutedEventArgs e)
    {
        if (client is null || NetworkList.SelectedItem is not string cidr) return;
        var removed = await client.RemoveNetworkAsync(cidr);
        if (!removed.Succeeded) { ShowNotice(removed.Message, ""); return; }
        await RefreshAsync();
        StatusText.Text = "ネットワークの範囲を消しました。記録は残っています。";
    }

    /// <summary>今使っている回線をそのまま足す（01 §3）。</summary>
    private async void MyAddress_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        // Disabled during the two server calls to stop repeat clicks. The `finally` block restores
        // it from `canEdit`, which the refresh may have changed.
        MyAddressButton.IsEnabled = false;
        try
        {
            var me = await client.MyAddressAsync();
            if (!me.Succeeded) { ShowNotice(me.Message, ""); return; }
            // An address is added only when the server reports it as the outer address and it also
            // passes `IsCidr`. Otherwise the fixed guidance text is shown.
            if (!me.Value.Outer || !IsCidr(me.Value.Cidr))
            {
                ShowNotice(NotOuterText, "");
                return;
            }
            var added = await client.AddNetworkAsync(me.Value.Cidr);
            if (!added.Succeeded) { ShowNotice(added.Message, ""); return; }
            HideNotice();
            await RefreshAsync();
            StatusText.Text = $"今の外側の番号（{me.Value.Cidr}）を足しました。";
        }
        finally { MyAddressButton.IsEnabled = canEdit; }
    }

    public const string NotOuterText =
        "今は会社の外側の番号が分かりませんでした。会社の固定 IP が分かる時は、上の欄に入れて［追加］を押してください。";

    // ==== B. 個人用 PC（01 §4、変えない）====
    private void ShowPersonalPc(IReadOnlyList<string> emails, string emptyText)
    {
        var has = emails.Count > 0;
        // With no emails, the list is cleared and hidden, and the empty text is shown in its
        // place.
        PersonalPcList.ItemsSource = has ? emails : null;
        PersonalPcList.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        PersonalPcEmpty.Text = emptyText;
        PersonalPcEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
    }

    // ==== C. 自動承認のしかた（01 §2）====
    private async void IssueCode_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        // 相手の名前が分からないと
        //   どの行を止めるか決められないので、発行の時点で入力を求める（02_…§4）。
        if (GivenToBox.Text.Trim().Length == 0)
        {
            ShowNotice("渡す相手（お名前など）を入れてから、「初回コードを出す」を押してください。", "");
            GivenToBox.Focus();
            return;
        }
        var issued = await client.IssueFirstCodeAsync(GivenToBox.Text.Trim());
        if (!issued.Succeeded || issued.Value is null)
        {
            ShowNotice(issued.Message, "");
            return;
        }
        // Read before the refresh, then shown only in this text block. The next load hides it
        // again.
        var code = issued.Value.PlainCode;
        await RefreshAsync();
        // 「どこへ」「何を」渡せばいいのかが分かるように、02_…§4 の文言に従って出す。
        IssuedCodeText.Text = "初回コード：" + code + "　画面を閉じると見えなくなります。相手にお伝えください。";
        IssuedCodeText.Visibility = Visibility.Visible;
        StatusText.Text = issued.Value.Message;
    }

    private void CodeList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RevokeCodeButton.IsEnabled = canEdit && page is not null &&
                                     CodeList.SelectedIndex >= 0 && CodeList.SelectedIndex < page.FirstCodes.Count &&
                                     page.FirstCodes[CodeList.SelectedIndex].State == "Active";

    /// <summary>止める行がどの行かを見て確認できるように、
    /// どんな初回コードを止めるのかを、相手の名前入りで出す。</summary>
    public static string RevokeConfirmText(string? givenTo) =>
        (string.IsNullOrWhiteSpace(givenTo) ? "この" : givenTo!.Trim() + " の") + "初回コードを止めますか？\n止めると、このコードでは登録できなくなります。";

    private async void RevokeCode_Click(object sender, RoutedEventArgs e)
    {
        if (client is null || page is null ||
            CodeList.SelectedIndex < 0 || CodeList.SelectedIndex >= page.FirstCodes.Count) return;
        // The dialog defaults to No, and any answer other than Yes stops here.
        if (BrilevioDialog.Show(Window.GetWindow(this), RevokeConfirmText(page.FirstCodes[CodeList.SelectedIndex].GivenTo), "初回コードを止める",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The `CodeId` comes from the row at the selected index in the page loaded before the
        // click.
        var revoked = await client.RevokeFirstCodeAsync(page.FirstCodes[CodeList.SelectedIndex].CodeId);
        if (!revoked.Succeeded) { ShowNotice(revoked.Message, ""); return; }
        await RefreshAsync();
        StatusText.Text = "初回コードを止めました。";
    }

    // ==== 上限つき一時受付（01 §5）====
    private async void OpenWindow_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        var opened = await client.OpenWindowAsync();
        if (!opened.Succeeded) { ShowNotice(opened.Message, ""); return; }
        await RefreshAsync();
        StatusText.Text = "受付を開けました。";
    }

    private async void CloseWindow_Click(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        var closed = await client.CloseWindowAsync();
        if (!closed.Succeeded || closed.Value is null) { ShowNotice(closed.Message, ""); return; }
        await RefreshAsync();
        // Lists each device as PC name followed by email in brackets, joined by ・. It is shown
        // after the refresh because `LoadAsync` hides the notice.
        var detail = closed.Value.Devices.Count == 0
            ? "開けていた間に入った端末はありません。"
            : "開けていた間に入った端末：" + string.Join("・", closed.Value.Devices.Select(d => d.PcName + "（" + d.Email + "）"));
        ShowNotice("受付を閉じました。", detail);
    }

    /// <summary>
    /// Text that is blank or not a number becomes 0.
    /// </summary>
    private int Minutes() => int.TryParse(WindowMinutesBox.Text.Trim(), out var n) ? n : 0;
    private string Scope() => ScopeSelected.IsChecked == true ? "Selected" : "All";
    /// <summary>
    /// Text that is blank or not a number becomes null.
    /// </summary>
    private int? Max() => int.TryParse(WindowMaxBox.Text.Trim(), out var n) ? n : null;

    // ==== 保存 ====
    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    /// <summary>保存。よみとり専用や取り込み前は何もしない。成功したら true。</summary>
    public async Task<bool> SaveAsync()
    {
        // Returns false without calling the server when the panel is read-only or nothing has
        // loaded.
        if (!canEdit || client is null || page is null) return false;
        var saved = await client.SaveAsync(
            page.Settings.DataFolder,
            RegisteredOnlyBox.IsChecked == true,
            Method,
            Minutes(),
            Scope(),
            Max());
        if (!saved.Succeeded) { ShowNotice(saved.Message, ""); return false; }
        HideNotice();
        await RefreshAsync();
        StatusText.Text = "保存しました。次のログインから効きます。";
        return true;
    }

    // ==== 共通 ====
    private void SetCanEdit(bool value)
    {
        canEdit = value;
        var visibility = value ? Visibility.Visible : Visibility.Collapsed;
        // When read-only, the action buttons are hidden entirely, while the inputs below stay
        // visible but disabled.
        SaveRulesButton.Visibility = AddNetworkButton.Visibility = RemoveNetworkButton.Visibility =
            MyAddressButton.Visibility = RevokeCodeButton.Visibility =
            OpenWindowButton.Visibility = CloseWindowButton.Visibility = visibility;
        foreach (Control c in new Control[]
        {
            RegisteredOnlyBox, MethodPre, MethodCode, MethodProvisional, MethodWindow,
            WindowMinutesBox, ScopeAll, ScopeSelected, WindowMaxBox, NetworkBox, GivenToBox,
        })
            c.IsEnabled = value;
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        // An empty or whitespace second line is collapsed, so only the main message shows.
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
