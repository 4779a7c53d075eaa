/*
 * Decides which files and folders the app may clean up, lists them, and then deletes them or, when
 * the BRILEVIO_AI_DATA variable is set, moves them into a timestamped practice folder.
 * DefaultPlaces builds a CleanupPlaces, and the path helpers derive the cleanup roots from it.
 * RescuePlan and RetentionPlan only read the disk and return candidate items. Execute and
 * RemoveOldBackups then remove the items one at a time. IsAllowed is applied both when a plan is
 * built and again in Execute, so a caller-supplied list can never reach outside the cleanup roots.
 * Failures are reported in the Kept list instead of being thrown.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using LandeRia.Storage;
using AltaRo;

namespace LandeRia.Wpf
{
    // 片付け場（根拠：概要 1・設計 7.3/7.4）。
    public static class IxvofenCleanup
    {
        // 片付けた種類の名前（結果の言葉に使う）
        public const string KindOldVersion = "古い版";   // 上書き更新が動かした旧版
        public const string KindUpdateTemp = "更新の一時ファイル"; // 途中まで取れた更新
        public const string KindOldLog = "古い記録";     // 書きためたエラー記録やアップロード記録
        public const string KindKeep = "IXVOFEN の一時保存";   // 旧版の一時保存・アプリの一時保存
        public const string PracticeFolderName = "一時保存_片付け"; // 練習のときの移す先
        public const string PracticeNote = "（練習：消さずに移しました）"; // 結果の言葉に付ける印
        public const int LogDays = 30;          // 記録は30日で片づける
        /// <summary>
        /// With three ProgressBoard_ folders, RetentionPlan keeps only the one whose name sorts
        /// last and collects the other two.
        /// </summary>
        public const int KeepOldVersions = 1;   // 旧版の一時保存はいちばん新しい1つだけ残す（更新するたび1つ増えるため）
        public const int KeepBackups = 2;       // 毎日の保険は2世代だけ残す
        /// <summary>
        /// RetentionPlan applies this as a running total over log files, newest first, not as a
        /// limit on each file.
        /// </summary>
        public const long LogMaxBytes = 200_000_000L; // 記録は200MBまで残す（設計書7.4）
        public const string UpdateTempName = "IXVOFEN-update"; // 更新の一時置き場の名前
        public const string SetupLogName = "IXVOFEN-project-management-setup.log"; // 更新の記録
        public const string OldVersionPrefix = "ProgressBoard_"; // 更新が動かす旧版の名前

        // 標準の置き場所
        public static CleanupPlaces DefaultPlaces
        {
            // The getter rebuilds the object on every read, so a share root or special folder that
            // changes is picked up the next time it is read.
            get
            {
                var install = AppInstallPlaces.InstalledRoot;
                // This list goes to CleanupPlaces as its last argument. It holds the running app
                // folder, the installed app folder, the share root and three user folders.
                var allowed = new List<string>
                {
                    AppContext.BaseDirectory,                 // 手で置いた版の場所
                    Path.Combine(install, "apps", "ProgressBoard"), // 動かして使っている版
                };
                var share = DiskWatch.ShareRoot();
                // A null or empty share root is skipped, so an empty string never becomes a folder
                // in the list.
                if (share != null && share.Length > 0)
                {
                    allowed.Add(share); // 共有の置き場
                }
                foreach (var folder in new[]
                {
                    Environment.SpecialFolder.MyDocuments,
                    Environment.SpecialFolder.DesktopDirectory,
                    Environment.SpecialFolder.MyPictures,
                })
                {
                    var p = Environment.GetFolderPath(folder);
                    // GetFolderPath can return an empty string when a folder does not exist on the
                    // machine, and that case is skipped.
                    if (p != null && p.Length > 0) allowed.Add(p);
                }
                return new CleanupPlaces(
                    install,
                    Path.Combine(LocalUserData.Root(), "IXVOFEN"),
                    Path.GetTempPath(),
                    allowed);
            }
        }

        // 置き場所から道を組み立てる（引数で決まる・試験で軽くなるように）
        public static string OldVersionsRoot(CleanupPlaces p) => Path.Combine(p.InstallRoot, "apps", "一時保存");            // 動かした旧版（IXVOFEN\apps\一時保存）
        public static string UpdateTempRoot(CleanupPlaces p) => Path.Combine(p.Temp, UpdateTempName);                      // IXVOFEN-update（Temp の下）
        public static string KeepRoot(CleanupPlaces p) => Path.Combine(p.LocalIxvofen, "一時保存");                          // 旧版の一時保存 + アプリの一時保存
        public static IReadOnlyList<string> LogRoots(CleanupPlaces p) => new[]
        {
            Path.Combine(p.LocalIxvofen, "A03_エラー"),                         // 書きためたエラー記録（逃がした分）
            Path.Combine(p.LocalIxvofen, BrilevioPaths.FolderNameOf("共通ログイン"), "ログ"), // アップロード記録
        };
        /// <summary>
        /// IsAllowed only accepts paths strictly below one of these roots. A root itself can never
        /// be removed, only its contents.
        /// </summary>
        public static IReadOnlyList<string> AllowedRoots(CleanupPlaces p) =>
            new[] { OldVersionsRoot(p), UpdateTempRoot(p), KeepRoot(p) }.Concat(LogRoots(p)).ToList(); // 触ってよい場所（この下だけ）

        // 道を比べる用の整え方（片方がもう片方の下にあるか）
        private static string Full(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// The separator is appended before the prefix test. With root "C:\A", "C:\A\b" matches but
        /// "C:\AB\x" does not.
        /// </summary>
        private static bool IsUnder(string full, string root) =>
            full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        private static bool SameOrUnder(string full, string root) =>
            string.Equals(full, root, StringComparison.OrdinalIgnoreCase) || IsUnder(full, root);

        // 更新の記録の控え（IXVOFEN-project-management-setup.log.前_<刻み>）は Temp の直下にだけ置かれる
        private static bool IsSetupLogBackup(string full, CleanupPlaces p) =>
            string.Equals(Path.GetDirectoryName(full), Full(p.Temp), StringComparison.OrdinalIgnoreCase) &&
            Path.GetFileName(full).StartsWith(SetupLogName + ".前_", StringComparison.OrdinalIgnoreCase);

        // 触ってよいか：守る場所とその上下は拒み、更新の記録の控えか片付け場の下だけ通す
        public static bool IsAllowed(string path, CleanupPlaces p)
        {
            string full;
            // A path that cannot be normalized counts as not allowed, so a malformed path is never
            // touched.
            try { full = Full(path); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

            foreach (var prot in p.Protected)
            {
                if (string.IsNullOrWhiteSpace(prot)) continue;
                var f = Full(prot);
                if (SameOrUnder(full, f) || SameOrUnder(f, full)) return false; // 守る場所・その上／下
            }
            // Setup log backups live in Temp, which is not a cleanup root, so they need this
            // separate exception.
            if (IsSetupLogBackup(full, p))
            {
                return true;
            }
            return AllowedRoots(p).Any(root => IsUnder(full, Full(root)));
        }

        // ファイルの大きさ、フォルダは中の合計（取れないときは 0）
        public static long SizeOf(string path)
        {
            try
            {
                if (File.Exists(path)) return new FileInfo(path).Length;
                var d = new DirectoryInfo(path);
                // Reparse points count as 0, so a link is neither followed into its target nor
                // counted twice.
                if (!d.Exists || d.Attributes.HasFlag(FileAttributes.ReparsePoint)) return 0; // リンクは数えない
                long sum = 0;
                foreach (var e in d.EnumerateFileSystemInfos())
                {
                    // The recursive call handles subfolders. An error inside a subfolder makes
                    // only that subfolder count as 0, but an error while enumerating this folder
                    // discards the whole partial sum.
                    sum += e is FileInfo f ? f.Length : SizeOf(e.FullName);
                }
                return sum;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
            {
                return 0;
            }
        }

        // 中身の一覧（無ければ・読めなければ空）
        private static IEnumerable<FileSystemInfo> Children(string folder)
        {
            try
            {
                // ToList runs inside the try so that errors raised during lazy enumeration are
                // caught here too. The result is empty both when the folder is missing and when it
                // cannot be read.
                return Directory.Exists(folder)
                    ? new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList()
                    : new List<FileSystemInfo>();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<FileSystemInfo>();
            }
        }

        // 一覧の1つ（フォルダは中の合計の大きさ）
        private static CleanupItem Item(FileSystemInfo e, string kind) =>
            new(e.FullName, SizeOf(e.FullName), kind, e is DirectoryInfo);

        // 記録のファイル（記録置き場の中と、Temp 直下の更新の記録の控え）
        private static IEnumerable<FileInfo> LogFiles(CleanupPlaces p) =>
            LogRoots(p).SelectMany(Children).OfType<FileInfo>()
            .Concat(Children(p.Temp).OfType<FileInfo>().Where(f => IsSetupLogBackup(Full(f.FullName), p)));

        // 回収の計画（読むだけ・設計 7.3）：
        // 旧版の退避所の中身 ／ 更新の一時ファイル（更新中でなければ） ／ 30日より前の記録 ／ 一時保存の中身
        public static IReadOnlyList<CleanupItem> RescuePlan(CleanupPlaces p, DateTime now, bool setupRunning)
        {
            var items = new List<CleanupItem>();
            // Unlike RetentionPlan, every entry here is listed whatever its age or count. Entries
            // without the ProgressBoard_ prefix are labelled as temporary saves.
            foreach (var e in Children(OldVersionsRoot(p)))
            {
                items.Add(Item(e, e.Name.StartsWith(OldVersionPrefix, StringComparison.OrdinalIgnoreCase) ? KindOldVersion : KindKeep));
            }
            if (!setupRunning)
            {
                // While an update is running, its temporary files are left out entirely, so a
                // download in progress is not pulled away.
                foreach (var e in Children(UpdateTempRoot(p))) items.Add(Item(e, KindUpdateTemp));
            }
            foreach (var f in LogFiles(p).Where(f => f.LastWriteTime < now.AddDays(-LogDays))) items.Add(Item(f, KindOldLog));
            foreach (var e in Children(KeepRoot(p))) items.Add(Item(e, KindKeep));
            // Filtering at the end drops any candidate that sits in or above a protected folder,
            // even though it came from a cleanup root.
            var safe = new List<CleanupItem>();
            safe.AddRange(items.Where(i => IsAllowed(i.Path, p)));
            return safe;
        }

        // 保管の上限の計画（読むだけ）
        // ① 退避所（ProgressBoard_<刻み>）：いちばん新しい1つを残し あとは回収
        // ② 更新の一時ファイル（Temp\IXVOFEN-update）：10分よりも前のもの → 回収（実行中ならしない）
        // ③ 記録（A03_エラー と ログ と Temp\IXVOFEN-project-management-setup.log.前_*）：30日・200MBの内で残す
        public static IReadOnlyList<CleanupItem> RetentionPlan(CleanupPlaces p, DateTime now, bool setupRunning)
        {
            var items = new List<CleanupItem>();
            // ① 退避所：名前の刻みが新しいものから KeepOldVersions 個 残す
            foreach (var d in Children(OldVersionsRoot(p)).OfType<DirectoryInfo>()
                .Where(d => d.Name.StartsWith(OldVersionPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name, StringComparer.Ordinal)
                .Skip(KeepOldVersions))
            {
                items.Add(Item(d, KindOldVersion));
            }
            // ② 更新の一時ファイル
            if (!setupRunning)
            {
                // The 10-minute age limit leaves recently written update files in place even when
                // no setup is detected as running.
                foreach (var e in Children(UpdateTempRoot(p)).Where(e => e.LastWriteTime < now.AddMinutes(-10))) items.Add(Item(e, KindUpdateTemp));
            }
            // ③ 記録：新しいものから並べ、30日より前・200MB を越える分を回収
            var logs = LogFiles(p).OrderByDescending(f => f.LastWriteTime).ToList();
            long keep = 0;
            foreach (var f in logs)
            {
                // A log older than 30 days is always collected. A recent one is collected only if
                // it would push the running total past the limit. For example, recent files of 150
                // MB, 60 MB and 30 MB keep 150, collect 60 (210 > 200) and keep 30 (180), so a
                // smaller, older file can survive after a larger one is dropped.
                if (f.LastWriteTime < now.AddDays(-LogDays) || keep + f.Length > LogMaxBytes)
                {
                    items.Add(Item(f, KindOldLog));
                }
                else
                {
                    keep += f.Length;
                }
            }
            var safe = new List<CleanupItem>();
            safe.AddRange(items.Where(i => IsAllowed(i.Path, p)));
            return safe;
        }

        // 練習の印（BRILEVIO_AI_DATA）。入っているときは消さずに、実データ側の「一時保存_片付け」へ移す
        public static bool IsPractice => !string.IsNullOrWhiteSpace(DiskWatch.Env("BRILEVIO_AI_DATA"));

        // 練習のときの、1回の動かしで使う刻みのフォルダ（練習でなければ null）
        private static string? NewPracticeFolder()
        {
            var data = DiskWatch.Env("BRILEVIO_AI_DATA");
            if (data == null || string.IsNullOrWhiteSpace(data)) return null;
            // The timestamp is taken from local time, and each Execute or RemoveOldBackups call
            // gets its own folder.
            var baseDir = Path.Combine(data.Trim(), PracticeFolderName, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var dir = baseDir;
            // If the folder already exists because two runs landed in the same second, "_2", "_3"
            // and so on are tried until a free name is found.
            for (var i = 2; Directory.Exists(dir); i++) dir = baseDir + "_" + i; // まれに同じ秒が続いたとき
            return dir;
        }

        // 実データのひとつを 練習では どこに移すか。
        // 1回の動かしのフォルダの中に、元の道のままの形で（: は消す）
        public static string PracticeTarget(string practiceFolder, string path)
        {
            var full = Full(path);
            // The original full path is rebuilt under the practice folder. "C:\Temp\x" becomes
            // "C\Temp\x", and "\\srv\share\f" becomes "UNC\srv\share\f".
            var rel = full.StartsWith(@"\\", StringComparison.Ordinal) // 共有フォルダは先頭の\\をフォルダにする
                ? Path.Combine("UNC", full.Substring(2))
                : full.Replace(":", "");
            var target = Path.Combine(practiceFolder, rel.TrimStart('\\'));
            var dir = target;
            // A clash with an existing file or folder gets "_2", "_3" and so on, so an earlier
            // move is never overwritten.
            for (var i = 2; File.Exists(dir) || Directory.Exists(dir); i++) dir = target + "_" + i;
            return dir;
        }

        // ひとつ取り除く：練習でなければ消し、練習なら移す先へ移す
        private static void TakeAway(string path, bool isDirectory, string? practiceFolder)
        {
            if (practiceFolder == null)
            {
                // A missing directory is ignored inside DeleteTree, and a missing file is checked
                // here, so an item that has already vanished still counts as done.
                if (isDirectory) DeleteTree(new DirectoryInfo(path));
                else if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                return;
            }
            var target = PracticeTarget(practiceFolder, path); // BRILEVIO_AI_DATA\一時保存_片付け\<刻み>\…
            // This refuses a move whose target would sit inside the source. That happens when the
            // practice folder itself lies under the path being removed.
            if (SameOrUnder(Full(target), Full(path))) throw new IOException("移し先が元の中にあります。");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!isDirectory)
            {
                if (File.Exists(path)) File.Move(path, target);
                return;
            }
            if (!Directory.Exists(path)) return;
            // フォルダは丸ごと移す。できないときは、リンクでなければファイルごとに移す
            try { Directory.Move(path, target); }
            catch (IOException) when (!new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                MoveTreeByFiles(new DirectoryInfo(path), target);
            }
        }

        // フォルダを中から作り直して移す（丸ごと移せないときだけ）
        private static void MoveTreeByFiles(DirectoryInfo dir, string target)
        {
            // The check repeats at every level of recursion, so a link nested deeper stops the
            // move partway through. Files already moved stay at the target.
            if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("リンクは移しません。");
            Directory.CreateDirectory(target);
            // The listing is copied first because the loop moves entries out of the folder it is
            // enumerating.
            foreach (var e in dir.EnumerateFileSystemInfos().ToList())
            {
                if (e is DirectoryInfo sub) MoveTreeByFiles(sub, Path.Combine(target, sub.Name));
                else File.Move(e.FullName, Path.Combine(target, e.Name));
            }
            // Non-recursive delete: it succeeds only if everything was moved out, otherwise it
            // throws and the item is kept.
            dir.Delete(false); // 空になったところ
        }

        // 一覧のうち触ってよいものだけを取り除く（設計 7.3：外はさわらない）。触れないもの・失敗したものは残す
        public static (IReadOnlyList<CleanupItem> Done, IReadOnlyList<CleanupItem> Kept) Execute(IEnumerable<CleanupItem> items, CleanupPlaces p)
        {
            var done = new List<CleanupItem>();
            var kept = new List<CleanupItem>();
            // Created once per call, so every item in one run shares the same timestamped folder.
            var practice = NewPracticeFolder(); // 練習なら、1回の動かしの移し先（実データは消さない）
            foreach (var item in items)
            {
                // The check is repeated here because items can come from any caller, not only from
                // the plans.
                if (!IsAllowed(item.Path, p))
                {
                    kept.Add(item);
                    continue;
                }
                try
                {
                    TakeAway(item.Path, item.IsDirectory, practice);
                    done.Add(item);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException
                    or ArgumentException or NotSupportedException)
                {
                    kept.Add(item); // 使用中などはそのまま残す
                }
            }
            return (done, kept);
        }

        // 再帰で消す（ReadOnly を直してから消す・リンクは本体だけ消す）
        private static void DeleteTree(DirectoryInfo dir)
        {
            if (!dir.Exists) return;
            // A link is removed on its own, without recursing, so the contents of its target are
            // left untouched.
            if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) { dir.Delete(false); return; }
            foreach (var e in dir.EnumerateFileSystemInfos().ToList())
            {
                if (e is DirectoryInfo sub) DeleteTree(sub);
                else { e.Attributes = FileAttributes.Normal; e.Delete(); }
            }
            // Resetting to a plain directory attribute clears a read-only flag that would
            // otherwise block the delete.
            dir.Attributes = FileAttributes.Directory;
            dir.Delete(false);
        }

        // 保管の上限どおりに片付ける（レスキューのときは何もしない・更新中は更新の一時ファイルに触らない）
        public static (IReadOnlyList<CleanupItem> Done, IReadOnlyList<CleanupItem> Kept) ApplyRetention(CleanupPlaces p, DateTime now)
        {
            // In rescue mode nothing is planned or removed, and both lists come back empty.
            if (RescueMode.IsOn) return (Array.Empty<CleanupItem>(), Array.Empty<CleanupItem>());
            // The setup state is read once and passed to the plan, which then leaves the update
            // folder alone for this whole run.
            return Execute(RetentionPlan(p, now, SharedUpdate.SetupRunning()), p);
        }

        // 合計
        public static long Total(IEnumerable<CleanupItem> items) => items.Sum(i => i.Bytes);

        // 見せる言葉に整える（10億バイト未満は MB、以上は GB）
        public static string SizeText(long bytes) => bytes < DiskWatch.GB ? DiskWatch.MbText(bytes) : DiskWatch.GbText(bytes);

        // 取り除いたものを種類ごとに「古い版 3 件・古い記録 2 件」とまとめる
        public static string Summary(IReadOnlyList<CleanupItem> removed) => removed.Count == 0
            ? ""
            : string.Join("・", removed.GroupBy(i => i.Kind).Select(g => $"{g.Key} {g.Count()} 件")) + "（合わせて " + SizeText(Total(removed)) + "）";

        // 中身の一覧（種類・名前・大きさを1行ずつ）
        public static string ListText(IReadOnlyList<CleanupItem> items) =>
            string.Join(Environment.NewLine, items.Select(i => $"・{i.Kind}：{Path.GetFileName(i.Path)}（{SizeText(i.Bytes)}）"));

        // バックアップの置き場所：フォルダ設定のバックアップ欄（設計 7.3）と、
        // 共有ルートとその下の各フォルダの直下にある「バックアップ」「Backup」
        public static IReadOnlyList<string> BackupRoots(string shareRoot)
        {
            var roots = new List<string>();
            try
            {
                var settingsFile = Path.Combine(shareRoot, BrilevioPaths.FolderNameOf("プロジェクト管理"), "フォルダ設定.json");
                if (File.Exists(settingsFile))
                {
                    // The settings folder is used only if it is set and exists. Unreadable or
                    // malformed JSON falls through to the name search below.
                    var cfg = JsonSerializer.Deserialize<BrilevioFolders>(File.ReadAllText(settingsFile));
                    if (cfg != null && cfg.BackupFolder != null && cfg.BackupFolder.Length > 0 && Directory.Exists(cfg.BackupFolder)) roots.Add(cfg.BackupFolder);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
            {
                // 読めないときは名前で探す分だけ
            }

            // The share root itself and each of its direct subfolders are searched one level down.
            // Names are matched exactly, so "backup" in lower case is not found.
            foreach (var projectRoot in Subdirs(shareRoot).Prepend(shareRoot))
            {
                foreach (var ch in Subdirs(projectRoot))
                {
                    var name = Path.GetFileName(ch);
                    if (name == "バックアップ" || name == "Backup")
                    {
                        roots.Add(ch);
                    }
                }
            }
            var result = new List<string>();
            // Paths are normalized before removing duplicates, so the settings folder and a name
            // match pointing to the same place appear once.
            result.AddRange(roots.Select(Full).Distinct(StringComparer.OrdinalIgnoreCase));
            return result;
        }

        private static IEnumerable<string> Subdirs(string folder)
        {
            // A missing or unreadable folder yields no subfolders instead of an error.
            try { return Directory.Exists(folder) ? Directory.GetDirectories(folder) : Array.Empty<string>(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        // 古いバックアップ＝新しい世代を keep 個（少なくとも2つ）残した残り
        public static IReadOnlyList<string> OldBackups(string backupRoot, int keep = KeepBackups)
        {
            var result = new List<string>();
            // At least two generations are always skipped. With keep = 1 and five generations from
            // BrilevioBackup.Generations, the first two names are skipped and three paths are
            // returned.
            result.AddRange(BrilevioBackup.Generations(backupRoot).Skip(Math.Max(keep, 2)).Select(n => Path.Combine(backupRoot, n)));
            return result;
        }

        // 容量を食っているもの：共有ルート直下のファイルと各フォルダの中身から大きい順に max 個。古いバックアップは必ず入れる
        public static IReadOnlyList<ShareItem> Biggest(string shareRoot, int max = 12, CancellationToken cancel = default)
        {
            // This set is normalized and case-insensitive so it can be matched against the paths
            // enumerated below.
            var old = BackupRoots(shareRoot)
                .SelectMany(r => OldBackups(r)).Select(Full).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var items = new List<ShareItem>();
            foreach (var child in Children(shareRoot))
            {
                // Cancellation is checked per entry, because SizeOf on a large folder can be slow.
                cancel.ThrowIfCancellationRequested();
                if (child is FileInfo)
                {
                    // Top-level files count as their own length. Top-level folders are not sized
                    // as a whole; their children are listed instead.
                    items.Add(new ShareItem(child.FullName, ((FileInfo)child).Length, false));
                    continue;
                }
                foreach (var grandChild in Children(child.FullName))
                {
                    cancel.ThrowIfCancellationRequested();
                    items.Add(new ShareItem(grandChild.FullName, SizeOf(grandChild.FullName), old.Contains(Full(grandChild.FullName))));
                }
            }
            // 一覧に出なかった古いバックアップも足す
            foreach (var o in old.Where(o =>
                !items.Any(i => string.Equals(Full(i.Path), o, StringComparison.OrdinalIgnoreCase))))
            {
                // Old backups outside the share's two-level layout, such as a configured backup
                // folder elsewhere, are added here with their own size.
                items.Add(new ShareItem(o, SizeOf(o), true));
            }
            var ordered = new List<ShareItem>();
            // The largest max items are joined by every old backup, de-duplicated by path and
            // sorted again. With max = 12, an old backup ranked 20th still appears, giving 13
            // items.
            ordered.AddRange(items.OrderByDescending(i => i.Bytes).Take(max)
                .Concat(items.Where(i => i.IsOldBackup))
                .DistinctBy(i => Full(i.Path))
                .OrderByDescending(i => i.Bytes));
            return ordered;
        }

        // 古いバックアップを取り除く（置き場所の外に出るものは残す・練習なら移す）
        public static (IReadOnlyList<CleanupItem> Done, IReadOnlyList<CleanupItem> Kept) RemoveOldBackups(string shareRoot)
        {
            var done = new List<CleanupItem>();
            var kept = new List<CleanupItem>();
            var practice = NewPracticeFolder();
            foreach (var root in BackupRoots(shareRoot))
            {
                foreach (var path in OldBackups(root))
                {
                    var item = new CleanupItem(path, SizeOf(path), "古いバックアップ", true);
                    // An old backup path that normalizes to somewhere outside its backup root is
                    // reported as kept and never touched. IsAllowed is not used here because
                    // backup roots are not cleanup roots.
                    if (!IsUnder(Full(path), Full(root)))
                    {
                        kept.Add(item);
                        continue;
                    }
                    try
                    {
                        // Backups are always treated as folders, so a generation that is a file is
                        // not removed by the directory branch and is still reported as done.
                        TakeAway(path, true, practice);
                        done.Add(item);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException
                        or ArgumentException or NotSupportedException)
                    {
                        kept.Add(item); // 使用中などはそのまま残す
                    }
                }
            }
            return (done, kept);
        }
    }
}
