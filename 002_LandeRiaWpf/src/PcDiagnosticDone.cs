/*
 * Links a finished PC diagnostic run to the third onboarding step. Begin reads the per-user
 * "finished" mark file, stores its text in a Launch and adds that Launch to a pending list guarded
 * by a lock. Later, CheckFinished (on close) or CheckPending (when returning without closing)
 * rereads the mark. If the text changed and its timestamp is not too far in the future, it writes
 * the manual-done mark for the Launch's owner and raises Changed. Cancel drops a Launch when the
 * start failed.
 */
using AltaRo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandeRia.Wpf;

/// <summary>
/// PC 診断の「調べ終えた」を手順の 3 番目の消し込みにつなげる配線区。
///   起動の始めに控えを残し、閉じた時に控えが先へ進み、調べ終えた日時が控えた後にあれば 3 番目を済にします。
/// </summary>
public static class PcDiagnosticDone
{
    /// <summary>短すぎたら消し込まない時間（見た合図）</summary>
    public static readonly TimeSpan QuickExit = TimeSpan.FromSeconds(20);
    /// <summary>調べ終えた日時が未来寄りのずれはこれだけ認める</summary>
    public static readonly TimeSpan FutureSlack = TimeSpan.FromMinutes(5);
    /// <summary>起動をした人。</summary>
    public static Func<string?> Person { get; set; } = FirstHelpGate.CurrentPerson;

    /// <summary>
    /// 今走っている診断の控え。
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Launches still waiting to be checked; every read or write of this list happens under the
    /// gate lock.
    /// </summary>
    private static readonly List<Launch> pending = [];

    /// <summary>起動の時に残す控え。</summary>
    public sealed class Launch
    {
        /// <summary>
        /// Person picks the mark file to read, Before is that file's trimmed text before the start,
        /// and Owner is whose onboarding step gets marked.
        /// </summary>
        public Launch(string person, string? before, string owner, bool beforeUnreadable = false)
            => (Person, Before, Owner, BeforeUnreadable) = (person, before, owner, beforeUnreadable);
        public string Person { get; }
        public string? Before { get; }
        /// <summary>控えを読んだ時にログインをしていた人（消し込みの持ち主）</summary>
        public string Owner { get; }
        /// <summary>起動前に印が読めなかったことを示す。</summary>
        public bool BeforeUnreadable { get; }
    }

    /// <summary>調べ終えた印を読んだ結果。読めずの時と印がない時は違う。</summary>
    public enum MarkRead { None, Read, Unreadable }

    /// <summary>
    /// The user id is formatted with "D", giving a hyphenated GUID without braces, so each user has
    /// their own mark file.
    /// </summary>
    public static string FinishedFileName(Guid userId)
        => $"PC診断_調べ終えた_{userId:D}.txt";

    /// <summary>
    /// Returns null both when there is no mark and when the file cannot be read; use ReadMarkState
    /// to tell these apart.
    /// </summary>
    public static string? ReadMark(string folder, string person) => ReadMarkState(folder, person).Text;

    /// <summary>印を読んだ結果。権限エラーなどで読めない時は「印がない」と取り違えず分ける。</summary>
    public static (MarkRead Read, string? Text) ReadMarkState(string folder, string person)
    {
        // A person that is not a GUID, or is the empty GUID, counts as having no mark and touches
        // no file.
        if (!Guid.TryParse(person, out var userId) || userId == Guid.Empty) return (MarkRead.None, null);
        // The text is trimmed, so whitespace at the ends alone never makes a mark look changed.
        try { return (MarkRead.Read, File.ReadAllText(Path.Combine(folder, FinishedFileName(userId))).Trim()); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return (MarkRead.None, null); }
        catch (Exception e)
        {
            // Only the exception type name is logged.
            AppLog.Write("PC 診断の調べ終えた印を読めなかった：" + e.GetType().Name);
            return (MarkRead.Unreadable, null);
        }
    }

    /// <summary>
    /// 起動で控えを残す。ログイン番号が出ていなければ残さない（消し込める持ち主がいない）。
    /// </summary>
    public static Launch? Begin()
    {
        // Person may be replaced, so it can differ from the Owner taken from
        // FirstHelpGate.CurrentPerson below.
        var person = Person();
        if (person is null || !Guid.TryParse(person, out _)) return null;
        var (read, before) = ReadMarkState(OnboardingFlow.DefaultFolder, person);
        var launch = new Launch(person, before, FirstHelpGate.CurrentPerson(), read == MarkRead.Unreadable);
        // The Launch becomes visible to CheckPending and PendingCount from this point.
        lock (gate) pending.Add(launch);
        return launch;
    }

    /// <summary>
    /// 起動から本当に走ったか見る。控えを残してから調べ終えた印が変わり、調べ終えた日時が
    /// 先へ進み過ぎていなければ真。
    /// </summary>
    public static bool FinishedAfter(string folder, Launch launch, DateTime nowUtc)
    {
        // If the earlier mark was unreadable, a change cannot be detected, so this Launch never
        // counts as finished.
        if (launch.BeforeUnreadable) return false;
        var (read, after) = ReadMarkState(folder, launch.Person);
        // The same text as before means no new run has finished since the start.
        if (read != MarkRead.Read || after is null || after == launch.Before) return false;
        // 行の頭で見つける
        var value = after.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("調べ終えた日時=", StringComparison.Ordinal))?["調べ終えた日時=".Length..];
        // The value is the rest of the first trimmed line starting with the prefix; if there is no
        // such line it is null, TryParse fails and the result is false.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var stamp)) return false;
        // For example, a stamp 3 minutes after nowUtc passes, while one 7 minutes after exceeds
        // the 5-minute FutureSlack and is rejected.
        return stamp.UtcDateTime <= nowUtc + FutureSlack; // 未来寄りのは名乗りを信じない
    }

    /// <summary>
    /// ウインドウが閉じた時に呼ぶ。待っている控えの分を見る。
    /// </summary>
    public static bool CheckFinished(Launch? launch, DateTime nowUtc, bool closed = true)
    {
        if (launch is null) return false;
        // 調べ終えた時と閉じた時は控えを外す
        var finished = FinishedAfter(OnboardingFlow.DefaultFolder, launch, nowUtc);
        // With closed false and no finish yet, the Launch stays pending so a later CheckPending
        // can look at it again.
        if (finished | closed) lock (gate) pending.Remove(launch);
        if (!finished) return false;
        // すでに済の時は書き直さない
        if (OnboardingFlow.ReadManualDone(OnboardingFlow.DefaultFolder, launch.Owner, "BrilevioAdminTopWindow").Contains(OnboardingFlow.PcDiagnosticStep)) return false;
        Mark(launch.Owner);
        return true;
    }

    /// <summary>
    /// ウインドウを閉じずに戻る所で呼ぶ。待っている控えの分を見る（控えは外さない）。
    /// </summary>
    public static bool CheckPending(DateTime nowUtc)
    {
        // The list is copied under the lock and walked outside it, because CheckFinished takes the
        // lock itself and may remove entries.
        Launch[] open; lock (gate) open = [.. pending];
        var changed = false;
        // The |= keeps the result true once any Launch has been marked.
        foreach (var l in open) changed |= CheckFinished(l, nowUtc, closed: false);
        return changed;
    }

    /// <summary>起動ができなかった時は控えを残さない。</summary>
    public static void Cancel(Launch? launch) { if (launch is not null) lock (gate) pending.Remove(launch); }

    /// <summary>
    /// The count is read under the same lock that guards pending.
    /// </summary>
    public static int PendingCount { get { lock (gate) return pending.Count; } }

    /// <summary>済の印を書く。今ログインしている人の棚。</summary>
    public static void Mark() => Mark(FirstHelpGate.CurrentPerson());

    /// <summary>済の印を書く：指した人の棚。</summary>
    public static void Mark(string? person)
    {
        // IO and access errors are only logged; Changed is still raised below, even if the write
        // failed.
        try { OnboardingFlow.MarkManualDone(OnboardingFlow.DefaultFolder, person, "BrilevioAdminTopWindow", OnboardingFlow.PcDiagnosticStep); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("PC 診断の済の印を書けなかった：" + e.GetType().Name);
        }
        RaiseChanged();
    }

    /// <summary>済の印を書いた時に出す</summary>
    public static event Action? Changed;
    public static void RaiseChanged()
    {
        // Only InvalidOperationException is caught; a handler that throws stops the handlers after
        // it in the invocation list.
        try { Changed?.Invoke(); }
        // 別の窓の画で出た例外で巻き込まない。
        catch (InvalidOperationException e) { AppLog.Write("PC 診断の知らせで止まった：" + e.GetType().Name); }
    }
}
