/*
 * Opens optional windows that may or may not exist in this assembly, looking them up by full type
 * name. Open resolves the type and brings an already open instance forward. Otherwise it picks the
 * public constructor that accepts the most of four known values, creates the window through
 * reflection and shows it modally. Callers get null on success, or one of two messages meant for
 * the user; failure details go to AppLog. Names maps display labels to the type names to pass in.
 */
using System.Reflection;
using System.Windows;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// このアセンブリにあるかもしれない追加の画面を、型の名前で探して開きます。
/// </summary>
public static class OptionalScreen
{
    /// <summary>画面の名 → 型の名前</summary>
    public static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["④ トークン"] = "LandeRia.Wpf.BrilevioTokenUsageWindow",
            ["⑥ 常駐AIのプロンプト"] = "LandeRia.Wpf.BrilevioResidentAiPromptWindow",
            ["⑦ オプション"] = "LandeRia.Wpf.BrilevioAppOptionsWindow",
            ["⑧ バックアップの設定"] = "LandeRia.Wpf.BrilevioBackupSettingsWindow",
            ["⑨ スキル"] = "LandeRia.Wpf.BrilevioSkillsWindow"
        };

    /// <summary>その画面の型がこのアセンブリにあるか。</summary>
    public static bool Exists(string typeName) => Find(typeName) != null;

    /// <summary>
    /// 開く。開けたとき（またはすでに開いていて前に出したとき）は null、開けなかったときは利用者に見せる文を返します。
    /// </summary>
    public static string? Open(string typeName, string appCode, string appName, AuthDatabase database, AppPermissionClient client, Window owner)
    {
        // With throwOnError false an absent type yields null, which is reported as "not ready yet"
        // rather than as an error.
        var type = Find(typeName);
        if (type == null)
        {
            return NotYet;
        }

        // Types that are found but do not derive from Window are logged and refused.
        if (!typeof(Window).IsAssignableFrom(type))
        {
            AppLog.Write($"OptionalScreen: {type.Name} は Window ではない");
            return CannotOpen;
        }

        // 同じ画面はすでに開いていれば前に出す。
        var openWindows = System.Windows.Application.Current?.Windows.OfType<Window>() ?? [];
        // Without a running Application the list is empty. A match needs the exact type and a
        // window that is loaded and visible; hidden instances do not count, so a new window is
        // created.
        if (AlreadyOpen(type, openWindows) is { } opened)
        {
            if (opened.WindowState == WindowState.Minimized)
            {
                opened.WindowState = WindowState.Normal;
            }
            opened.Activate();
            return null;
        }

        var built = PickConstructor(type, appCode, appName, database, client);
        if (built == null)
        {
            AppLog.Write($"OptionalScreen: {type.Name} の作り方が決まりと違う（渡せる物：appCode, appName, database, client）");
            return CannotOpen;
        }

        try
        {
            // ShowDialog blocks, so Open returns only after the window has closed.
            var window = (Window)built.Value.ctor.Invoke(built.Value.args);
            window.Owner = owner;
            window.ShowDialog();
            return null;
        }
        catch (TargetInvocationException ex)
        {
            // Only exceptions thrown inside the constructor arrive wrapped in
            // TargetInvocationException, and the inner one is logged. Exceptions raised during
            // ShowDialog are not caught here.
            AppLog.Error($"OptionalScreen: {type.Name}", ex.InnerException ?? ex);
            return CannotOpen;
        }
    }

    /// <summary>
    /// Matches the exact runtime type, so a subclass of type is not treated as the same screen.
    /// </summary>
    public static Window? AlreadyOpen(Type type, IEnumerable<Window> windows) =>
        windows.FirstOrDefault(w => w.GetType() == type && w.IsLoaded && w.IsVisible);

    /// <summary>渡せる引数で作れるコンストラクタのうち、渡せる物を最も多く受け取る 1 つを選ぶ。</summary>
    public static (ConstructorInfo ctor, object?[] args)? PickConstructor(Type type, string appCode, string appName, AuthDatabase database, AppPermissionClient client)
    {
        (ConstructorInfo ctor, object?[] args)? picked = null;
        // Starts at -1 so that a constructor matching none of the values, such as a parameterless
        // one, can still be chosen.
        var best = -1;
        foreach (var ctor in type.GetConstructors())
        {
            var parameters = ctor.GetParameters();
            var args = new object?[parameters.Length];
            var matched = 0;
            var inputs = 0;
            var ok = true;
            foreach (var p in parameters)
            {
                var t = p.ParameterType;
                // String parameters are filled by declared order: the first gets appCode and the
                // second appName. A third string matches nothing and needs a default value. Any
                // other parameter without a default rules the constructor out.
                if (t == typeof(string) && inputs == 0) { args[p.Position] = appCode; inputs++; matched++; }
                else if (t == typeof(string) && inputs == 1) { args[p.Position] = appName; inputs++; matched++; }
                else if (t == typeof(AuthDatabase)) { args[p.Position] = database; matched++; }
                else if (t == typeof(AppPermissionClient)) { args[p.Position] = client; matched++; }
                else if (p.HasDefaultValue) { args[p.Position] = p.DefaultValue; }
                else { ok = false; break; }
            }
            // The comparison is strict, so on a tie the first constructor found is kept. For
            // example, given (string) and (string, AuthDatabase), the second wins with 2 matches
            // against 1.
            if (ok && matched > best)
            {
                picked = (ctor, args);
                best = matched;
            }
        }
        return picked;
    }

    /// <summary>画面を開けなかったときの文。</summary>
    public const string CannotOpen = "この画面を開けませんでした。お手数ですが、右上の［質問］からお知らせください。";

    /// <summary>画面の型がまだ無いときの文。</summary>
    public const string NotYet = "この画面は、まだ準備中です。できたら押せるようになります。";

    static Type? Find(string typeName) =>
        typeof(OptionalScreen).Assembly.GetType(typeName, false);
}
