/*
 * Builds the list of notices shown on the home screen for the contract holder. From turns a
 * contract message and an app settings snapshot into AdminNotice records, sorted by level.
 * DevicesPending makes a separate notice for PCs that are waiting for approval. UpdatesFirst and
 * WithoutBackupNudge reorder or filter a finished list. A notice's level comes from status item
 * values or from the "あと/残り N 日" count in the contract text, and Worst and BannerText summarize
 * the list for the header strip. The class holds no state, and each method works only on what it
 * is passed.
 */
namespace LandeRia.Wpf;

/// <summary>契約者への知らせ 1 件。project-management 版（水彩）の appNotices.js AdminNotice に合わせる。</summary>
public sealed record AdminNotice(
    NoticeLevel Level,
    string Title,
    string Why,
    string Short,
    NoticeAction Action = NoticeAction.None,
    string ActionLabel = "");

/// <summary>
/// ホーム画面の「お知らせ」に出す項目の集計（project-management 版の Jm に合わせる）。
/// </summary>
public static class AdminNotices
{
    /// <summary>「バックアップがありません」1 件だけの知らせの文（足場は出さない）。</summary>
    public const string BackupMissingShort = "バックアップ未設定";

    /// <summary>末尾に「承認の待ち」の知らせを足す（project-management 版の Nm に合わせる）。</summary>
    public static AdminNotice? DevicesPending(DevicePage? page)
    {
        // With no device page there is nothing to count, so no notice is made.
        if (page is null) return null;
        var pending = page.Devices.Where(d => d.State == "Pending").ToList();
        if (pending.Count == 0) return null;
        // A user with no policy entry counts as not allowed a personal PC (?? false), so one
        // personal pending device for such a user is enough to add the extra sentence to the
        // reason text.
        var personalBlocked = pending.Any(d =>
            d.Ownership == "Personal"
            && !(page.Policies.FirstOrDefault(p => p.UserId == d.UserId)?.PersonalPcAllowed ?? false));
        var why = "社員は、承認されるまでその PC で使えません。"
                  + (personalBlocked ? "個人の PC の社員は、［台数の上限を変える］で個人の PC を許してから承認してください。" : "");
        return new AdminNotice(NoticeLevel.Orange,
            $"承認を待っている PC が {pending.Count} 台あります", why,
            $"承認待ち {pending.Count} 台", NoticeAction.Devices, "端末の一覧と承認を開く");
    }

    /// <summary>
    /// 「バックアップがありません」の知らせと、バックアップの足場の並び替え
    /// （project-management 版の Mm に合わせる）。
    /// 一度バックアップを取ったあとはこの知らせを出さず、足場の「バックアップ」入口を使ってもらう。
    /// </summary>
    public static IReadOnlyList<AdminNotice> WithoutBackupNudge(IEnumerable<AdminNotice> notices)
        => [.. notices.Where(n => n.Short != BackupMissingShort)];

    /// <summary>更新の知らせ（契約者が更新を進められる項目）。</summary>
    public static bool IsUpdate(AdminNotice n)
        => n.Action is NoticeAction.ImportUpdate or NoticeAction.UpdateSelf;

    /// <summary>更新の知らせを先に出す。自分（IXVOFEN）の更新をいちばん上に（project-management 版の Jm に合わせる）。</summary>
    public static IReadOnlyList<AdminNotice> UpdatesFirst(IEnumerable<AdminNotice> notices)
    {
        // The input is materialized once because it is filtered twice below.
        var rest = notices.ToList();
        var ordered = new List<AdminNotice>();
        // OrderBy is stable, so UpdateSelf notices (key 0) come first and other update notices
        // keep their incoming order.
        ordered.AddRange(rest.Where(IsUpdate).OrderBy(n => n.Action == NoticeAction.UpdateSelf ? 0 : 1));
        // Non-update notices follow, sorted by the NoticeLevel order and stable within a level.
        ordered.AddRange(rest.Where(n => !IsUpdate(n)).OrderBy(n => n.Level));
        return [.. ordered];
    }

    /// <summary>
    /// 健全性（pc）・契約（zn）・使用量（Gn）・割当なし社員（Hm）から「お知らせ」を作る。
    /// project-management 版の Lm のうち contract・pc・Gn・Hm の部分。
    /// </summary>
    /// <param name="pm">アプリ管理の状態一式。null（管理でない・未取得）なら健全性だけ出さない。</param>
    /// <param name="contractNotice">このアプリの契約状態の知らせの文（ライセンスが中心。IXVOFEN は付くなら）。</param>
    public static IReadOnlyList<AdminNotice> From(AppSettingsSnapshot? pm, string? contractNotice)
    {
        var notices = new List<AdminNotice>();

        // A passed-in contract message takes priority; the snapshot's contract item is only used
        // when this is null or empty (see the check further down).
        if (!string.IsNullOrEmpty(contractNotice))
        {
            var level = ContractLevel(contractNotice);
            // The short label follows the computed level, so "残り 2 日" gives Red and "契約の期限", while
            // "あと 10 日" gives Orange and "期限が近い".
            notices.Add(new AdminNotice(level, contractNotice,
                "期限が過ぎると、プロジェクト管理が開かなくなります（データは会社のフォルダーに残ります）。",
                level == NoticeLevel.Red ? "契約の期限" : "期限が近い",
                NoticeAction.ProductPage, "製品ページを開く"));
        }

        if (pm is not null)
        {
            // A Bad colour alone is not enough; HealthBroken must also accept the detail text.
            if (pm.Health.Color == StatusColor.Bad && AppAdminStatus.HealthBroken(pm.Health.Detail))
            {
                // The short label depends on an exact substring of the health detail text. When it
                // is present the label names the storage area; otherwise it names the server.
                var remote = pm.Health.Detail.Contains("① IXVOFEN フォルダーに書ける：いいえ");
                notices.Add(new AdminNotice(NoticeLevel.Red,
                    "IXVOFEN のフォルダーに書けないか、NWSサーバーにつながっていません",
                    "このままだと、入れた内容が保存・共有されないおそれがあります。社内のネットワークと IXVOFEN 設定をご確認ください。",
                    remote ? "データの保存領域が未設定か届かない" : "NWSサーバーにつながらない",
                    NoticeAction.Company, "IXVOFEN 設定を開く"));
            }

            // This skips the snapshot contract notice when a contract message was given, so the
            // same problem is not reported twice.
            if (contractNotice is not { Length: > 0 } && pm.Contract.Color == StatusColor.Bad)
            {
                var level = LevelOf("contract", pm.Contract) ?? NoticeLevel.Orange;
                notices.Add(new AdminNotice(level,
                    pm.Contract.Value == "未契約" ? "このアプリのご契約が見つかりません"
                        : pm.Contract.Value == "期限切れ" ? "ご契約の期限が切れています"
                        : "ご契約の期限が近づいています（" + pm.Contract.Value + "）",
                    "期限が過ぎると、プロジェクト管理が開かなくなります（データは会社のフォルダーに残ります）。",
                    level == NoticeLevel.Red ? "契約の期限" : "期限が近い",
                    NoticeAction.ProductPage, "製品ページを開く"));
            }

            if (pm.Backup.Color == StatusColor.Bad)
            {
                // Only the two listed Value strings give Red. Any other Bad value falls to the
                // Orange "no destination" notice, whose Short is BackupMissingShort, so
                // WithoutBackupNudge can remove it.
                notices.Add(pm.Backup.Value switch
                {
                    "空きなし" => new AdminNotice(NoticeLevel.Red,
                        "バックアップ先の空き容量がありません", pm.Backup.Detail,
                        "バックアップ先の空き", NoticeAction.Backup, "IXVOFEN 設定を開く"),
                    "7 日以上なし" => new AdminNotice(NoticeLevel.Red,
                        $"バックアップが {AppAdminStatus.BackupStaleDays} 日以上取れていません", pm.Backup.Detail,
                        "バックアップが古い", NoticeAction.Backup, "IXVOFEN 設定を開く"),
                    // 設計の前提（別のハードディスクに保存すること）まで書き、
                    // バックアップの足場へ送る（設定で取る／先を直す）。
                    _ => new AdminNotice(NoticeLevel.Orange,
                        "バックアップ先が決まっていません",
                        "データの保存領域の PC や NAS が壊れた時に、プロジェクトのデータを戻せません。"
                        + "バックアップは、運用中のデータの保存領域とは別のハードディスク（別の機器）に保存することを、強くお勧めします。",
                        BackupMissingShort, NoticeAction.Backup,
                        "IXVOFEN 設定を開く"),
                });
            }

            if (pm.Token.Color == StatusColor.Bad)
            {
                // project-management の Ym：「使用量が上限を超えています」
                notices.Add(new AdminNotice(NoticeLevel.Orange,
                    "AI の使用量が、基本料金に含まれる量を超えています",
                    "上限を決めておかないと、思っていたより多く使われることがあります。",
                    "AI の使用量", NoticeAction.TokenUsage, "使用量と上限を開く"));
            }

            // The property pattern matches only a non-null item with a Bad colour. Its Value is
            // joined into the text as is, with nothing in between.
            if (pm.WithoutAnyApp is { Color: StatusColor.Bad } without)
            {
                notices.Add(new AdminNotice(NoticeLevel.Blue,
                    "プロジェクト管理をまだ使えない社員が " + without.Value + "います",
                    "プロジェクト管理の［このアプリを使う社員を選ぶ］で「使う」に印を付けると、その社員も使えるようになります。",
                    "未登録の社員 " + without.Value,
                    NoticeAction.AppUsers, "使う社員を選ぶ画面を開く"));
            }
        }

        // The sort is stable, so notices of equal level keep the order they were added: contract,
        // health, snapshot contract, backup, token, then employees without the app.
        return notices.OrderBy(n => n.Level).ToList();
    }

    /// <summary>項目の知らせの重さ（無印＝知らせにしない）。AppAdminHealthStatus.Tone に相当する項目だけ。</summary>
    public static NoticeLevel? LevelOf(string kind, StatusItem item)
    {
        // A non-Bad item never becomes a notice, whatever its kind.
        if (item.Color != StatusColor.Bad) return null;
        // Any unrecognized kind string falls through to Red.
        return kind switch
        {
            // 表示は注意のまま、知らせは重く。
            "health" => AppAdminStatus.HealthBroken(item.Detail) ? NoticeLevel.Red : null,
            "contract" => item.Value switch
            {
                "未契約" => NoticeLevel.Orange,
                "期限切れ" => NoticeLevel.Red,
                _ when DaysLeft(item.Value) is <= 3 => NoticeLevel.Red,
                "契約中" => ContractLevel(item.Detail),
                _ => NoticeLevel.Orange,
            },
            "backup" => NoticeLevel.Orange,
            "token" => NoticeLevel.Orange,
            "without" => NoticeLevel.Blue,
            _ => NoticeLevel.Red,
        };
    }

    /// <summary>契約状態の文の重さ：期限が過ぎたか残り 3 日までは赤、それ以外は橙。</summary>
    public static NoticeLevel ContractLevel(string notice)
    {
        // Any text containing "過ぎました" is treated as expired, whatever day count it holds.
        if (notice.Contains("過ぎました")) return NoticeLevel.Red;
        var days = DaysLeft(notice);
        // A missing count (null) matches neither bound and gives Orange. For example, "あと 3 日"
        // gives Red and "あと 4 日" gives Orange.
        return days is >= 0 and <= 3 ? NoticeLevel.Red : NoticeLevel.Orange;
    }

    /// <summary>文に入っている「残り N 日」「あと N 日」の日数。無ければ null。</summary>
    private static int? DaysLeft(string text)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text, @"(?:あと|残り)\s*(\d+)\s*日");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>いちばん強い知らせの重さ。無ければ null（（すべて）点いていない項目で使う。project-management 版の function g に合わせる）。</summary>
    public static NoticeLevel? Worst(IEnumerable<AdminNotice> notices)
        => notices.Select(n => (NoticeLevel?)n.Level).OrderBy(l => l).FirstOrDefault();

    /// <summary>見出し帯（br）の文。ふつうに使われているときは「正常」（project-management 版の Lm の br に合わせる）。</summary>
    public static string BannerText(IReadOnlyCollection<AdminNotice> notices)
    {
        // An empty list means there is nothing to report.
        if (notices.Count == 0) return "正常";
        // With a Red notice present, the first Red notice's Short is shown. For example, three
        // notices whose first Red is "契約の期限" give "契約の期限（ほか 2 件）".
        if (Worst(notices) == NoticeLevel.Red)
            return notices.First(n => n.Level == NoticeLevel.Red).Short + (notices.Count > 1 ? $"（ほか {notices.Count - 1} 件）" : "");
        // Without any Red notice, only the count is shown.
        return $"お知らせ {notices.Count} 件";
    }

    /// <summary>ホーム（br を描く所）の注意書き。</summary>
    public static string LevelText(NoticeLevel level) => level switch
    {
        NoticeLevel.Red => "すぐにご確認ください",
        NoticeLevel.Orange => "近いうちにご確認ください",
        _ => "お知らせ",
    };
}
