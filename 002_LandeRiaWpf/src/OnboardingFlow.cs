/*
 * Works out which of the ten onboarding steps are done and which one to guide the user to next,
 * and keeps the per-person marks that feed that decision as small text files. AutoDone turns
 * detected state (folder choice, settings snapshot, install state, whether project management was
 * opened) into a table of true, false or unknown. Resolve adds the step numbers the person marked
 * by hand, read by ReadManualDone, which also folds in marks saved in older file formats.
 * CurrentStepNumber, ShownDone and GuideStep then choose what the whole panel shows, and the *In
 * variants do the same for one screen's steps from StepsOf. Step numbers are 1-based and array
 * slots are step number minus one; every writer skips writing in rescue mode and ignores IO and
 * access errors.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LandeRia.Storage;
using LandeRia.Wpf.Controls;

namespace LandeRia.Wpf;

/// <summary>
/// 導入手順（オンボーディング）の判定と、その印を置く場所。
/// 自動で分かる値と、手で「済」にした印を合わせて、済み／残りを決める。
/// 印は人ごと・画面ごとのファイルとして、既定のフォルダーに置く。
/// </summary>
public static class OnboardingFlow
{
    /// <summary>導入手順のステップの数。</summary>
    public const int StepCount = 10;

    /// <summary>会社のフォルダー（データ保管先）を決めるステップ番号。</summary>
    public const int CompanyFolderStep = 1;

    /// <summary>②社員登録のステップ番号。</summary>
    public const int EmployeeStep = 2;

    /// <summary>③PC 診断のステップ番号。</summary>
    public const int PcDiagnosticStep = 3;

    /// <summary>バックアップの曜日と時間を決めるステップ番号。</summary>
    public const int BackupStep = 4;

    /// <summary>自動で設定が見つかった時に添える文。</summary>
    public const string DetectedAheadNote = "（設定はあります）";

    /// <summary>手で済にした時に添える文。</summary>
    public const string MarkedAheadNote = "（済にしてあります）";

    /// <summary>
    /// Slot i holds the title of step i+1 and must stay in step with StepCount; MarkdownSectionOf
    /// matches guide headings against this text, so rewording a title needs an entry in the
    /// old-heading table to keep older guide text matching.
    /// </summary>
    public static readonly string[] StepTitles =
    {
        "IXVOFEN のデータを保管する場所を決めます",
        "社員を登録します",
        "この PC を調べます（PC 診断）",
        "バックアップの曜日と時間を決めます",
        "プロジェクト管理を使う社員と、できることを決めます",
        "基本項目（会社の決めごと）を入れます",
        "プロジェクト管理をこのパソコンに入れて、開きます",
        "取引先を登録します",
        "最初のプロジェクトと、作業を登録します",
        "社員に知らせて、PC を承認します",
    };

    /// <summary>
    /// Parallel to StepTitles: slot i is the purpose text of step i+1.
    /// </summary>
    public static readonly string[] StepPurposes =
    {
        "社員全員が同じデータを見られるように、会社の共有フォルダーを決めます。",
        "社員がログインできるように、一人ずつ登録します。",
        "この PC で IXVOFEN が動くかを調べます。",
        "データの保存領域の PC や NAS が壊れた時に戻せるように、バックアップをとります。",
        "社員を登録しただけでは、まだプロジェクト管理は使えません。ここで使う人を選ぶと、その人が使えるようになります。",
        "属性やタスクの名前を先に決めておくと、社員は選ぶだけで入力でき、言葉もそろいます。",
        "プロジェクト管理の画面を使うには、このパソコンに一度だけ入れる作業が要ります。",
        "お客様や外注先を先に登録しておくと、プロジェクトを作る時に選ぶだけで済みます。",
        "実際の仕事を一つ入れてみて、社員が使い始められる状態にします。",
        "社員が自分の PC からログインできるようにします。",
    };

    /// <summary>
    /// Parallel to StepTitles: slot i is the how-to text of step i+1.
    /// </summary>
    public static readonly string[] StepSummaries =
    {
        "管理者トップの［IXVOFEN 設定］で、［参照…］からいつも使っている NAS の場所を選ぶか、共有先の IP アドレスと共有名を入れて、［保存］を押します。書けるかと空き（500 GB 以上）は、保存の時に確かめます。",
        "管理者トップの［社員一覧・新規登録］→［＋ 社員を追加］で、メールアドレスと名前を入れて、［登録］を押します。ご自分のほかに 1 人登録すると済になります（管理者でも利用者でも）。",
        "管理者トップの［PC診断］で、この PC で IXVOFEN が動くかを調べます。PC 診断で調べ終わると、自動で済みになります（調べずに進める時は［済にする］を押してください）。",
        "管理者トップの［IXVOFEN 設定］の右の「バックアップ先」で、共有フォルダーと、とる曜日と時間を選んで、［保存］を押します。",
        "［プロジェクト管理］の［このアプリを使う社員を選ぶ］ボタンで、使う社員と、できる事に印を付けて、［保存］ボタンを押します。",
        "［基本項目の設定］で、属性・Lタスク名・Mタスク名・Sタスク入力ルールを入れて、［保存］を押します。",
        "［プロジェクト管理を開く］を押します。入っていない時は、案内のとおりに入れてから、もう一度押します。",
        "プロジェクト管理のメニューの［取引先マスター］→［＋ 新しい取引先］で、区分を選んで、［保存する］を押します。",
        "プロジェクト管理のメニューの［プロジェクト管理］→［＋ 新規プロジェクト登録］で登録します。続けて、L・M・S のタスクを登録します。",
        "社員に、届いた ZIP を展開して「NWSAI起動」を開き、ログインするよう案内します（2 回目からはデスクトップの「IXVOFEN」から開けます）。初めてのパソコンでは、案内メールの初回コードを入れてもらいます（登録のしかたは［端末の一覧と承認］で決めます）。",
    };

    /// <summary>
    /// Slot i flags step i+1; the true slots are steps 1, 2, 4, 5 and 7.
    /// </summary>
    public static readonly bool[] AutoDetectable = { true, true, false, true, true, false, true, false, false, false };

    /// <summary>
    /// 以前の番号付けで保存された手順番号を、今の番号に付け替える表
    /// （添字が以前の番号、値が今の番号）。
    /// </summary>
    private static readonly int[] 前の番号から = { 0, 3, 1, 4, 2, 5, 6, 7, 8, 9, 10 };

    /// <summary>案内の文から節を探す時に、以前の見出しでも当てるための表（添字は手順の添字）。</summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> 前の見出し = new()
    {
        [0] = "会社のデータを置く場所を決めます",
        [5] = "会社の決めごとを入れます",
    };

    /// <summary>IXVOFEN の管理画面で案内する手順番号。</summary>
    public static readonly int[] IxvofenSteps = { 1, 2, 3 };

    /// <summary>プロジェクト管理の設定画面で案内する手順番号。</summary>
    public static readonly int[] ProjectManagementSteps = { 5, 6, 7 };

    /// <summary>プロジェクト管理の設定画面で使う見出し（キーは手順番号）。</summary>
    private static readonly Dictionary<int, string> プロジェクト管理の見出し = new()
    {
        [5] = "このアプリを使う社員を選ぶ",
        [6] = "基本項目の設定",
        [7] = "プロジェクト管理を開く",
    };

    /// <summary>印を置く既定のフォルダー。</summary>
    public static string DefaultFolder { get; set; } =
        Path.Combine(LocalUserData.Root(), "IXVOFEN", "導入手順");

    /// <summary>
    /// 節の並びから、ある手順の見出しで始まる節を見つける（見つからなければ null）。
    /// </summary>
    public static int? MarkdownSectionOf(int index, string[] sections)
    {
        // index here is the 0-based slot, not the step number; sections are scanned in order and
        // the first match wins.
        for (var i = 0; i < sections.Length; i++)
        {
            // Only the section's first line is treated as its heading.
            var heading = sections[i].Split('\n').FirstOrDefault() ?? "";
            // Ordinal Contains lets the heading carry extra text such as a number prefix; for
            // slots 0 and 5 a heading holding the older wording also matches.
            if (heading.Contains(StepTitles[index], StringComparison.Ordinal)
                || (前の見出し.TryGetValue(index, out var old) && heading.Contains(old, StringComparison.Ordinal)))
                return i;
        }
        // No section matched, which includes an empty array.
        return null;
    }

    /// <summary>
    /// 社員がいるか。自分以外の社員が登録されていれば true。
    /// </summary>
    public static bool EmployeesExist(AuthDatabase database)
    {
        // Each user becomes a name paired with whether the role is Admin.
        var people = new UserRepository(database).GetAll()
            .Select(u => (u.UserName, IsAdmin: u.Role == UserRole.Admin));
        // The signed-in email from the admin bar is the name treated as "me".
        return OthersExist(people, BrilevioAdminBar.CurrentEmail);
    }

    /// <summary>判定の本体。他人が登録されていれば true（自分の行があれば除く）。</summary>
    public static bool OthersExist(System.Collections.Generic.IEnumerable<(string Name, bool IsAdmin)> people,
        string me)
    {
        // With a known "me", any user whose trimmed name differs case-insensitively counts,
        // whatever the role: users "a@x" and " A@X" with me "a@x" give false, and adding "b@x"
        // gives true; an empty list always gives false.
        if (!string.IsNullOrWhiteSpace(me))
            return people.Any(p =>
                !string.Equals(p.Name.Trim(), me.Trim(), System.StringComparison.OrdinalIgnoreCase));
        // 自分が分からない時は管理者でない人がいる時だけ済
        return people.Any(p => !p.IsAdmin);
    }

    /// <summary>
    /// 自動で決まる値の表（true＝済／false＝未／null＝自動では分からない）。
    /// </summary>
    public static bool?[] AutoDone(bool? folderChosen, AppSettingsSnapshot? snap,
        bool? installed, bool? employeesExist = null, bool pmOpened = false)
    {
        // All slots start as null (unknown); only the cases below fill some of them in.
        var auto = new bool?[StepCount];
        // Step 1 takes the folder answer as it is, null included.
        auto[CompanyFolderStep - 1] = folderChosen;   // 共有フォルダー
        // Step 2: an explicit employeesExist true wins; otherwise no snapshot means unknown,
        // UserCount above 0 means done, and zero users is false only when online, unknown when
        // offline.
        auto[EmployeeStep - 1] = employeesExist == true // 社員の登録
            ? true
            : snap is null
                ? default(bool?)
                : snap.UserCount > 0
                    ? true
                    : (snap.Online ? false : default(bool?));
        // Step 3 is never decided here, so only a manual mark completes it.
        auto[PcDiagnosticStep - 1] = default(bool?);  // PC 診断
        // Step 4 is always treated as done.
        auto[BackupStep - 1] = true;                  // バックアップ
        // Step 5 is known only from an online snapshot, done exactly when UserCount is above 0; an
        // offline or missing snapshot leaves it unknown.
        auto[5 - 1] = snap is not null && snap.Online // プロジェクト管理を使う社員
            ? snap.UserCount > 0
            : default(bool?);
        // Step 6 can only turn true, once project management has been opened.
        auto[6 - 1] = pmOpened ? true : default(bool?); // 基本項目
        // Step 7: opened means done, a known "not installed" means not done, and installed but
        // never opened stays unknown.
        auto[7 - 1] = pmOpened                          // プロジェクト管理の導入
            ? true
            : (installed == false ? false : default(bool?));
        // Steps 8 to 10 stay unknown, so they finish only through manual marks.
        auto[8 - 1] = default(bool?);                   // 取引先
        auto[9 - 1] = default(bool?);                   // 最初のプロジェクト
        auto[10 - 1] = default(bool?);                  // 社員への案内と PC の承認
        return auto;
    }

    /// <summary>手動の値（手順番号の集合）を足して決める。</summary>
    public static bool[] Resolve(bool?[] auto, System.Collections.Generic.IReadOnlySet<int> manualDoneSteps)
    {
        // auto must have at least StepCount slots.
        var done = new bool[StepCount];
        // Unknown and false both count as not done unless the manual set holds the 1-based number:
        // auto[2] null with manual {3} gives done[2] true.
        for (var i = 0; i < StepCount; i++)
            done[i] = auto[i] == true || manualDoneSteps.Contains(i + 1);
        return done;
    }

    /// <summary>残り最初の手順番号（なければ null＝全部済）。</summary>
    public static int? CurrentStepNumber(bool[] done)
    {
        // Returns the 1-based number of the first unfinished step.
        for (var i = 0; i < done.Length; i++)
            if (!done[i])
                return i + 1;
        // Everything is done, or the array is empty.
        return null;
    }

    /// <summary>手順が全部済か。</summary>
    public static bool AllDone(bool[] done) => done.All(d => d);

    /// <summary>
    /// 済として見せる表。先頭から続けて済の所までだけ済にする。
    /// </summary>
    public static bool[] ShownDone(bool[] done)
    {
        // Shows a step as done only if every earlier step is done too.
        var shown = new bool[done.Length];
        var allSoFar = true;
        for (var i = 0; i < done.Length; i++)
        {
            // Once one step is unfinished, all later ones show as not done: done {T,F,T} shows
            // {T,F,F}.
            allSoFar = allSoFar && done[i];
            shown[i] = allSoFar;
        }
        return shown;
    }

    /// <summary>
    /// 案内の欄を出すか：必ず出す指定か、まだ残りがある時。
    /// </summary>
    public static bool PanelVisible(bool[] done, bool dismissedMark, bool forceShow)
        => forceShow || !AllDone(done);

    /// <summary>案内を出す手順番号（出さない時は null）。</summary>
    public static int? GuideStep(bool[] done, bool dismissedMark, bool forceShow)
        => PanelVisible(done, dismissedMark, forceShow) ? CurrentStepNumber(done) : null;

    /// <summary>画面ごとの手順番号の並び。</summary>
    public static int[] StepsOf(string screen)
        => screen == "BrilevioAppSettingsWindow" ? ProjectManagementSteps : IxvofenSteps;

    /// <summary>画面ごとの見出し（プロジェクト管理の設定画面では差し替える）。</summary>
    public static string TitleOf(string screen, int n)
        => screen == "BrilevioAppSettingsWindow" && プロジェクト管理の見出し.TryGetValue(n, out var title)
            ? title
            : StepTitles[n - 1];

    /// <summary>並びの中で残り最初の手順番号（なければ null）。</summary>
    public static int? CurrentIn(bool[] done, int[] steps)
    {
        // steps holds 1-based numbers and is walked in its own order; the result is a step number,
        // not a position.
        foreach (var n in steps)
            if (!done[n - 1])
                return n;
        return null;
    }

    /// <summary>並びの中で、先頭から続けて済の所までだけ済にした表。</summary>
    public static bool[] ShownDoneIn(bool[] done, int[] steps)
    {
        // The result is indexed by position in steps, not by step number.
        var shown = new bool[steps.Length];
        var allSoFar = true;
        for (var i = 0; i < steps.Length; i++)
        {
            // With steps {5,6,7} and done for 5 and 7 only, the result is {T,F,F}.
            allSoFar = allSoFar && done[steps[i] - 1];
            shown[i] = allSoFar;
        }
        return shown;
    }

    /// <summary>並びの中で案内を出す手順番号（なければ null）。</summary>
    public static int? GuideStepIn(bool[] done, int[] steps, bool forceShow)
    {
        // Without forceShow, a screen with nothing left gets no guide.
        if (!forceShow && CurrentIn(done, steps) is null)
            return null;
        // When forced, this can still be null if every step on the screen is done.
        return CurrentIn(done, steps);
    }

    /// <summary>人を表すファイル名の頭（名前の SHA-256 の先頭 12 桁）。</summary>
    private static string Who(string person)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((person ?? "").Trim().ToLowerInvariant())))
            .Substring(0, 12);

    /// <summary>
    /// Current format: one file per person, shared by all screens, holding current step numbers.
    /// </summary>
    private static string ManualFile(string folder, string person)
        => Path.Combine(folder, Who(person) + "_手動済_順番2.txt");

    /// <summary>
    /// Older format: one file per person holding numbers in the old step order.
    /// </summary>
    private static string OldOrderManualFile(string folder, string person)
        => Path.Combine(folder, Who(person) + "_手動済_全画面.txt");

    /// <summary>
    /// Oldest format: one file per person and screen holding 0-based old-order slots.
    /// </summary>
    private static string OldManualFile(string folder, string person, string screen)
        => Path.Combine(folder, Who(person) + "_" + screen + "_手動済.txt");

    /// <summary>カンマ区切りの番号を読む（shift を足し、範囲外は捨てる）。</summary>
    private static HashSet<int> ReadNumbers(string file, int shift)
        => File.ReadAllText(file)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n + shift : 0)
            .Where(n => n >= 1 && n <= StepCount)
            .ToHashSet();

    /// <summary>
    /// Dismiss marks are kept per person and per screen.
    /// </summary>
    private static string DismissFile(string folder, string person, string screen)
        => Path.Combine(folder, Who(person) + "_" + screen + "_確認済.txt");

    /// <summary>手で済にした手順番号を読む（以前の書式の印も今の番号に付け替えて足す）。</summary>
    public static HashSet<int> ReadManualDone(string folder, string person, string screen)
    {
        // IO or access errors give an empty set; any other exception still propagates.
        try
        {
            var manual = ManualFile(folder, person);
            // Comma-separated numbers are read; text that is not a number, and values outside 1–10
            // after the shift, are dropped.
            var result = File.Exists(manual) ? ReadNumbers(manual, 0) : new HashSet<int>();

            var oldOrder = OldOrderManualFile(folder, person);
            // Old-order numbers are mapped through the renumber table, so an old 2 becomes 1 and
            // an old 1 becomes 3.
            if (File.Exists(oldOrder))
                result.UnionWith(ReadNumbers(oldOrder, 0).Select(n => 前の番号から[n]));

            var old = OldManualFile(folder, person, screen);
            // The oldest file stores 0-based slots, so 1 is added before remapping: a stored 0
            // becomes 1, then 3.
            if (File.Exists(old))
                result.UnionWith(ReadNumbers(old, 1).Select(n => 前の番号から[n]));

            // The union merges duplicates across all three sources.
            return result;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new HashSet<int>();
        }
    }

    /// <summary>手順を手で済にする。</summary>
    public static void MarkManualDone(string folder, string person, string screen, int stepNumber)
    {
        try
        {
            // Reading first brings marks from the older files into the set, so the rewrite below
            // saves them in the current file and numbering.
            var steps = ReadManualDone(folder, person, screen);
            // Nothing is written when the step was already marked or in rescue mode.
            if (!steps.Add(stepNumber) || RescueMode.IsOn)
                return;
            Directory.CreateDirectory(folder);
            // Numbers are saved in ascending order, for example "1,3,4".
            File.WriteAllText(ManualFile(folder, person), string.Join(",", steps.OrderBy(n => n)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The opened mark is per app id, not per person.
    /// </summary>
    private static string OpenedFile(string folder, string appId)
        => Path.Combine(folder, "開いた_" + appId + ".txt");

    /// <summary>アプリを開いた印を既定のフォルダーに置く。</summary>
    public static void MarkAppOpened(string appId) => MarkAppOpened(DefaultFolder, appId);

    /// <summary>アプリを開いた印を置く（最初の 1 回だけ）。</summary>
    public static void MarkAppOpened(string folder, string appId)
    {
        if (RescueMode.IsOn)
            return;
        try
        {
            // An existing mark is left as is, so the stored time is that of the first open.
            if (File.Exists(OpenedFile(folder, appId)))
                return;
            Directory.CreateDirectory(folder);
            // The file holds only a time; AppOpened checks nothing but whether the file exists.
            File.WriteAllText(OpenedFile(folder, appId), DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>アプリを開いた印があるか。</summary>
    public static bool AppOpened(string folder, string appId)
    {
        try
        {
            return File.Exists(OpenedFile(folder, appId));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable location counts as never opened.
            return false;
        }
    }

    /// <summary>案内を確認済にした印があるか。</summary>
    public static bool IsDismissed(string folder, string person, string screen)
        => File.Exists(DismissFile(folder, person, screen));

    /// <summary>案内を確認済にした印を置く。</summary>
    public static void Dismiss(string folder, string person, string screen)
    {
        if (RescueMode.IsOn)
            return;
        try
        {
            Directory.CreateDirectory(folder);
            // Each call overwrites the mark with the current time; IsDismissed only checks whether
            // the file exists.
            File.WriteAllText(DismissFile(folder, person, screen), DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
