/*
 * Runs a one-click update in three steps: put a hold on staff sessions, run the caller's import,
 * then release the hold only if this run set it. Load decides whether a hold is possible; when PCs
 * are in use, the caller's callback gets their lines before Stop asks the server to hold. After a
 * successful import, PmChanges supplies up to three note lines for DoneText. Every network step is
 * a settable delegate, so tests can replace Load, Stop, Complete, ReadHold, Me and the change
 * readers. ReleaseLeftoverHoldAsync is a separate path that clears a leftover hold, but only while
 * no button import is running and only when MayRelease confirms this user set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>
/// アップデート 1 回押しの分。止める → 取り込む → 止めるのを解く を順に実行し、
/// 後片付けを <c>finally</c> に置いて、失敗・中断のどちらでも必ず解く。
///
/// 止められなくても（失敗・拒否・中断）取り込みは進める。止められていないので
/// 「解く」も呼ばない。
///
/// この一式は手動の取り込みには触れない（ここを呼ぶのはアップデート 1 回押しだけ）。
/// </summary>
public static class UpdateOneClick
{
    /// <summary>
    /// 取り込み中の案内（本店・州の共通）。
    /// </summary>
    public const string ImportingLabel = "新しい版を取り込んでいます。終わるまでお待ちください。";

    /// <summary>
    /// 押していたボタンの表記。赤字の大きい案内と対で出る。
    /// </summary>
    public const string ImportingButtonLabel = "取り込んでいます…";

    /// <summary>
    /// 取り込みが済んだあとの案内の見出し（本店・州の共通）。
    /// </summary>
    public const string DoneTitle = "プロジェクト管理が新しい版になりました。";

    /// <summary>
    /// Builds a new TextBlock on each call, so each screen gets its own element. The caller passes
    /// the red brush, so the colour is the same wherever it is shown.
    /// </summary>
    public static TextBlock ImportingBig(Brush red) {
        var t = new TextBlock {
            Text = ImportingLabel,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = red,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8),
        };
        // The fixed automation id lets UI automation find the importing notice, whichever screen
        // shows it.
        AutomationProperties.SetAutomationId(t, "M01-UPDATE-IMPORTING");
        return t;
    }

    /// <summary>
    /// 案内の見出し（本店・州の共通）。
    /// </summary>
    public const string ChangesHead = "主に新しくなったこと：";

    /// <summary>
    /// DoneText always ends with this note, whether or not any change lines are present.
    /// </summary>
    public const string StaffNote = "社員の方は、次にプロジェクト管理を開いた時に新しい版に入れ替わります。";

    /// <summary>
    /// 案内の材料に置く中央番台の案内文。
    /// </summary>
    public const string ChangesPath = "download/ixvofen-setup.changes.txt";

    /// <summary>
    /// 案内の材料に置くプロジェクト管理の案内文。
    /// </summary>
    public const string PmChangesPath = "download/ixvofen-project-management-setup.changes.txt";

    /// <summary>
    /// Same text as DoneTitle. StaffDoneText uses it but never appends StaffNote, and it adds the
    /// blank-line gap only when there are change lines.
    /// </summary>
    public const string StaffDoneTitle = "プロジェクト管理が新しい版になりました。";

    /// <summary>
    /// 取り込みが済んだ旨の案内文（本店・州の共通）。要点があれば添え、最後に社員への案内を置く。
    /// </summary>
    public static string DoneText(IReadOnlyList<string> changes)
        => DoneTitle + "\n\n"
         + (changes.Count > 0 ? ChangesHead + "\n" + string.Join("\n", changes.Select(c => "・" + c)) + "\n\n" : "")
         + StaffNote;

    /// <summary>
    /// 社員に出す案内。要点があれば添える。
    /// </summary>
    public static string StaffDoneText(IReadOnlyList<string> changes)
        => StaffDoneTitle
           + (changes.Count > 0 ? "\n\n" + ChangesHead + "\n" + string.Join("\n", changes.Select(c => "・" + c)) : "");

    /// <summary>
    /// 「いま使っている PC」の案内の置き場。
    /// </summary>
    public static TextBlock UsingBlock(string lines) {
        // Used to hold the text from UsingLines, and it gets its own automation id as well.
        var t = new TextBlock {
            Text = lines,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        AutomationProperties.SetAutomationId(t, "M01-UPDATE-USING");
        return t;
    }

    /// <summary>
    /// 案内に並べる 1 行（メール（PC の名前）が今使っています。次に開いた時に新しい版になります）。
    /// </summary>
    public static string UsingLine(UpdateDecision.Unconfirmed u)
        => u.Email + "（" + u.PcName + "）が今使っています（次に開いた時に新しい版になります）";

    /// <summary>案内の行を 1 つの文面にする（1 台は 1 行ずつ、3 台までを並べて、あとは件数を添える）。</summary>
    public static string UsingLines(IReadOnlyList<UpdateDecision.Unconfirmed> pcs) {
        // Shows at most three PCs. With five PCs, you get three lines plus one line saying "2
        // more". An empty list joins to an empty string.
        var lines = pcs.Take(3).Select(UsingLine).ToList();
        if (pcs.Count > 3) lines.Add($"ほか {pcs.Count - 3} 台の PC で使っています（次に開いた時に新しい版になります）");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// 1 回押しの本体。止める → 取り込む → 止めていたら解く。
    /// 使っている PC があれば、取り込みの前に <paramref name="使っている"/> へその案内を渡す。
    /// </summary>
    public static async Task<Result> RunAsync(Window owner, Func<CancellationToken, Task<(bool, string)>> import,
        CancellationToken ct = default, Action<string>? 使っている = null) {
        // Set only when the server reports Holding after Stop. The finally block reads it, so a
        // run that never held anything never calls Complete.
        var held = false;
        try {
            // A null check result, or one where CanUpdate is false, skips the hold entirely, but
            // the import below still runs.
            var check = await Load(ct);
            if (check != null && check.CanUpdate) {
                // When PCs are in use, the callback gets their lines before the hold request, and
                // the in-use list goes to Stop.
                var busy = check.UnconfirmedPcs.Count > 0;
                if (busy) 使っている?.Invoke(UsingLines(check.UnconfirmedPcs));
                var reply = await Stop(busy, busy ? check.UnconfirmedPcs : null!, ct);
                var state = reply.State;
                // A missing state counts as not held. In that case the import goes on without a
                // hold, and the finally block will not try to release one.
                held = state != null && state.Holding;
                AppLog.Write(held ? "アップデート：取り込みの前に社員のプロジェクト管理を止めた（自動）" : "アップデート：止められなかったが、取り込みは進める");
            }

            // The import runs whether or not the hold took. Any exception it throws passes up to
            // the caller after the finally block has run.
            var (ok, message) = await import(ct);
            // On failure, the result has Ok and Cancelled both false, and the dialog text puts a
            // fixed heading before the import's message.
            if (!ok) return new Result(false, false, message, "新しい版を取り込めませんでした。\n\n" + message);

            // PmChanges returns an empty list on any read failure, so DoneText simply drops the
            // changes section.
            var changes = await PmChanges(ct);
            return new Result(true, false, message, DoneText(changes));
        } finally {
            // Placing the release in finally means a failed import, an exception or a cancellation
            // still releases a hold this run set.
            if (held) {
                UpdateHoldGate.HoldState? done = null;
                try {
                    // CancellationToken.None is used so that a cancelled caller token cannot stop
                    // the release. The three expected network errors are swallowed here, which
                    // leaves done null.
                    done = await Complete(CancellationToken.None);
                } catch (Exception ex) when (ex is HttpRequestException
                                                   or TaskCanceledException
                                                   or InvalidOperationException) {
                }
                // A null result, or a state still Holding, is logged as not released. Only a
                // non-null, non-holding state is logged as released.
                AppLog.Write(done != null && !done.Holding ? "アップデート：止めるのを解いた（自動）" : "アップデート：止めるのを解けなかった（次に管理者トップを開いた時に解く）");
            }
        }
    }

    /// <summary>
    /// ボタンの文言（赤字の太字に変え、枠を出す）。ボタンの見た目だけを変える。
    /// </summary>
    public static void MakeLoud(Button button, Brush red) {
        // Changes only visual properties: the red fill, white text, a larger bold font, padding
        // and a minimum width.
        button.Background = red;
        button.Foreground = Brushes.White;
        button.BorderBrush = red;
        button.FontSize = 18;
        button.FontWeight = FontWeights.Bold;
        button.Padding = new Thickness(22, 10, 22, 10);
        button.MinWidth = 240;
    }

    // --- 副作用はここに集めて、テストではここを差し替える ---

    /// <summary>
    /// 判定の材料。
    /// </summary>
    public static Func<CancellationToken, Task<UpdateDecision.Check>> Load { get; set; } = async ct => {
        // Each delegate creates its own client with a 10-second timeout and disposes it when the
        // call ends. No connection is shared between steps.
        using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(10));
        return await UpdateDecision.LoadAsync(http, ct);
    };

    /// <summary>止める／続ける の送信。</summary>
    public static Func<bool, IReadOnlyList<UpdateDecision.Unconfirmed>, CancellationToken, Task<UpdateDecision.StopReply>> Stop { get; set; } =
        async (proceed, seen, ct) => { using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(10)); return await UpdateDecision.StopAsync(http, proceed, seen, ct); };

    /// <summary>止めるのを解く。</summary>
    public static Func<CancellationToken, Task<UpdateHoldGate.HoldState>> Complete { get; set; } =
        async ct => { using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(10)); return await UpdateHoldGate.SendAsync(http, "api/v3/admin/company/update-hold/complete", UpdateHoldGate.KeepMinimumBody, ct); };

    /// <summary>
    /// 中央番台の案内の材料。取れないときは空。
    /// </summary>
    public static Func<CancellationToken, Task<IReadOnlyList<string>>> Changes { get; set; } = async ct => {
        // Uses a shorter 5-second timeout. A request error, a timeout or cancellation, or an
        // invalid operation all give an empty list instead of an exception.
        try { using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(5));
            return ChangeLines(await http.GetStringAsync(ChangesPath, ct)); }
        catch (System.Net.Http.HttpRequestException) { return System.Array.Empty<string>(); }
        catch (System.Threading.Tasks.TaskCanceledException) { return System.Array.Empty<string>(); }
        catch (System.InvalidOperationException) { return System.Array.Empty<string>(); }
    };

    /// <summary>
    /// 取り込んだあとの PM の案内を読む。取れないときは空（案内は出さない）。
    /// </summary>
    public static Func<CancellationToken, Task<IReadOnlyList<string>>> PmChanges { get; set; } = async ct => {
        try {
            using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(5));
            // GetAsync is used instead of GetStringAsync, so a non-success status yields an empty
            // list below rather than throwing.
            using var r = await http.GetAsync(PmChangesPath, ct);
            return r.IsSuccessStatusCode ? ChangeLines(await r.Content.ReadAsStringAsync(ct)) : System.Array.Empty<string>();
        }
        catch (System.Net.Http.HttpRequestException) { return System.Array.Empty<string>(); }
        catch (System.Threading.Tasks.TaskCanceledException) { return System.Array.Empty<string>(); }
        catch (System.InvalidOperationException) { return System.Array.Empty<string>(); }
    };

    /// <summary>未確認がいる時に出す二段目の確認。</summary>
    public static Func<Window, UpdateDecision.Check, bool> Confirm { get; set; } =
        (owner, check) => ConfirmDialog.Show(owner, "今、IXVOFEN を使っている PC があります",
            UpdateDecision.SecondLines(check),
            "このまま更新すると、その PC で保存していない入力が失われることがあります。",
            "それでも更新する", "やめる", new SolidColorBrush(Color.FromRgb(0xc2, 0x41, 0x0c)), backIsDefault: true);

    /// <summary>いま止まっているかを見るためだけの照会（止め先へ送らない）。</summary>
    public static Func<CancellationToken, Task<UpdateHoldGate.HoldState>> ReadHold { get; set; } =
        async ct => { using var http = ServerHttp.Create(timeout: System.TimeSpan.FromSeconds(10)); return await UpdateHoldGate.SendAsync(http, path: null, ct); };

    /// <summary>
    /// 残った止めを解くかどうかを決めるときに照らす、いまの自分の ID。
    /// </summary>
    public static Func<Guid?> Me { get; set; } = () => BrilevioLoginWindow.LastCentralSession?.UserId;

    /// <summary>
    /// 止めたまま残っていれば、自分が止め手のときだけ解く。止まっていないなら何もしない（止め先へ送らない）。
    /// </summary>
    public static async Task ReleaseLeftoverHoldAsync() {
        try {
            // A false result means a button import already holds the import flag. Returning here,
            // before the inner try, also avoids calling EndImport for a flag this method never
            // took.
            if (!UpdateNotice.TryBeginImport()) return; // ボタン操作が進行中
            try {
            var check = await Load(CancellationToken.None);
            // If nothing is holding, or the check cannot be read, the method returns before any
            // hold request is sent.
            if (check == null || !check.Holding) return;

            // 自分が止め手でないなら解かない
            var state = await ReadHold(CancellationToken.None);
            // ReadHold only queries the state. Release goes ahead only if the recorded holder
            // matches the current user's id.
            if (!MayRelease(state, Me())) {
                AppLog.Write("アップデート：別の管理者が立てた止め、または読めない＝解かない");
                return;
            }
            // Runs without a cancellation token, while the import flag is still held. The finally
            // block below then clears the flag on every path after it was taken.
            var done = await Complete(CancellationToken.None);
            AppLog.Write(done != null && !done.Holding ? "アップデート：止めたまま残っていたので解いた（自動）" : "アップデート：止めたまま残っているが解けなかった");
            } finally { UpdateNotice.EndImport(); }
        } catch (System.Net.Http.HttpRequestException) {
            // 保険なので、読めないときは何もしない
        } catch (System.Threading.Tasks.TaskCanceledException) {
        } catch (System.InvalidOperationException) {
        }
    }

    /// <summary>
    /// 保険で解いてよい状態かを決める（純粋）。止まっていて、止めたのが自分のときだけ true。
    /// <para>
    /// 持ち主が分からなければ解かない。
    /// </para>
    /// </summary>
    public static bool MayRelease(UpdateHoldGate.HoldState? s, Guid? me)
    {
        // A missing state, a state that is not holding, or an unknown current user all refuse
        // release.
        if (s == null || !s.Holding || me == null) return false;
        // The user id is formatted as "D", the hyphenated 36-character form, and compared without
        // regard to case, so an upper-case id from the server still matches.
        return string.Equals(s.ChangedBy, me.Value.ToString("D"), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>行に分けた文面から、案内に使う行だけを取る（空でない先頭 3 行。行頭の印は落とす）。</summary>
    public static IReadOnlyList<string> ChangeLines(string? text)
        => ((text ?? "").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            .Select(l => l.Trim().TrimStart('\uFEFF').TrimStart('・', '-', ' '))
            .Where(l => l.Length > 0)
            .Take(3).ToList();

    /// <summary>判定と押下の結果。Cancelled は「やめた」。</summary>
    public sealed record Result(bool Ok, bool Cancelled, string Message, string DialogText);
}
