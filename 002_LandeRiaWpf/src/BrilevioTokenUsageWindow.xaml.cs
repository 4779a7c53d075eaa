/*
 * Loads one app's AI token usage and limits, shows them in a grid, and saves only what the user
 * changed. The Loaded event runs LoadAsync. LoadAsync clears the grid and locks editing, fetches
 * the data through the client, keeps only users allowed to use the app, then fills the company
 * fields and the rows and unlocks editing. Save_Click checks the company cap and every changed row
 * before it sends anything. It sends the company cap only if its text changed, then each changed
 * row in turn, and reloads only when every request succeeded. The fields rows, wasCompanyCap,
 * canSave and usageAvailable carry state between loading and saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>AI の使用量と上限【管理】の窓</summary>
/// <remarks>
/// 会社全体の残りと「超過の上限」、社員ごとの 1 日／月／累計の上限と超えたときの振る舞い。
/// 行はこの app を使う社員だけ。数字を空にすると「制限なし」。
///
/// <para>出すのは<strong>この app を使う社員だけ</strong>です。絞り方は 1 か所に置きます：<see cref="CanUse"/>。</para>
///
/// <para><b>取れていないときは<c>0</c>にしません。</b>
/// 使用量が <see cref="TokenUsagePage.UsageAvailable"/> 偽のときは <c>—（まだ集計していません）</c>を
/// 出し、人数の文も使用量がまだ集計中であることを伝えます。</para>
///
/// <para>窓の組み立ては<see cref="AdminFrame"/> に任せます。</para>
/// </remarks>
public partial class BrilevioTokenUsageWindow : Window
{
    /// <summary>BRILEVIO に届かないときの次の一歩</summary>
    public const string ReopenHint = "つながってから、もう一度この画面を開いてください。いまは見るだけです。";

    /// <summary>「使い切ったら」の「止める」を出す文</summary>
    public const string OnLimitStop = "止める";

    /// <summary>「使い切ったら」の「警告だけ」を出す文</summary>
    public const string OnLimitWarn = "警告だけ";

    private readonly string appCode;
    private readonly string appName;
    private readonly AuthDatabase database;
    private readonly TokenUsageClient client;
    /// <summary>
    /// The grid is bound to this collection. LoadAsync clears and refills it, and Save_Click reads
    /// each row's Changed flag from it.
    /// </summary>
    private readonly ObservableCollection<Row> rows = new();
    /// <summary>開いたときの会社全体の上限。これと違っていれば保存に行く。</summary>
    private string wasCompanyCap = "";
    /// <summary>
    /// Only SetSaveVisible sets this, together with the button's visibility and read-only state.
    /// Save_Click returns at once while it is false, so a failed or offline load never sends
    /// anything.
    /// </summary>
    private bool canSave;

    /// <summary>取れているか。偽のときは使用量の数を 0 にしない（<c>—</c>を出す）。</summary>
    private bool usageAvailable = true;

    public BrilevioTokenUsageWindow(string appCode, string appName, AuthDatabase database,
        TokenUsageClient? client = null)
    {
        this.appCode = appCode;
        this.appName = appName;
        this.database = database;
        // LoadAsync and Save_Click both check for a null client, so a missing environment setup
        // leads to the offline view instead of an exception.
        this.client = client ?? TokenUsageClient.FromEnvironment();

        InitializeComponent();
        AdminFrame.Apply(this, appCode);
        TitleText.Text = appName + "の AI の使用量と上限";

        Rows.ItemsSource = rows;
        // Each Loaded event starts a full reload.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>表の 1 行。上限を打つたび <see cref="Changed"/> が変わる</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required Guid UserId { get; init; }
        /// <summary>名前（手元の台帳。なければメール＝<c>BrilevioUserDetailWindow.ShownName</c>）</summary>
        public required string DisplayName { get; init; }

        /// <summary>今日の使用量（取れていないときは <c>—（まだ集計していません）</c>）</summary>
        public required string TodayText { get; init; }
        public required string MonthText { get; init; }
        public required string TotalText { get; init; }

        /// <summary>開いたときの 1 日の上限の文（保存に行くかどうかを見る）</summary>
        public required string WasDaily { get; init; }
        public required string WasMonthly { get; init; }
        public required string WasTotal { get; init; }
        public required string WasOnLimit { get; init; }

        /// <summary>今の 1 日の上限の文（空＝制限なし）。打つと <see cref="Changed"/> が変わる。</summary>
        public string DailyLimitText
        {
            get => daily;
            set { Set(ref daily, value, nameof(DailyLimitText)); }
        }
        public string MonthlyLimitText
        {
            get => monthly;
            set { Set(ref monthly, value, nameof(MonthlyLimitText)); }
        }
        public string TotalLimitText
        {
            get => total;
            set { Set(ref total, value, nameof(TotalLimitText)); }
        }
        public string OnLimitText
        {
            get => onLimit;
            set { Set(ref onLimit, value, nameof(OnLimitText)); }
        }

        /// <summary>開いたときから変わったか（保存に行くのは変わった行だけ）</summary>
        public bool Changed =>
            DailyLimitText != WasDaily || MonthlyLimitText != WasMonthly
            || TotalLimitText != WasTotal || OnLimitText != WasOnLimit;

        private void Set(ref string field, string value, string name)
        {
            // Skips the notification when the text is the same, so the binding does not loop.
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stop is the default, but FillUsers sets all four values, so they start equal to the Was*
        /// values and Changed starts false.
        /// </summary>
        private string daily = "", monthly = "", total = "", onLimit = OnLimitStop;
    }

    /// <summary>読み込んで表に出す</summary>
    private async Task LoadAsync()
    {
        // Clearing first keeps a reload after saving from adding duplicate rows. Editing stays
        // locked until the data has arrived.
        rows.Clear();
        SetSaveVisible(false);
        StatusText.Text = "社員ごとの上限は、空にすると「制限なし」です。";

        if (client == null)
        {
            ShowNotice("NWSサーバーにつながっていないため、トークンの利用状況は出せません。", ReopenHint);
            ShowOfflineEmpty();
            return;
        }

        var loaded = await client.LoadAsync(appCode);
        if (!loaded.Succeeded || loaded.Value == null)
        {
            // The reopen hint is shown only for an Offline failure. Other failures show the server
            // message alone.
            ShowNotice(loaded.Message,
                loaded.Failure == AppPermissionFailure.Offline ? ReopenHint : "");
            ShowOfflineEmpty();
            return;
        }
        HideNotice();

        // Set before FillCompany and FillUsers because both read it to choose between numbers and
        // the "not yet counted" text.
        usageAvailable = loaded.Value.UsageAvailable;
        FillCompany(loaded.Value.Company);
        FillUsers(await UsersWhoCanUseAsync(loaded.Value.Users));
        SetSaveVisible(true);
        CountText.Text = usageAvailable
            ? $"{appName} を使う人：{rows.Count} 人"
            : $"{appName} を使う人：{rows.Count} 人" + "\u3000" + "使用量はまだ集計中です。上限は決められます。";
    }

    private void FillCompany(TokenCompanyUsage company)
    {
        // IncludedPerMonth of zero or less means there is no included allowance. The used amount
        // is shown alone and the remaining field is "—". For example, used 1200 of 5000 shows
        // "1,200 / 5,000" and a remaining of whatever RemainingIncluded holds.
        var capOnly = company.IncludedPerMonth <= 0;
        CompanyUsedText.Text = !usageAvailable
            ? "—（まだ集計していません）"
            : capOnly ? $"{company.UsedThisMonth:N0}" : $"{company.UsedThisMonth:N0} / {company.IncludedPerMonth:N0}";
        CompanyRemainingText.Text = usageAvailable && !capOnly ? $"{company.RemainingIncluded:N0}" : "—";
        CompanyEstimateText.Text = usageAvailable && company.EstimatedOverageYen is { } yen
            ? $"約 {yen:N0} 円" : "—";
        // A null cap becomes an empty string, which Save_Click refuses, and the warning text asks
        // the user to set a cap.
        wasCompanyCap = company.OverageCap?.ToString() ?? "";
        CompanyCapBox.Text = wasCompanyCap;
        CompanyCapWarnText.Visibility = company.OverageCap == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>届いた社員を表に（名前は手元の台帳。なければメール）</summary>
    private void FillUsers(IReadOnlyList<TokenUserUsage> users)
    {
        var ledger = 手元の台帳();

        foreach (var u in users)
        {
            // The ledger is keyed by user name, which is looked up with the email. When there is
            // no match, ShownName gets a null name and falls back to the email.
            var storedUser = ledger.TryGetValue(u.Email, out var stored) ? stored : null;
            var daily = u.DailyLimit?.ToString() ?? "";
            var monthly = u.MonthlyLimit?.ToString() ?? "";
            var total = u.TotalLimit?.ToString() ?? "";
            var onLimit = OnLimitFromCode(u.OnLimit);

            rows.Add(new Row
            {
                UserId = u.UserId,
                DisplayName = BrilevioUserDetailWindow.ShownName(storedUser?.DisplayName, u.Email),
                TodayText = UsageText(u.Today, usageAvailable),
                MonthText = UsageText(u.ThisMonth, usageAvailable),
                TotalText = UsageText(u.Total, usageAvailable),
                WasDaily = daily,
                WasMonthly = monthly,
                WasTotal = total,
                WasOnLimit = onLimit,
                DailyLimitText = daily,
                MonthlyLimitText = monthly,
                TotalLimitText = total,
                OnLimitText = onLimit,
            });
        }
    }

    /// <summary>使用量の表示（未集計なら <c>—（まだ集計していません）</c>。0 にしない）</summary>
    public static string UsageText(long value, bool available) =>
        available ? value.ToString("N0") : "—（まだ集計していません）";

    /// <summary>この app を使う社員だけを残す</summary>
    /// <remarks>
    /// 権限が取れないときは絞らずに全部を返す。
    /// </remarks>
    private async Task<IReadOnlyList<TokenUserUsage>> UsersWhoCanUseAsync(
        IReadOnlyList<TokenUserUsage> all)
    {
        // Without a permission client, or when the permission load fails, every user is kept
        // rather than showing an empty list.
        var clientOrNull = AppPermissionClient.FromEnvironment();
        if (clientOrNull == null) return all;
        var loaded = await clientOrNull.LoadAsync(appCode);
        return loaded.Succeeded && loaded.Value is { } page ? CanUse(all, page.Users) : all;
    }

    /// <summary>この app を使う社員と管理ロールの社員だけを残す（メールは大小を見ずに比べる）</summary>
    public static IReadOnlyList<TokenUserUsage> CanUse(
        IReadOnlyList<TokenUserUsage> all, IEnumerable<AppUserPermissions> perms)
    {
        var users = perms.Where(x => x.Uses || BrilevioAppUsersWindow.IsAdminRole(x.Role))
            .Select(x => x.Email.Trim().ToLowerInvariant())
            .ToHashSet();
        var filtered = new List<TokenUserUsage>();
        // Users whose own role is an admin role are kept even when no permission entry matches
        // them.
        filtered.AddRange(all.Where(u =>
            BrilevioAppUsersWindow.IsAdminRole(u.Role) || users.Contains(u.Email.Trim().ToLowerInvariant())));
        return filtered;
    }

    /// <summary>BRILEVIO に届かない / 取れなかったときは値を出さず、見るだけにする</summary>
    private void ShowOfflineEmpty()
    {
        CountText.Text = "NWSサーバーにつながってから、使用量と上限が出ます。";
        // canSave is already false from LoadAsync, so this only clears the values and locks both
        // inputs.
        CompanyUsedText.Text = CompanyRemainingText.Text = CompanyEstimateText.Text = "—";
        CompanyCapBox.Text = "";
        CompanyCapWarnText.Visibility = Visibility.Collapsed;
        Rows.IsReadOnly = true;
        CompanyCapBox.IsReadOnly = true;
    }

    /// <summary>手元の台帳（<c>user_name</c> ＝ <c>email</c>。本名が入っていれば画面名）</summary>
    private Dictionary<string, StoredUser> 手元の台帳()
    {
        try
        {
            // Case-insensitive keys let the email from the server match the stored user name
            // whatever its case.
            var dict = new Dictionary<string, StoredUser>(StringComparer.OrdinalIgnoreCase);
            // When two users share a name, the later one replaces the earlier.
            foreach (var u in new UserRepository(database).GetAll()) dict[u.UserName] = u;
            return dict;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // On file, access or SQLite errors, an empty ledger is returned and every name falls
            // back to the email.
            return new Dictionary<string, StoredUser>();
        }
    }

    /// <summary>変わった所だけを保存する</summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!canSave || client == null) return;
        var capText = CompanyCapBox.Text.Trim();
        // Unlike the per-user limits, the company cap cannot be left empty, because an empty cap
        // parses to null and is refused here.
        if (!TryParseLimit(capText, out var cap) || cap == null)
        {
            ShowNotice("会社全体の「超過の上限」を数字で入れてください。", "空欄にはできません。");
            return;
        }

        // 先に変わった行を全部確かめてから保存に行く
        var changedRows = rows.Where(x => x.Changed).ToArray();
        foreach (var r in changedRows)
        {
            if (!TryParseLimit(r.DailyLimitText, out _) || !TryParseLimit(r.MonthlyLimitText, out _)
                || !TryParseLimit(r.TotalLimitText, out _))
            {
                ShowNotice($"{r.DisplayName} の上限は、数字（0 以上）か空（制限なし）で入れてください。", "");
                return;
            }
        }
        if (changedRows.Length == 0 && capText == wasCompanyCap)
        {
            StatusText.Text = "変わった所がありません。";
            return;
        }

        SaveButton.IsEnabled = false;
        try
        {
            var failures = new List<string>();
            // Compares trimmed text with the text that was loaded. Typing "1,000" over "1000" is
            // therefore sent again even though the number is the same.
            if (capText != wasCompanyCap)
            {
                var r = await client.SaveCompanyCapAsync(appCode, cap.Value);
                if (!r.Succeeded) failures.Add("会社全体：" + r.Message);
            }
            foreach (var row in changedRows)
            {
                // The results are not checked because the loop above already validated these same
                // texts.
                TryParseLimit(row.DailyLimitText, out var daily);
                TryParseLimit(row.MonthlyLimitText, out var monthly);
                TryParseLimit(row.TotalLimitText, out var total);
                // Requests run one after another. A failure is recorded and the loop goes on, so
                // other rows can still be saved.
                var r = await client.SaveUserLimitAsync(appCode,
                    new TokenUserLimit(row.UserId, daily, monthly, total, OnLimitToCode(row.OnLimitText)));
                if (!r.Succeeded) failures.Add($"{row.DisplayName}：{r.Message}");
            }

            // Nothing is reloaded on failure, so the typed values stay on screen. Anything that
            // did succeed is already stored on the server.
            if (failures.Count > 0)
            {
                ShowNotice("保存できなかった物があります。", string.Join("\u3000", failures));
                return;
            }
            HideNotice();
            // Reloading resets the Was* values and wasCompanyCap to what the server now holds.
            await LoadAsync();   // 保存できたときだけ読み直す
            // Set after LoadAsync because LoadAsync overwrites StatusText.
            StatusText.Text = "保存しました。上限は次の AI の利用から効きます。";
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>サーバーのコードを「使い切ったら」の文に（<c>Warn</c> 以外は「止める」）</summary>
    public static string OnLimitFromCode(string code) =>
        code == "Warn" ? OnLimitWarn : OnLimitStop;

    /// <summary><see cref="OnLimitFromCode"/> の逆（「警告だけ」以外は <c>Stop</c>）</summary>
    public static string OnLimitToCode(string text) =>
        text == OnLimitWarn ? "Warn" : "Stop";

    /// <summary>上限の欄の読み（空は制限なし＝<c>null</c>。数でない・負は <c>false</c>）</summary>
    public static bool TryParseLimit(string text, out long? limit)
    {
        limit = null;
        // Empty or whitespace-only text means no limit, so the method returns true with a null
        // limit.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Commas are removed first, so "1,500" becomes 1500. "-1" and "abc" return false.
        if (!long.TryParse(text.Trim().Replace(",", ""), out var value) || value < 0) return false;
        limit = value;
        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetSaveVisible(bool visible)
    {
        canSave = visible;
        SaveButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The grid and the company cap box become editable exactly when saving is possible.
        Rows.IsReadOnly = !visible;
        CompanyCapBox.IsReadOnly = !visible;
    }

    private void ShowNotice(string message, string next)
    {
        NoticeText.Text = message;
        NoticeNextText.Text = next;
        // The second line is hidden when there is no next step to show.
        NoticeNextText.Visibility = string.IsNullOrWhiteSpace(next) ? Visibility.Collapsed : Visibility.Visible;
        NoticeBox.Visibility = Visibility.Visible;
    }

    private void HideNotice() => NoticeBox.Visibility = Visibility.Collapsed;
}
