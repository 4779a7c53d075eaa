/*
 * Starts a WPF menu process that logs a user in, decides which of four fixed app ids they may
 * open, and launches each chosen app, usually with a 12-hour handoff session. A --mail-only
 * argument instead runs a resident loop with no window. Main builds the Application and queues
 * Start on its dispatcher. Start runs the login, opens the auth database and builds either the
 * menu or, for admins, an admin window. It also wires background watchers. DoLaunch, a local
 * function, shares two lists with the watchers and close handlers: handles (every handoff issued)
 * and pm (project board handoffs paired with their processes), which they use to revoke sessions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using AltaRo;

namespace BrilevioAppBroker;

public static class Program
{
    /// <summary>
    /// Set as the menu note when VisibleAppIds returns no ids at all.
    /// </summary>
    public const string NoAppsMessage = "使えるアプリがありません。会社の管理者にご連絡ください。";
    /// <summary>
    /// Set as the menu note when at least one id is visible and every one of them maps to the
    /// "pc-diagnostic" app code.
    /// </summary>
    public const string OnlyFreeAppsMessage = "仕事で使うアプリが、まだ割り当てられていません。会社の管理者にご相談ください。";
    public const string LoginTitle = "IXVOFEN 共通ログイン";
    public const string LoginSubtitle = "ログインしてください";
    public const string MenuTitle = "IXVOFEN メニュー";

    /// <summary>
    /// A null user means the login window came back without a signed-in user, and Start then shuts
    /// the application down.
    /// </summary>
    public static bool MustShutdownAfterLogin(StoredUser? user) => user is null;

    /// <summary>
    /// Unknown ids fall through unchanged, so a label always exists even for an id missing from
    /// this switch.
    /// </summary>
    public static string MenuLabel(string appId) => appId switch
    {
        "brilevio.progressboard" => "プロジェクト管理",
        "brilevio.partnerboard" => "取引先管理",
        "brilevio.customer-mail-ai" => "AIメール",
        "brilevio.pc-diagnostic" => "PC診断",
        _ => appId
    };

    /// <summary>
    /// 入口に出すアプリ。合言葉に許可されたアプリの一覧があればそれで判断し、
    /// 無ければ手元の許可で判断する。時刻は渡された「いま」（無ければ現在時刻）を使う。
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> VisibleAppIds(
        System.Func<string, bool> 手元の許可,
        CentralSessionContext? 合言葉 = null,
        System.DateTimeOffset? いま = null) =>
        MenuAppIds
            .Where(id => 出してよいか(id, 手元の許可, 合言葉, いま))
            .ToList();

    /// <summary>
    /// When 合言葉 is non-null and its AuthorizedAppCodes holds at least one entry, the central
    /// session alone decides through CanLaunch at いま, or at current UTC time when いま is null. A
    /// null session, a null list or an empty list all fall back to the 手元の許可 delegate, so an empty
    /// list does not hide every app.
    /// </summary>
    private static bool 出してよいか(
        string appId,
        System.Func<string, bool> 手元の許可,
        CentralSessionContext? 合言葉,
        System.DateTimeOffset? いま)
        => 合言葉 is { AuthorizedAppCodes: { Count: > 0 } codes }
            ? 合言葉.CanLaunch(appId, いま ?? System.DateTimeOffset.UtcNow)
            : 手元の許可(appId);

    /// <summary>
    /// Unknown ids yield an empty string rather than null, so callers can use the result directly
    /// as text.
    /// </summary>
    public static string MenuCode(string appId) => appId switch
    {
        "brilevio.progressboard" => "A03",
        "brilevio.partnerboard" => "A02",
        "brilevio.customer-mail-ai" => "A09",
        "brilevio.pc-diagnostic" => "ZALRATEC",
        _ => ""
    };

    /// <summary>
    /// VisibleAppIds filters this list, so the menu keeps this order and never shows an id outside
    /// these four.
    /// </summary>
    public static IReadOnlyList<string> MenuAppIds { get; } =
    [
        "brilevio.progressboard",
        "brilevio.partnerboard",
        "brilevio.customer-mail-ai",
        "brilevio.pc-diagnostic"
    ];

    /// <summary>
    /// An empty collection gives false, so the "no apps" note and the "only free apps" note never
    /// both apply. For example, a list holding only the diagnostic id gives true when AppCodeOf
    /// returns "pc-diagnostic" for it.
    /// </summary>
    public static bool OnlyFreeApps(IReadOnlyCollection<string> appIds)
        => appIds.Count > 0 && appIds.All(id => DesktopLoginContract.AppCodeOf(id) == "pc-diagnostic");

    /// <summary>
    /// 本体はDispatcher.BeginInvoke越しに呼ぶ。Start中に起きる例外もメッセージポンプの上で扱われる。
    /// </summary>
    [System.STAThread]
    public static void Main(string[] args)
    {
        // --mail-only：画面を出さず、AIメールの見張りだけを続ける（ログインの後に起こされる）
        if (args.Contains(MailKeep.MailOnlyArg))
        {
            // Resident mode returns before any Application is created, so no dispatcher or window
            // exists here. A fixture path outside the temp folder makes FixtureAuthRoot throw
            // before RunResident is called.
            MailKeep.RunResident(FixtureAuthRoot(args) ?? BrilevioPaths.AuthFolder);
            return;
        }
        // With OnExplicitShutdown the process does not end when the login window closes, so every
        // exit path in Start has to call app.Shutdown itself.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // 窓の色と形（A01Theme）は、ここで一度だけアプリの資源に取り込む
        Theme.Install(app);
        // 画面で取りこぼした例外は記録して、案内を出す（落とさない）
        StartupGuard.Attach(app.Dispatcher);
        // Start is queued rather than called directly, so it only runs once app.Run has started
        // the message loop.
        app.Dispatcher.BeginInvoke(new System.Action(() => Start(app, args)));
        app.Run();
    }

    private static void Start(Application app, string[] args)
    {
        try
        {
            // Loading the manifest first means a missing or malformed file raises one of the
            // exceptions caught at the end of Start, before any login window appears.
            var manifest = AppLaunchManifest.Load(System.AppContext.BaseDirectory);
            var version = BrilevioVersion.Current;
            QuestionButton.Install();
            // 版のフォルダから動いた時は、開いた時刻の印を書く
            VersionedOpenMark.Write(System.AppContext.BaseDirectory);
            // 空きが無い時は、ログインの前に一度だけ困った時の窓を出す。戻らずに閉じたら終える
            if (!BrilevioRescueWindow.RunAtStartup())
            {
                // A false result from the rescue window ends the process before login.
                app.Shutdown();
                return;
            }
            // 共通ログインのフォルダ（会社の保存先・NAS の下）を、時間を限って決める。届かない時は案内して終える
            var fixture = FixtureAuthRoot(args);
            // ResolveFolder receives a delegate that both creates and returns the folder. A null
            // result covers a fixture folder as well as the default one.
            var authRoot = StartupGuard.ResolveFolder(() => Directory.CreateDirectory(fixture ?? BrilevioPaths.AuthFolder).FullName);
            if (authRoot is null)
            {
                BrilevioDialog.Show(StartupGuard.NasUnreachableText, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
                app.Shutdown();
                return;
            }
            // The version text comes from BrilevioVersion.Current, read once above.
            var user = BrilevioLoginWindow.RequireLogin(LoginTitle, authRoot, subtitle: LoginSubtitle, versionText: "Ver " + version);
            if (MustShutdownAfterLogin(user))
            {
                app.Shutdown();
                return;
            }

            AuthDatabase authDb;
            // Only errors that StartupGuard.IsStorageError accepts get the warning here. Any other
            // exception reaches Start's bare catch, which shuts down without a message.
            try
            {
                authDb = new AuthDatabase(authRoot);
                authDb.Initialize();
            }
            catch (System.Exception ex) when (StartupGuard.IsStorageError(ex))
            {
                // ログインの後に台帳（landeria.db）を開けない時（一時記憶でのログインなど）は、黙って終えずに案内する
                AppLog.Error("起動：共通ログインの台帳", ex);
                BrilevioDialog.Show(StartupGuard.NasUnreachableText, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
                app.Shutdown();
                return;
            }
            // The authority is the single object that answers IsAppAllowed and issues and revokes
            // handoffs, all backed by authDb.
            var authority = new SqliteAuthSessionAuthority(authDb);
            var handles = new List<IssuedAuthSession>();
            // 開いたプロジェクト管理（引き渡しと動いている処理）。止めの見張り・再ログイン・存在の知らせが見る
            var pm = new List<(IssuedAuthSession Handoff, System.Diagnostics.Process Process)>();
            // True while any launched project board process is still running. Exited entries are
            // never removed from pm, so this checks every entry each time.
            bool PmOpen() => pm.Any(x => !x.Process.HasExited);
            bool isAdmin = user.Role == UserRole.Admin;
            var window = new BrilevioMenuWindow(user.DisplayName);
            // Usage text is only fetched when TokenUsageClient.FromEnvironment returns a client;
            // otherwise the window keeps its default.
            window.Loaded += async (_, _) =>
            {
                var usage = TokenUsageClient.FromEnvironment();
                if (usage is null) return;
                window.SetUsage(TokenUsageClient.OwnText(await usage.OwnAsync()));
            };
            // Passed to VisibleAppIds as the local permission, which only decides when the central
            // session lists no authorized codes.
            bool Allowed(string id) => authority.IsAppAllowed(user.Id, id);
            void OpenPassword() => LandeRia.Wpf.ChangeOwnPassword.Open(window, authDb, user.UserName);
            void OpenAiPrompt() => MyAiPrompt.Open(window);
            // Admin entries launch through the same DoLaunch path as menu buttons, so they pass
            // the same permission and install checks.
            AdminAppEntry Entry(string id) => new(
                id,
                DesktopLoginContract.AppCodeOf(id),
                MenuLabel(id),
                MenuCode(id),
                () => DoLaunch(id),
                null);
            // The checks run in a fixed order: permission gate, update hold, finding an installed
            // target, offering an install when none is found, offering a newer shared version, and
            // finally launching. Each refusal shows a message and returns without starting a
            // process.
            void DoLaunch(string id)
            {
                // Permission is checked again at click time, using the central session as it is
                // now, rather than relying on the visibility computed when the menu was built.
                bool allowed = authority.IsAppAllowed(user.Id, id);
                var central = BrilevioLoginWindow.LastCentralSession;
                if (!AppLaunchGate.CanAttempt(allowed, central, id, System.DateTimeOffset.UtcNow))
                {
                    // The text depends on allowed: true means the check could not be completed,
                    // and false means permission is missing.
                    System.Windows.MessageBox.Show(
                        allowed
                            ? "このアプリを使えるか確かめられませんでした。時間をおいて、もう一度お試しください。"
                            : "このアプリを使う許可がありません。会社の管理者にご相談ください。");
                    return;
                }
                // 止めが出ている間（社員の PC のプロジェクト管理だけ）は待ちの小窓を出し、止めが下りたら開く。
                // 会期が無くて待てない時は、開けないことだけを知らせる。
                if (UpdateHoldGate.BlocksOpen(id, isAdmin, UpdateHoldGate.LastHolding))
                {
                    // When the release comes, the wait calls DoLaunch again, so every check runs a
                    // second time. The blocked notice is shown only when no wait could be started
                    // and none is already running.
                    if (!UpdateHoldWait.Start(window, MenuLabel(id), () => DoLaunch(id)) && !UpdateHoldWait.IsWaiting)
                        UpdateHoldGate.ShowBlocked(window, MenuLabel(id));
                    return;
                }
                AppLaunchTarget? target = null;
                bool installedButInvalid = false;
                // Single needs exactly one manifest entry for this id and throws otherwise, so
                // every id in MenuAppIds must be in the manifest before it can be launched.
                string? expectedFile = manifest.Apps.Single(x => x.AppId == id).ExecutableRelativePath;
                // Roots are tried in the order AppInstallPlaces.Roots returns them, and the first
                // root that validates wins through the break.
                foreach (var placeEntry in AppInstallPlaces.Roots(System.AppContext.BaseDirectory))
                {
                    // Both paths are normalized and compared without a trailing backslash,
                    // ignoring case, so "C:\Apps\" and "c:\apps" count as the same shelf. Only the
                    // project board gets the installed-target validation.
                    bool isLocalShelf = id == "brilevio.progressboard"
                        && string.Equals(
                            Path.GetFullPath(placeEntry).TrimEnd('\\'),
                            Path.GetFullPath(AppInstallPlaces.InstalledRoot).TrimEnd('\\'),
                            System.StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        target = isLocalShelf
                            ? manifest.ValidateInstalledTarget(placeEntry, id)
                            : manifest.ValidateTarget(placeEntry, id);
                        break;
                    }
                    catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException or System.UnauthorizedAccessException)
                    {
                        // 確かめられなくても、ファイルがあれば「入っているが古い・壊れている」とみなす
                        installedButInvalid |= AppInstallPlaces.FileExists(placeEntry, expectedFile);
                    }
                }
                if (target is null)
                {
                    // The first install route uses the shared update folder. It applies only to
                    // the project board and only when UpdateFolder returns a folder for the
                    // session's data folder.
                    if (id == "brilevio.progressboard"
                        && LandeRia.Wpf.SharedUpdate.UpdateFolder(central?.DataFolder) is not null)
                    {
                        string update = installedButInvalid
                            ? "新しい版があります。会社のフォルダーから入れ直します。\n\n「はい」を押すと、入れ直しが始まります。"
                            : "このパソコンには、まだ入っていません。会社のフォルダーから入れます。\n\n「はい」を押すと、入れる作業が始まります。";
                        // Without the setup file in that folder, or when RunFromShare reports not
                        // started and gives no reason, control falls through to the download
                        // routes below.
                        if (System.IO.File.Exists(System.IO.Path.Combine(
                                LandeRia.Wpf.SharedUpdate.UpdateFolder(central?.DataFolder)!, "ixvofen-project-management-setup.exe")))
                        {
                            if (System.Windows.MessageBox.Show(update, "プロジェクト管理を入れる",
                                    System.Windows.MessageBoxButton.YesNo,
                                    System.Windows.MessageBoxImage.Information) != MessageBoxResult.Yes)
                                return;
                            var (started, why) = LandeRia.Wpf.SharedUpdate.RunFromShare(central);
                            if (why is not null) { System.Windows.MessageBox.Show(why, "プロジェクト管理を入れる"); return; }
                            if (started)
                            {
                                System.Windows.MessageBox.Show(
                                    "入れる作業を始めました。終わったら、もう一度「プロジェクト管理」を押してください。",
                                    "プロジェクト管理を入れる");
                                return;
                            }
                        }
                    }

                    // A null setup URL ends the launch with a not-found message, even for the
                    // project board.
                    var setupUrl = AppInstallPlaces.SetupUrl(id);
                    if (setupUrl is null)
                    {
                        System.Windows.MessageBox.Show(
                            "このアプリが見つかりません。会社の管理者にご連絡ください。");
                        return;
                    }
                    if (id == "brilevio.progressboard")
                    {
                        // A 64-character digest, the length of a hex SHA-256, enables the direct
                        // download route. Any other value skips to the browser prompt below.
                        var digest = central?.ProjectManagementSetupSha256;
                        if (digest is { Length: 64 })
                        {
                            string ask = installedButInvalid
                                ? "新しい版があります。NWSサーバーから取って入れ直します。\n\n「はい」を押すと、入れ直しが始まります（1 分ほど）。"
                                : "このパソコンには、まだ入っていません。NWSサーバーから取って入れます。\n\n「はい」を押すと、入れる作業が始まります（1 分ほど）。";
                            if (System.Windows.MessageBox.Show(ask, "プロジェクト管理を入れる",
                                    System.Windows.MessageBoxButton.YesNo,
                                    System.Windows.MessageBoxImage.Information) != MessageBoxResult.Yes)
                                return;
                            // This blocks the UI thread until the download-and-run call finishes.
                            // Running it through Task.Run means its continuations do not need the
                            // dispatcher that GetResult is holding.
                            var (started, why) = System.Threading.Tasks.Task.Run(
                                () => LandeRia.Wpf.SharedUpdate.DownloadAndRunAsync(central)).GetAwaiter().GetResult();
                            if (started)
                            {
                                System.Windows.MessageBox.Show(
                                    "入れる作業を始めました。終わったら、もう一度「プロジェクト管理」を押してください。",
                                    "プロジェクト管理を入れる");
                                return;
                            }
                            // 直接取れないときだけ、ブラウザへ渡す
                            System.Windows.MessageBox.Show(
                                (why ?? "NWSサーバーから取れませんでした。") + "\n\n代わりに、ブラウザでダウンロードします。",
                                "プロジェクト管理を入れる");
                            // This browser fallback is only reached after the direct download
                            // failed, and the reason from the failed attempt was already shown.
                            if (!AppInstallPlaces.OpenDownload(setupUrl))
                            {
                                System.Windows.MessageBox.Show(
                                    "ダウンロードを開けませんでした。会社の管理者にご連絡ください。");
                            }
                            return;
                        }
                    }

                    // This is the route for every other app, and for the project board without a
                    // usable digest. Because of the && short-circuit, OpenDownload only runs after
                    // the user answers Yes.
                    if (System.Windows.MessageBox.Show(
                            (installedButInvalid
                                ? "新しい版があります。ダウンロードして入れ直してください。\n\n「はい」を押すとダウンロードが始まります。保存したファイルを開くと、入れ直しが始まります。"
                                : "このパソコンには、まだ入っていません。ダウンロードして入れてください。\n\n「はい」を押すとダウンロードが始まります。保存したファイルを開くと、入れる作業が始まります。"),
                            "プロジェクト管理を入れる",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Information) == MessageBoxResult.Yes
                        && !AppInstallPlaces.OpenDownload(setupUrl))
                    {
                        System.Windows.MessageBox.Show(
                            "ダウンロードを開けませんでした。会社の管理者にご連絡ください。");
                    }
                    return;
                }
                // 共有フォルダーの版が、開く版より新しいとき（プロジェクト管理だけ）
                if (id == "brilevio.progressboard" && LandeRia.Wpf.SharedUpdate.HasNewerOnShare(central?.DataFolder, target.ExecutablePath)
                    && System.Windows.MessageBox.Show(
                        "新しい版（" + LandeRia.Wpf.SharedUpdate.ShareVersion(central?.DataFolder) + "）があります。会社のフォルダーから入れ直しますか？" +
                        "\n\n「いいえ」を押すと、今の版で開きます。",
                        "プロジェクト管理の更新",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    var (run, why) = LandeRia.Wpf.SharedUpdate.RunFromShare(central);
                    System.Windows.MessageBox.Show(
                        why ?? (run
                            ? "入れ直しを始めました。終わったら、もう一度「プロジェクト管理」を押してください。"
                            : "会社のフォルダーに更新が見つかりませんでした。"),
                        "プロジェクト管理の更新");
                    return;
                }

                // PC 診断の起動を控える（調べ終えたら、管理者の導入手順の 3 番目が済になる）。
                var diagnosis = id == "brilevio.pc-diagnostic" ? PcDiagnosticDone.Begin() : null;
                // Apps launched without a handoff get no session. Only the diagnostic app receives
                // an extra environment variable naming the person from Begin.
                if (!manifest.UsesHandoff(id))
                {
                    // 引き渡しの無い PC 診断には、調べ終えた印を書く人を環境で渡す。
                    LandeRia.Wpf.AuthenticatedAppLauncher.LaunchWithoutHandoff(target, diagnosis is null ? null
                        : new Dictionary<string, string> { [AuthenticatedAppLauncher.PcDiagnosticUserVariable] = diagnosis.Person });
                    // app.MainWindow is the admin window for admins and the menu window otherwise,
                    // so the notice follows whichever window is shown.
                    LaunchBusyNotice.Show(app.MainWindow, AppLaunchReport.Opened(MenuLabel(id)));
                    return;
                }
                // Each launch issues a new 12-hour handoff. Adding it to handles lets the close
                // and sign-out handlers revoke it later.
                var handoff = authority.Issue(user.Id, id, System.TimeSpan.FromHours(12));
                handles.Add(handoff);
                var child = AuthenticatedAppLauncher.Launch(target, handoff, central);
                // Only project board launches are tracked in pm, which the presence, hold and idle
                // watchers read.
                if (id == "brilevio.progressboard") pm.Add((handoff, child));
                LaunchBusyNotice.Show(app.MainWindow, AppLaunchReport.Opened(MenuLabel(id)));
            }
            // Visibility is computed once, with the current UTC time. Nothing in Start rebuilds
            // the menu later.
            var visible = VisibleAppIds(Allowed, BrilevioLoginWindow.LastCentralSession, System.DateTimeOffset.UtcNow);
            foreach (var id in visible)
                window.AddApp(MenuLabel(id), DesktopLoginContract.AppCodeOf(id) == "pc-diagnostic" ? "パソコンを調べる（無料）" : "", () => DoLaunch(id));
            // AIレスキューはサーバーにも台帳にも頼らないので、いつも出す
            window.AddApp(RescueEntry.Label, RescueEntry.Note, () => _ = RescueEntry.OpenAsync(window));
            if (visible is { Count: 0 })
                window.SetNote(NoAppsMessage);
            else if (OnlyFreeApps(visible))
                window.SetNote(OnlyFreeAppsMessage);
            // Personal buttons appear only when the login produced a central session.
            window.ShowPersonalButtons = BrilevioLoginWindow.LastCentralSession is not null;
            window.PasswordRequested += OpenPassword;
            window.AiPromptRequested += OpenAiPrompt;

            // 空き容量の見張り（帯・知らせ・自動の報告・古い記録の掃除）
            DiskWatch.Start(isAdmin);
            // 消された社員には一度だけ知らせて閉じる（閉じる時に引き渡しを取り消して終える）
            SessionGate.Deleted += text => app.Dispatcher.BeginInvoke(() =>
            {
                BrilevioDialog.Show(text, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
                app.MainWindow?.Close();
            });
            // NWSサーバーの会期がある時だけ、会期で動く見張りを始める
            if (BrilevioLoginWindow.LastCentralSession is { } session)
            {
                // PmOpen is handed over as a delegate, so the reporter reads pm live rather than a
                // snapshot.
                PresenceReporter.Start(app.Dispatcher, PmOpen);
                // 社員の PC だけ（管理者は StartWatch がすぐ戻る）
                UpdateHoldGate.StartWatch(app.Dispatcher, isAdmin, PmOpen,
                    () => { foreach (var x in pm) authority.Revoke(x.Handoff.Handle); },
                    () => app.MainWindow);
                // The sign-out callback revokes every issued handoff. The relaunch callback closes
                // the window only when AuthFolderRecheck.Relaunch succeeds.
                IdleReloginWatch.Start(app.Dispatcher, () => ServerHttp.CurrentHandle(), PmOpen,
                    () => pm.Select(x => x.Process).ToList(),
                    () =>
                    {
                        foreach (var handoff in handles)
                            authority.Revoke(handoff.Handle);
                        PresenceReporter.SendSignedOut();
                    },
                    () =>
                    {
                        // 開き直せなかった時は、そう伝えて窓を残す
                        if (AuthFolderRecheck.Relaunch(args))
                            app.MainWindow?.Close();
                        else
                            BrilevioDialog.Show(AuthFolderRecheck.RelaunchFailedMessage, "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                MobileSync.StartPolling(() => BrilevioLoginWindow.LastCentralSession, authRoot);
                // AIメールを許された人だけ、許可の札を置いて見張り（--mail-only）を起こす
                _ = MailKeep.AfterLoginAsync(session, user.Id, args);
                // この PC の今を一度送る（古いプロジェクト管理の片付けも同じ通信で）
                DesktopStatus.ReportInBackground(session);
                // ほかの PC で消された社員を、この PC の台帳からも控えを取って消す（自分は消さない）
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        using var http = ServerHttp.Create();
                        if (await SessionGate.DeletedEmailHashesAsync(http, ServerHttp.CurrentHandle(), System.Threading.CancellationToken.None) is { } hashes)
                            LocalUserArchive.CleanUp(authDb, hashes, user.UserName, System.DateTime.UtcNow);
                    }
                    catch (System.Exception ex) when (ex is System.InvalidOperationException or IOException
                                                          or System.UnauthorizedAccessException or System.Data.Common.DbException)
                    {
                        AppLog.Write("消された社員の片付けで止まった：" + ex.GetType().Name);
                    }
                });
            }
            else
            {
                // 会期が無い時は、古いプロジェクト管理の片付けだけを裏で行う
                _ = System.Threading.Tasks.Task.Run(OldProjectManagement.RunHere);
            }

            // For admins, the menu window is built but never shown, although DoLaunch still uses
            // it as the owner for wait and blocked notices.
            if (user.Role == UserRole.Admin)
            {
                var adminEntries = visible.Select(Entry).ToList();
                var admin = new BrilevioAdminTopWindow(authDb, authRoot, user, adminEntries)
                {
                    AsEntry = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // This is the same cleanup as the menu window's Closed handler, because for admins
                // this window is the one whose closing ends the process.
                admin.Closed += (_, _) =>
                {
                    IdleReloginWatch.Stop();
                    PresenceReporter.SendSignedOut();
                    // 発行した引き渡しを、閉じるときにすべて取り消す
                    foreach (var session in handles)
                        authority.Revoke(session.Handle);
                    app.Shutdown();
                };
                app.MainWindow = admin;
                admin.Show();
                return;
            }

            // Closing the menu stops the idle watcher, reports sign-out, revokes every handoff in
            // handles, and then shuts down explicitly.
            window.Closed += (_, _) =>
            {
                IdleReloginWatch.Stop();
                PresenceReporter.SendSignedOut();
                // 発行した引き渡しを、閉じるときにすべて取り消す
                foreach (var session in handles)
                    authority.Revoke(session.Handle);
                app.Shutdown();
            };
            app.MainWindow = window;
            window.Show();
        }
        // 框の横のアプリの一覧（brilevio-app-manifest.json）が無い・壊れている時は、黙って終えずに知らせる
        catch (System.Exception ex) when (ex is System.IO.InvalidDataException or FileNotFoundException or System.Text.Json.JsonException)
        {
            System.Windows.MessageBox.Show(
                "IXVOFEN のアプリが見つかりません。会社の管理者にご連絡ください。",
                "IXVOFEN 起動確認",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            app.Shutdown();
        }
        catch
        {
            app.Shutdown();
        }
    }

    /// <summary>
    /// The "--fixture-auth-root" value is accepted only under the system temp folder. If the value
    /// falls outside that folder, an exception is thrown rather than falling back.
    /// </summary>
    public static string? FixtureAuthRoot(string[] args)
    {
        var index = System.Array.IndexOf(args, "--fixture-auth-root");
        // Returns null when the flag is absent or is the last argument with no value, and the
        // caller then uses BrilevioPaths.AuthFolder.
        if (index < 0 || index + 1 >= args.Length) return null;
        var path = System.IO.Path.GetFullPath(args[index + 1]);
        // The temp path is forced to end with exactly one separator, so with temp "/tmp/" a value
        // of "/tmp/x" passes but "/tmpother" does not.
        var temp = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath()).TrimEnd(System.IO.Path.DirectorySeparatorChar)
            + System.IO.Path.DirectorySeparatorChar;
        // The comparison ignores case, so a value that differs from the temp folder only in letter
        // case still passes.
        if (!path.StartsWith(temp, System.StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException("fixture-auth-root-must-be-temp");
        return path;
    }
}
