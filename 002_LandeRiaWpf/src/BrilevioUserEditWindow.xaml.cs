/*
 * A WPF dialog that registers a new employee, edits an existing one, or resets only the password;
 * the constructor picks the mode from editingUser and passwordOnly and hides the fields that mode
 * does not use. Every input change goes through UpdateSaveButton, which recomputes whether Save is
 * allowed and shows the email, name, date and password messages. Save_Click checks free disk
 * space, sets Busy, awaits SaveCoreAsync and then restores the buttons; Finish clears busy and
 * closes with a dialog result. The static helpers build the Japanese message lines and undo
 * registration or role and status changes on the server. A text Snapshot of the inputs, taken as
 * baseline, drives the unsaved-changes guard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandeRia.Storage;

namespace LandeRia.Wpf;

public partial class BrilevioUserEditWindow : Window
{
    /// <summary>
    /// Required, since the constructor throws on null. Besides storing users, it supplies the
    /// database for the profile repository, the path for the disk check, and the lists behind the
    /// admin-limit and duplicate checks.
    /// </summary>
    private readonly UserRepository users;
    private readonly LoginPolicy policy;
    /// <summary>
    /// Null means registering a new employee. Otherwise it is the employee being edited, unless
    /// passwordOnly is also set.
    /// </summary>
    private readonly StoredUser? editingUser;
    /// <summary>
    /// When true, it overrides editing: only the two password boxes decide whether Save is enabled,
    /// and the date and admin checks are skipped.
    /// </summary>
    private readonly bool passwordOnly;
    private readonly bool protectAdminRole;
    private readonly ProvisionUserService? provisioning;
    private readonly AppPermissionClient server;
    private readonly ProvisionAdminSession? provisionSession;
    private readonly UserProfileRepository profiles;

    /// <summary>
    /// AdminLimitText compares the count of enabled admins against this value. Once that count
    /// reaches it, registering a new admin or promoting a user is blocked.
    /// </summary>
    public const int MaxAdmins = 2;
    /// <summary>管理者が上限ぴったりの時の案内（社員の登録も直しも、同じ文）。</summary>
    public const string AdminLimitNext = "この社員は「利用者」で登録してください。";
    /// <summary>管理者の印を選んだ時、ここで決まることを静かに知らせる（止めない）。</summary>
    public const string AdminWarning = "管理者は、社員の登録・停止と IXVOFEN の設定の全部ができます";
    /// <summary>
    /// Becomes true when the name box loses focus or holds text, and is never reset. This keeps the
    /// empty-name message hidden on a fresh form until the user has been in that field.
    /// </summary>
    private bool nameTouched;
    /// <summary>
    /// Read by the Closing handler to cancel closing while a save runs. Finish clears it directly,
    /// so its own close is not cancelled.
    /// </summary>
    private bool busy;
    private const string 空 = "";
    public const string AddedToCompanyKind = "added-to-company";
    public const string PasswordLinkKind = "password-link";
    public const string InviteSentNeutralText = "本人に、案内のメールを送りました（まだパスワードが無い人にはパスワードを決めるリンク、もうパスワードがある人には今のパスワードのまま入れる知らせです）。";
    public const string DeniedText = "管理者の確かめが切れました。この窓を閉じて、［社員を追加］から開き直してください。";
    public const string UndoneText = "登録できませんでした（何も登録していません）。";
    private string? 今の番号;
    private string? 今の番号のアドレス;
    private string? 送った番号;
    public const string PendingWriteFailedText = "登録の準備ができませんでした（控えを書けません）。データの保存領域につながっているかを確かめてください。";
    public const string InvitedOfflineText = "NWSサーバーにつながっていないので、まだパスワードを決めていない社員は直せません。";
    public const string OtherAdminChangedText = "ほかの管理者が同じ社員を変えました。一覧を開き直して確かめてください。";
    public const string UnknownResultText = "NWSサーバーの返事が届かず、登録できたかを確かめられませんでした。一覧でこの社員が赤い「登録が途中で止まっています」になっていたら、［やり直す］か［取り消す］を押してください。";
    public const string ProfileFailedText = "社員を登録しました。生年月日などの項目は保存できませんでした。一覧で社員を選び、［社員を直す］で入れ直してください。";
    /// <summary>
    /// The Snapshot text at the end of construction, or again after Prefill. The input counts as
    /// unsaved only when the current Snapshot differs from it.
    /// </summary>
    private string baseline = "";

    public event EventHandler? OpenUsersRequested;
    public event EventHandler<string>? AiChatSendRequested;
    public event EventHandler<string>? AiWorkspaceOpenRequested;

    public BrilevioUserEditWindow(UserRepository users, LoginPolicy? policy = null,
        StoredUser? editingUser = null, bool passwordOnly = false, bool protectAdminRole = false,
        ProvisionUserService? provisioning = null, ProvisionAdminSession? provisionSession = null)
    {
        this.users = users ?? throw new ArgumentNullException(nameof(users));
        this.policy = policy ?? new LoginPolicy();
        this.editingUser = editingUser;
        this.passwordOnly = passwordOnly;
        this.protectAdminRole = protectAdminRole;
        this.provisioning = provisioning;
        // The server client comes from the environment rather than from a parameter, unlike
        // provisioning and the session.
        this.server = AppPermissionClient.FromEnvironment();
        this.provisionSession = provisionSession;
        this.profiles = new UserProfileRepository(users.Database);
        // Controls exist only after InitializeComponent. FillProfileChoices must run before
        // ShowProfile, because ShowProfile can select only values already added to the lists.
        InitializeComponent();
        if (!passwordOnly)
            AdminFrame.Apply(this, last: editingUser is null ? null : "社員を直す");
        FillProfileChoices();

        if (passwordOnly)
        {
            Title = "パスワードを作り直す";
            HeadingText.Text = "パスワードを作り直す";
            SubText.Text = "新しいパスワードを 2 回入れて［保存］を押してください。";
            EmailExample.Visibility = NameExample.Visibility = Visibility.Collapsed;
            SaveButton.Content = "保存";
            UserNameBox.Text = editingUser?.UserName ?? "";
            DisplayNameBox.Text = editingUser?.DisplayName ?? "";
            UserNameBox.IsEnabled = false;
            UserNameBox.Visibility = DisplayNameBox.Visibility = RoleBox.Visibility = Visibility.Collapsed;
            ProfilePanel.Visibility = Visibility.Collapsed;
            // Rows 0, 2 and 4 of the form grid are hidden. HideLabels hides every element in those
            // rows, not just the label text.
            HideLabels(0, 2, 4); // メール・名前・役割の見出し（上の見出しで分かる）
        }
        else if (editingUser is not null)
        {
            Title = "社員を直す";
            HeadingText.Text = "社員を直す";
            SubText.Text = "社員の情報を直して［保存］を押してください。";
            SaveButton.Content = "保存";
            UserNameBox.Text = editingUser.UserName;
            DisplayNameBox.Text = editingUser.DisplayName;
            UserNameBox.IsEnabled = false;
            EmailExample.Visibility = Visibility.Collapsed;
            // Index 1 is the admin item and index 0 the user item, the same mapping Prefill uses;
            // SelectedRole reads the item's Tag instead.
            RoleBox.SelectedIndex = editingUser.Role == UserRole.Admin ? 1 : 0;
            StatusBox.SelectedIndex = editingUser.IsEnabled ? 0 : 1;
            // A user with Id 0 gets no profile panel. Any other user's saved profile is loaded by
            // user name into the combos.
            if (editingUser.Id == 0)
                ProfilePanel.Visibility = Visibility.Collapsed;
            else
                ShowProfile(profiles.Get(editingUser.UserName));
            PasswordLabel.Visibility = ConfirmLabel.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = ConfirmInput.Visibility = Visibility.Collapsed;
        }
        else if (provisioning is not null)
        {
            // 追加の受付口では、パスワードを作る欄を出さない。
            PasswordLabel.Visibility = ConfirmLabel.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = ConfirmInput.Visibility = Visibility.Collapsed;
        }
        // Only registration hides the status panel, since a new employee has no enabled or stopped
        // state to change yet.
        if (editingUser is null && !passwordOnly)
            StatusPanel.Visibility = Visibility.Collapsed;

        // The date combos are subscribed here, so each date change re-runs the date check and the
        // Save state.
        foreach (var select in new[] { BirthYear, BirthMonth, BirthDay, JoinYear, JoinMonth, JoinDay })
            select.SelectionChanged += (_, _) => UpdateSaveButton();
        UpdateSaveButton();
        // 保存中は閉じさせない（終わるまで止める）。
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // Taken after all prefilled values are set, so opening an existing employee does not count
        // as unsaved input.
        baseline = Snapshot();
        UnsavedGuard.Attach(this, () => Snapshot() != baseline);
    }

    /// <summary>入力の全体の形。パスワードは長さだけ見る（中身を変数に持たない）。</summary>
    private string Snapshot() => string.Join(
        "\u001F", UserNameBox.Text, DisplayNameBox.Text, PasswordInput.Password.Length,
        ConfirmInput.Password.Length, RoleBox.SelectedIndex, StatusBox.SelectedIndex,
        BirthYear.SelectedIndex, BirthMonth.SelectedIndex, BirthDay.SelectedIndex,
        JoinYear.SelectedIndex, JoinMonth.SelectedIndex, JoinDay.SelectedIndex,
        GenderBox.SelectedIndex, TitleBox.Text);

    /// <summary>入力した日の問題（年月日の足りなさ・無い日など）。無ければ null。</summary>
    public string? DateProblem => passwordOnly ? null
        : ReadProfile(editingUser?.UserName ?? "").Problem;

    /// <summary>
    /// Uses the same comparison that is passed to UnsavedGuard.Attach.
    /// </summary>
    public bool HasUnsavedInput => Snapshot() != baseline;

    public bool AdminWarningShown => AdminWarnText.Visibility == Visibility.Visible;

    private void Role_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window, before
        // the other controls exist.
        if (!IsInitialized) return;
        // 登録の時と、利用者を管理者に変える時だけ出す。
        var showAdmin = !passwordOnly
            && (SelectedRole == UserRole.Admin)
            && (editingUser is null || editingUser.Role != UserRole.Admin);
        // With two enabled admins already present, the box shows the limit text naming them. Below
        // the limit it shows AdminWarning. When showAdmin is false the text does not matter,
        // because the box is collapsed.
        AdminWarnText.Text = showAdmin ? AdminLimitText(users.GetAll()) ?? AdminWarning : AdminWarning;
        AdminWarnText.Visibility = showAdmin ? Visibility.Visible : Visibility.Collapsed;
        UpdateSaveButton();
    }

    /// <summary>
    /// 有効な管理者が上限の人数に達しているなら、その案内の文。達していなければ null。
    /// </summary>
    public static string? AdminLimitText(IEnumerable<StoredUser> all)
    {
        // Stopped admins do not count toward the limit. For example, two admins with one disabled
        // gives a count of 1, so the method returns null.
        var admins = all.Where(u => u.IsEnabled && u.Role == UserRole.Admin).ToList();
        return admins.Count < MaxAdmins ? null
            : $"管理者は {MaxAdmins} 人までです。今の管理者：" +
              string.Join("・", admins.Select(u => BrilevioUserDetailWindow.NameOf(u.DisplayName, u.UserName) is "名前未設定"
                  ? u.UserName : BrilevioUserDetailWindow.NameOf(u.DisplayName, u.UserName)))
              + "。この社員は「利用者」で登録してください。";
    }

    /// <summary>登録の時か、利用者を管理者に変える時に、管理者が上限に達しているか。</summary>
    private bool OverAdminLimit => !passwordOnly
        && SelectedRole == UserRole.Admin
        && (editingUser is null || editingUser.Role != UserRole.Admin)
        && AdminLimitText(users.GetAll()) is not null;

    /// <summary>
    /// Only applies while registering and when the box is not empty. A format problem from
    /// UserIdentityRule is reported first; only a well-formed address is checked for duplicates.
    /// </summary>
    public string? EmailProblem =>
        editingUser is null && !passwordOnly && UserNameBox.Text.Length > 0
            ? UserIdentityRule.RegistrationEmailProblem(UserNameBox.Text) ?? DuplicateProblem(UserNameBox.Text)
            : null;

    /// <summary>
    /// 役割と名前を初めから入れておく。入れた後の形を、未保存かどうかの基準にする。
    /// </summary>
    public void Prefill(string role, string displayName)
    {
        // Any role string other than these two leaves the current selection unchanged. A blank
        // name leaves the name box as it is.
        if (role is "Admin" or "User")
            RoleBox.SelectedIndex = role == "Admin" ? 1 : 0;
        if (displayName.Trim().Length > 0)
            DisplayNameBox.Text = displayName.Trim();
        // Re-baselining makes the prefilled values count as the starting state, so they do not
        // trigger the unsaved guard.
        baseline = Snapshot();
    }

    /// <summary>
    /// 役割を変える時に確かめる文。
    /// </summary>
    public static IReadOnlyList<string> RoleChangeLines(StoredUser who, UserRole to)
    {
        var from = who.Role == UserRole.Admin ? "管理者" : "利用者";
        var target = to == UserRole.Admin ? "管理者" : "利用者";
        var lines = new List<string> { $"{BrilevioUserDetailWindow.ShownName(who.DisplayName, who.UserName)} さんの役割を、{from} → {target} に変えます。よろしいですか？" };
        // A warning line is added only when promoting to admin. Demoting returns just the single
        // confirmation line.
        if (to == UserRole.Admin)
            lines.Add("管理者は会社の全部の設定を変えられます。");
        return lines;
    }

    /// <summary>
    /// この画面を開いた時に一覧で見た社員たち（メールアドレス → (表示名, 停止中か)）。
    /// 渡していない時は、台帳の社員だけを見る。
    /// </summary>
    public IReadOnlyDictionary<string, (string Name, bool Stopped)>? KnownEmployees { get; set; }

    /// <summary>
    /// このメールアドレスの人が、もう登録済みなら案内の文。無ければ null。
    /// </summary>
    public string? DuplicateProblem(string email)
    {
        // The address is normalised to trimmed lowercase, and an empty result never counts as a
        // duplicate.
        var key = (email ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) return null;
        // The lookup uses the lowercased key, so an entry matches only if it is keyed in lowercase
        // or the dictionary's comparer ignores case. A hit here skips the repository scan.
        if (KnownEmployees is { } known && known.TryGetValue(key, out var t))
            return DuplicateText(t.Name, key, t.Stopped);
        // Fallback path: a linear scan over all stored users, comparing the trimmed UserName
        // case-insensitively.
        var p = users.GetAll().FirstOrDefault(u => string.Equals(u.UserName.Trim(), key,
            StringComparison.OrdinalIgnoreCase));
        return p is null ? null : DuplicateText(p.DisplayName, key, !p.IsEnabled);
    }

    /// <summary>
    /// 同じメールアドレスの人が見つかった時の案内の文（停止された人には行き先まで添える）。
    /// </summary>
    public static string DuplicateText(string name, string email, bool stopped) =>
        stopped
            ? "このメールアドレスは、もう登録されています（停止中）。" +
              "一覧でその社員を選んで［戻す］を押してください。"
            : "このメールアドレスは、もう登録されています（名前：" +
              BrilevioUserDetailWindow.ShownName(name, email) + "）。";

    public string UserName => UserNameBox.Text.Trim();
    public string DisplayName => DisplayNameBox.Text.Trim();

    /// <summary>
    /// With no selection or a missing Tag, ParseRole receives null and the role is User.
    /// </summary>
    public UserRole SelectedRole => ParseRole((RoleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());

    /// <summary>入力欄の中の、指定した行にあるものを隠す。</summary>
    private void HideLabels(params int[] rows)
    {
        // This walks a fixed layout: the window's root Grid, its second child (a Border), and that
        // Border's form Grid. Any change to that XAML structure makes these casts fail.
        var form = (Grid)((Border)((Grid)Content).Children[1]).Child;
        foreach (var row in rows)
            foreach (UIElement child in form.Children)
                if (Grid.GetRow(child) == row)
                    child.Visibility = Visibility.Collapsed;
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => UpdateSaveButton();

    private void DisplayName_LostFocus(object sender, RoutedEventArgs e)
    {
        nameTouched = true;
        UpdateSaveButton();
    }

    private void UpdateSaveButton()
    {
        if (!IsInitialized) return;
        // Three cases. Password-only needs both boxes filled. Editing needs a name and no blocked
        // promotion. Registering also needs an email with no problem, plus passwords unless
        // provisioning handles them.
        SaveButton.IsEnabled = passwordOnly
            ? PasswordInput.Password.Length > 0 && ConfirmInput.Password.Length > 0
            : editingUser is not null
                // 管理者が上限なら、管理者へ変える保存はさせない
                ? DisplayNameBox.Text.Trim().Length > 0 && !OverAdminLimit
                : UserNameBox.Text.Trim().Length > 0 && DisplayNameBox.Text.Trim().Length > 0
                  && EmailProblem is null && !OverAdminLimit
                  && (provisioning is not null || (PasswordInput.Password.Length > 0 && ConfirmInput.Password.Length > 0));
        // Reading DateProblem also repaints the date combo borders as a side effect of
        // ReadProfile. Any date problem overrides the enabled state computed above.
        var dateProblem = DateProblem;
        DateProblemText.Text = dateProblem ?? "";
        DateProblemText.Visibility = dateProblem is null ? Visibility.Collapsed : Visibility.Visible;
        if (dateProblem is not null) SaveButton.IsEnabled = false;
        var emailProblem = EmailProblem;
        EmailProblemText.Text = emailProblem ?? "";
        EmailProblemText.Visibility = emailProblem is null ? Visibility.Collapsed : Visibility.Visible;
        if (emailProblem is null) UserNameBox.ClearValue(Control.BorderBrushProperty);
        else UserNameBox.BorderBrush = Brushes.Firebrick;
        if (DisplayNameBox.Text.Trim().Length > 0)
            nameTouched = true;
        NameProblemText.Visibility = !passwordOnly && nameTouched && DisplayNameBox.Text.Trim().Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // A mismatch is reported only once both boxes have text; otherwise this hides whatever
        // error was showing.
        if (PasswordInput.Password.Length > 0 && ConfirmInput.Password.Length > 0
            && PasswordInput.Password != ConfirmInput.Password)
            ShowError("2 つのパスワードが一致しません。");
        else
            HideError();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // 保存先の空きを先に確かめる。
        var disk = DiskWatch.SaveProblem(Path.GetDirectoryName(users.Database.DatabasePath));
        if (disk is not null) { ShowError(disk); return; }
        Busy = true;
        try
        {
            await SaveCoreAsync();
        }
        catch (Exception ex) when (DiskWatch.IsDiskFull(ex))
        {
            ShowError(DiskWatch.FailureText(ex));
        }
        finally
        {
            Busy = false;
            if (IsVisible)
            {
                // UpdateSaveButton hides the error box whenever the passwords match. The message
                // is saved first and shown again afterwards, so a save failure stays visible.
                var shownError = ErrorBox.Visibility == Visibility.Visible ? ErrorText.Text : null;
                UpdateSaveButton();
                if (shownError is not null && ErrorBox.Visibility != Visibility.Visible) ShowError(shownError);
            }
        }
    }

    /// <summary>
    /// 保存を進めている間は、保存と戻るを押させない（閉じるのは Closing で止める）。
    /// </summary>
    public bool Busy
    {
        get => busy;
        set
        {
            busy = value;
            // Setting Busy to false does not re-enable Save by itself; the UpdateSaveButton call
            // in Save_Click's finally block does that.
            SaveButton.IsEnabled = !value && SaveButton.IsEnabled;
            BackButton.IsEnabled = !value;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(ok: false);

    /// <summary>年・月・日・性別の選択肢を入れる（先頭は空）。</summary>
    private void FillProfileChoices()
    {
        // Relative to the current year Y, birth years run from Y down to Y-90 and join years from
        // Y+1 down to Y-60, newest first.
        var thisYear = DateTime.Today.Year;
        foreach (var (box, choices) in new (ComboBox, IEnumerable<string>)[]
                 {
                     (BirthYear, NumberRange(thisYear - 90, thisYear).Reverse()),
                     (BirthMonth, NumberRange(1, 12)),
                     (BirthDay, NumberRange(1, 31)),
                     (JoinYear, NumberRange(thisYear - 60, thisYear + 1).Reverse()),
                     (JoinMonth, NumberRange(1, 12)),
                     (JoinDay, NumberRange(1, 31)),
                     (GenderBox, UserProfileRepository.Genders),
                 })
        {
            // The blank first item means "not set". DateFrom counts blank parts to decide between
            // no date and an incomplete date.
            box.Items.Add("");
            foreach (var choice in choices)
                box.Items.Add(choice);
            box.SelectedIndex = 0;
        }
    }

    /// <summary>登録済みの項目を欄に出す。</summary>
    private void ShowProfile(UserProfile p)
    {
        void Set(ComboBox box, string value)
        {
            // A stored value missing from the list falls back to blank, for example a birth year
            // older than the 90-year range.
            box.SelectedItem = box.Items.Contains(value) ? value : "";
        }
        Set(BirthYear, p.BirthDate?.Year.ToString() ?? "");
        Set(BirthMonth, p.BirthDate?.Month.ToString() ?? "");
        Set(BirthDay, p.BirthDate?.Day.ToString() ?? "");
        Set(JoinYear, p.JoinDate?.Year.ToString() ?? "");
        Set(JoinMonth, p.JoinDate?.Month.ToString() ?? "");
        Set(JoinDay, p.JoinDate?.Day.ToString() ?? "");
        Set(GenderBox, p.Gender);
        TitleBox.Text = p.Title;
    }

    /// <summary>入れた項目を読む。日や項目に問題があれば、その文を添えて欄に印をつける。</summary>
    private (UserProfile? Profile, string? Problem) ReadProfile(string userName)
    {
        string Selected(ComboBox box) => box.SelectedItem as string ?? "";

        // The birth date is checked first. If it is bad, the join marking is cleared and only the
        // birth problem is returned, so one message shows at a time.
        var (birth, birthProblem) = DateFrom(Selected(BirthYear), Selected(BirthMonth), Selected(BirthDay), "生年月日");
        MarkDate(BirthYear, birthProblem is not null);
        if (birthProblem is not null)
        {
            MarkDate(JoinYear, false);
            return (null, birthProblem);
        }
        var (join, joinProblem) = DateFrom(Selected(JoinYear), Selected(JoinMonth), Selected(JoinDay), "入社日");
        MarkDate(JoinYear, joinProblem is not null);
        if (joinProblem is not null)
            return (null, joinProblem);

        var profile = new UserProfile(userName, birth, Selected(GenderBox), join, TitleBox.Text.Trim());
        // Checks that need today's date are left to the repository. The problem text is searched
        // for each label to decide which year combo gets the red border.
        var problem = UserProfileRepository.Problem(profile, DateOnly.FromDateTime(DateTime.Today));
        MarkDate(BirthYear, problem?.Contains("生年月日") ?? false);
        MarkDate(JoinYear, problem?.Contains("入社日") ?? false);
        return (profile, problem);
    }

    private static void MarkDate(ComboBox box, bool bad)
    {
        if (bad)
        {
            box.BorderBrush = Brushes.Firebrick;
            box.BorderThickness = new Thickness(2);
            return;
        }
        box.ClearValue(Control.BorderBrushProperty);
        box.ClearValue(Control.BorderThicknessProperty);
    }

    /// <summary>年・月・日の選択から日付を作る。全部空なら日付も問題も無し。</summary>
    public static (DateOnly? Date, string? Problem) DateFrom(string year, string month, string day, string label)
    {
        // Example: month 2 of a non-leap year with day 29. DaysInMonth gives 28, so the result is
        // a problem naming 2 月 29 日 and no date.
        var filled = new[] { year, month, day }.Count(x => x.Length > 0);
        if (filled == 0)
            return (null, null);
        if (filled < 3)
            return (null, label + "は、年・月・日を全部選ぶか、全部空にしてください。");
        // Parsing assumes the values came from the NumberRange choices, so they are plain
        // integers.
        var y = int.Parse(year);
        var m = int.Parse(month);
        var d = int.Parse(day);
        if (d > DateTime.DaysInMonth(y, m))
            return (null, $"{label}の日を確かめてください（{m} 月 {d} 日はありません）。");
        return (new DateOnly(y, m, d), null);
    }

    private void Finish(bool ok)
    {
        // busy is cleared before DialogResult is set, so the Closing handler does not cancel this
        // close. Confirmed tells UnsavedGuard that the input was accepted.
        busy = false;
        if (ok)
            UnsavedGuard.Confirmed(this);
        if (!IsVisible) return;
        try
        {
            // WPF throws InvalidOperationException when DialogResult is set on a window not opened
            // with ShowDialog, so Close is the fallback.
            DialogResult = ok;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
        // Loaded priority runs after layout, so ActualHeight already includes the error box that
        // was just made visible.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            var (left, top) = KeepBottomOnScreen(Left, Top, ActualHeight, SystemParameters.WorkArea);
            Left = left;
            Top = top;
        }));
    }

    /// <summary>窓の下端が作業領域からはみ出すなら、上へずらした位置を返す。</summary>
    public static (double Left, double Top) KeepBottomOnScreen(double left, double top, double height, Rect area) =>
        (left, top + height > area.Bottom ? Math.Max(area.Top, area.Bottom - height) : top);

    /// <summary>
    /// The result is a copy of the opened session with the expiry set ten minutes from now, in UTC.
    /// </summary>
    public static ProvisionAdminSession FreshSession(ProvisionAdminSession opened, DateTime now) =>
        opened with { ExpiresAtUtc = now.ToUniversalTime().AddMinutes(10) };

    public static string RegisteredMailNote(bool sent) =>
        sent
            ? "本人に、パスワードを決めるご案内を送りました。届かない時は、一覧の「案内を送り直す」を押してください。"
            : "案内のメールは送れませんでした。一覧の［案内を送り直す］ボタンを押してください。初回コードは、今ここで控えてください。";

    /// <summary>
    /// A blank or missing code produces an empty string, so callers can append the result
    /// unconditionally.
    /// </summary>
    public static string FirstCodeNote(string? code, int hours = 72) =>
        string.IsNullOrWhiteSpace(code)
            ? ""
            : $"\n\n初回コード：{code}\n社員が新しいパソコンで初めてログインする時に入れるコードです（1 回だけ・{hours} 時間で使えなくなります）。" +
              "案内メールにも載せました。この画面を閉じると、もう見えません。再出力は［社員の詳細］で行えます。";

    /// <summary>
    /// If the mail was not sent, this returns three lines plus a reissue hint when there is a code.
    /// If it was sent, kind chooses the mail sentence, and null or an unknown kind falls back to
    /// the neutral text.
    /// </summary>
    public static IReadOnlyList<string> RegisteredLines(string email, bool sent, string? code, int hours = 72, string? kind = null)
    {
        var hasCode = !string.IsNullOrWhiteSpace(code);
        if (!sent)
        {
            var failed = new List<string>
            {
                "社員を登録しました。（" + email + "）",
                "案内のメールを送れませんでした。",
                "一覧の［案内を送り直す］ボタンを押してください。",
            };
            if (hasCode)
                failed.Add("・初回コードは、［社員の詳細］の［再出力］ボタンで出せます。");
            return failed;
        }
        var mail = kind switch
        {
            AddedToCompanyKind => "本人に、この会社でも使えるようになった知らせのメールを送りました。今のパスワードのまま入れます。",
            PasswordLinkKind => "本人に、パスワードを決める案内のメールを送りました。",
            _ => InviteSentNeutralText,
        };
        var lines = new List<string> { "社員を登録しました。（" + email + "）", mail };
        if (hasCode)
            lines.Add("初めてのパソコンで聞かれる初回コードも、そのメールに載せました。");
        lines.Add("・メールが届かない時は、一覧の［案内を送り直す］ボタンを押します。");
        if (hasCode)
            lines.Add("・初回コードが分からなくなった時は、［社員の詳細］の［再出力］ボタンを押します。");
        return lines;
    }

    public static string? FirstCodeWarning(string? code) => null;

    /// <summary>
    /// Conflict, Denied and AuthorityUnavailable have their own texts; any other status gets the
    /// generic check-your-input text.
    /// </summary>
    public static string PcRefusalText(ProvisionUserResult made) => made.Status switch
    {
        ProvisionUserStatus.Conflict => "このメールアドレスか名前は、もう登録されています。別のメールアドレスか名前にしてください。",
        ProvisionUserStatus.Denied => DeniedText,
        ProvisionUserStatus.AuthorityUnavailable => "この PC の台帳を読めませんでした。少し待ってから、もう一度お試しください。",
        _ => "入れた内容では登録できませんでした。メールアドレスと名前を確かめてください。",
    };

    /// <summary>
    /// Clears the operation number, its address and the sent number together, so none of them
    /// outlives the others.
    /// </summary>
    private void ForgetOperation()
    {
        今の番号 = null;
        今の番号のアドレス = null;
        送った番号 = null;
    }

    /// <summary>NWSサーバーの登録を取り消し、画面に出す文を返す。</summary>
    public static async Task<string?> UndoServerRegistrationAsync(AppPermissionClient server, string email,
        string operationId, string reason, string? pendingFolder = null)
    {
        // The cancel key is built as "cancel-", the operation id and eight hex characters of a new
        // Guid, so every undo attempt gets a distinct key.
        var undone = await server.CancelEmployeeAsync(email,
            "cancel-" + operationId + "-" + Guid.NewGuid().ToString("N")[..8], operationId);
        // The pending-registration record is removed only when the cancel succeeded and a folder
        // was given.
        if (undone.Succeeded && pendingFolder is { Length: > 0 }) PendingRegistrations.Remove(pendingFolder, email);
        AppLog.Write("社員の登録：NWSサーバーの登録の取り消し＝" +
                     (undone.Succeeded
                         ? "できた"
                         : "できなかった（" + undone.Failure + "）"));
        // On success the result is UndoneText plus the reason. On failure it tells the admin the
        // employee is left registered only on the server.
        return undone.Succeeded
            ? UndoneText + reason
            : "登録が途中で止まっています（NWSサーバーにだけ登録が残りました）。" +
              reason + "\u3000一覧でその社員を選んで［止める］を押すか、support@vendor.example へお知らせください。";
    }

    /// <summary>
    /// 役割・状態の変更を NWSサーバーで元に戻し、画面に出す文を返す。
    /// </summary>
    public static async Task<string> RevertServerAsync(AppPermissionClient client,
        StoredUser before, bool roleChanged, bool statusChanged, string reason)
    {
        // Only the parts that actually changed are reverted. Each call passes the user's earlier
        // value and its opposite, and its ConditionalChange result is collected and logged.
        var results = new List<AppPermissionClient.ConditionalChange>();
        if (roleChanged)
            results.Add(await client.SetEmployeeAdminIfAsync(before.UserName, before.Role == UserRole.Admin, before.Role != UserRole.Admin));
        if (statusChanged)
            results.Add(await client.SetEmployeeActiveIfAsync(before.UserName, before.IsEnabled, !before.IsEnabled));

        AppLog.Write($"社員を直す：A00 を元に戻す（役割={roleChanged}・状態={statusChanged}）＝{string.Join("・", results)}");
        // ChangedByOther is checked before Failed, so when both occur, the other-admin message
        // wins.
        if (results.Contains(AppPermissionClient.ConditionalChange.ChangedByOther))
            return reason + "\u3000ほかの管理者が同じ社員を変えました。一覧を開き直して確かめてください。";
        if (results.Contains(AppPermissionClient.ConditionalChange.Failed))
            return reason + "\u3000NWSサーバーと この PC で、役割か状態が食い違っています。一覧を開き直して確かめてください。直らない時は BRILEVIO の担当にお知らせください。";
        return reason + "（何も変えていません。）";
    }

    public string? ResumeOperationId { get; set; }

    private void HideError()
    {
        ErrorText.Text = "";
        ErrorBox.Visibility = Visibility.Collapsed;
    }

    private void OpenUsers_Click(object sender, RoutedEventArgs e)
        => OpenUsersRequested?.Invoke(this, EventArgs.Empty);

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
        => AiChatSendRequested?.Invoke(this, AiChatInput.Text);

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
        => AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);

    /// <summary>
    /// Anything other than exactly "Admin", including null, maps to User.
    /// </summary>
    public static UserRole ParseRole(string? role) => role == "Admin" ? UserRole.Admin : UserRole.User;

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. The order is: email present,
    /// email format (new users), name present, duplicate (new users), then the password checks.
    /// </summary>
    public static UserEditValidation ValidateInput(UserRepository users,
                                                   LoginPolicy policy,
                                                   StoredUser? editingUser,
                                                   bool passwordOnly,
                                                   string userName,
                                                   string displayName,
                                                   string password,
                                                   string confirmation,
                                                   UserRole? requestedRole = null,
                                                   bool generatedTemporaryPassword = false)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(policy);

        if (!passwordOnly && string.IsNullOrWhiteSpace(userName))
            return UserEditValidation.Fail("メールアドレスを入れてください。");
        if (editingUser is null && !passwordOnly)
        {
            var emailProblem = UserIdentityRule.RegistrationEmailProblem(userName);
            if (emailProblem is not null) return UserEditValidation.Fail(emailProblem);
        }
        if (!passwordOnly && string.IsNullOrWhiteSpace(displayName))
            return UserEditValidation.Fail("名前を入れてください。");
        if (editingUser is null && !passwordOnly && users.Exists(userName))
            return UserEditValidation.Fail("このメールアドレスは、もう登録されています。");
        // Password checks apply to registration and password-only mode, not to plain edits. All of
        // them are skipped when a temporary password is generated.
        if ((editingUser is null || passwordOnly) && !generatedTemporaryPassword && string.IsNullOrEmpty(password))
            return UserEditValidation.Fail("パスワードを入れてください。");
        if ((editingUser is null || passwordOnly) && !generatedTemporaryPassword && password != confirmation)
            return UserEditValidation.Fail("2 つのパスワードが一致しません。");
        if ((editingUser is null || passwordOnly) && !generatedTemporaryPassword)
        {
            // For the password rule, password-only mode uses the edited user's role; registration
            // uses the requested role. Both default to User.
            var role = passwordOnly ? editingUser?.Role ?? UserRole.User : requestedRole ?? UserRole.User;
            var problems = PasswordRule.調べる(password, editingUser?.UserName ?? userName, role);
            if (problems.Count > 0) return UserEditValidation.Fail(string.Join(Environment.NewLine, problems));
        }
        return UserEditValidation.Ok();
    }

    /// <summary>
    /// Both ends are included: from 1 to 12 gives twelve strings, "1" to "12".
    /// </summary>
    internal static IEnumerable<string> NumberRange(int from, int to) =>
        Enumerable.Range(from, to - from + 1).Select(n => n.ToString());
}
