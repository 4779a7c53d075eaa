/*
 * Decides which data root a company should use on this device when the signed-in company changes,
 * and records that choice in the CompanyPlaces map. CompanySwitchGate.Decide calls
 * CompanySwitch.Decide, which may take over the current root, prefer the company's data folder, or
 * create a per-company fallback folder. Apply then writes the planned root through
 * BrilevioPaths.SetChosenRoot. Deciding already writes to disk, because the last company is always
 * stored and the map entry is stored whenever a root is chosen.
 */
namespace LandeRia.Wpf;

using System;
using System.IO;
using System.Linq;
using AltaRo;

/// <summary>
/// 会社を切り替える時、どの会社の場所へ行くかを決める。
/// 通信箇所を持たない（場所だけ決める）。
/// </summary>
public static class CompanySwitch
{
    public const string ReopenText = "IXVOFEN を開き直します。もう一度、メールアドレスとパスワードでログインしてください。";

    /// <summary>
    /// 決めた結果。<c>Root</c> は行き先の場所、<c>Switch</c> は場所を動かすか、
    /// <c>FirstTime</c> は行き先がまだ決まっていない会社か。
    /// </summary>
    public sealed record Decision(string? Root, bool Switch, bool FirstTime);

    /// <summary>
    /// <paramref name="currentChosen"/> は今この PC で選んでいる場所。
    /// </summary>
    public static Decision Decide(string org, string companyDataFolder, string currentChosen)
    {
        var remembered = CompanyPlaces.Get(org);

        // 覚えが一つも無い時は、今の場所がこの会社の物なら、この会社の場所として引き継ぐ
        if (remembered is null && !string.IsNullOrWhiteSpace(currentChosen)
            && CompanyPlaces.Known().Count == 0 && BelongsTo(currentChosen, org, companyDataFolder))
        {
            // Takeover happens only on a device with no entries yet, and only when the current
            // root belongs to this company.
            CompanyPlaces.MigrateOnce(org, currentChosen);
            remembered = currentChosen;
        }

        // 会社が決めたデータ置き場があれば、覚えている場所がそれと同じ物（または中身が同じ）でない限り、そちらを使う。
        string? chosen;
        // The company folder wins unless the remembered root has the same normalized name, or
        // SameFolderByContents returns true; a null result from that check also picks the company
        // folder.
        if (string.IsNullOrWhiteSpace(companyDataFolder))
            chosen = remembered;
        else if (remembered is null || (!CompanyMark.SamePlace(remembered, companyDataFolder) && CompanyMark.SameFolderByContents(remembered, companyDataFolder) != true))
            chosen = companyDataFolder.Trim();
        else
            chosen = remembered;
        // First is fixed before the fallback step, so a company can be marked first-time even when
        // a fallback root is created for it.
        var first = chosen is null;
        // まだ場所を知らない会社でも、この端末に別の会社の覚えがあるなら、その会社の場所へは行かず、この会社用の場所を作る。
        // ただしこの端末の初めての会社（一つも覚えが無い時）は場所未定でよい。
        if (chosen is null && CompanyPlaces.Known().Any(k => !string.Equals(k, org.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            chosen = FallbackRoot(org);
            System.IO.Directory.CreateDirectory(chosen);
        }
        // 場所が決まっていれば覚え、前回の会社も残す。
        if (chosen is not null) CompanyPlaces.Set(org, chosen);
        // Runs even when no root was chosen; a code that fails the map's pattern throws
        // ArgumentException here, which the gate catches.
        CompanyPlaces.SetLast(org);
        // With no root, a switch is needed only when something is currently chosen; with a root, a
        // switch is needed when nothing is chosen or the places differ, so "D:\A" against "d:/a/"
        // needs no switch.
        return new Decision(chosen, chosen is null ? !string.IsNullOrWhiteSpace(currentChosen) : string.IsNullOrWhiteSpace(currentChosen) || !CompanyMark.SamePlace(chosen, currentChosen), first);
    }

    /// <summary>行き先の無い会社に使う、この端末での会社ごとの場所。差し替えられる。</summary>
    public static System.Func<string, string> FallbackRoot { get; set; } = org =>
    {
        // The fallback root is a sibling folder with "_会社ごと" added to its name, followed by the
        // upper-cased code: a base of "C:\X\Data" gives "C:\X\Data_会社ごと\NW-1".
        var basePath = System.IO.Path.GetDirectoryName(BrilevioPaths.ChosenRootFile)!.TrimEnd('\\');   // …\IXVOFEN_データ保存領域
        return Path.Combine(Path.GetDirectoryName(basePath)!, Path.GetFileName(basePath) + "_会社ごと", org.Trim().ToUpperInvariant());
    };

    /// <summary>
    /// 指している場所が <see cref="FallbackRoot"/> で作った会社ごとの場所か。
    /// </summary>
    public static bool IsFallback(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var parent = Path.GetDirectoryName(root.Trim().TrimEnd('\\', '/'));
        // Any code yields the same parent folder, so this sample value only locates where fallback
        // roots live.
        return parent is not null && CompanyMark.SamePlace(parent, Path.GetDirectoryName(FallbackRoot("NW-X"))!);
    }

    // 今の場所がこの会社の物か。印があれば印で、無ければ会社のデータ置き場と比べて決める。
    static bool BelongsTo(string root, string org, string companyDataFolder)
    {
        string? marked;
        try { marked = CompanyMark.Read(root); }
        // 印が読めない時は、この会社の物とはみなさない
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
        if (marked is not null) return string.Equals(marked, org.Trim(), StringComparison.OrdinalIgnoreCase);
        // Without a marker, a root that names a different place than the company folder counts
        // only when the two folders' contents match.
        if (!string.IsNullOrWhiteSpace(companyDataFolder) && !CompanyMark.SamePlace(root, companyDataFolder))
            return CompanyMark.SameFolderByContents(root, companyDataFolder) == true;
        return true; // 印が無く、比べる相手も無い（または同じ場所）ならこの会社の物とみなす
    }

    /// <summary>会社を切り替える時の案内。</summary>
    public static string SwitchingText(string companyName)
        => $"{(string.IsNullOrWhiteSpace(companyName) ? "この会社" : companyName.Trim())}の IXVOFEN に切り替えます。前の会社のデータは、そのまま残っています。";

    /// <summary>まだこの PC でデータの保存領域が決まっていない会社の案内。</summary>
    public static string FirstTimeText(string companyName, bool admin)
        => $"この PC で{(string.IsNullOrWhiteSpace(companyName) ? "この会社" : companyName.Trim())}の IXVOFEN を使うのは、初めてです。"
           + (admin ? "先に、管理者トップの［IXVOFEN 設定］で、この会社のデータの保存領域を決めてください。"
                    : "会社の管理者が IXVOFEN 設定でデータの保存領域を決めると、使えるようになります。");
}

/// <summary>
/// 会社切り替えの手順の入り口。決めて、選んだ場所を書き換える。
/// </summary>
public static class CompanySwitchGate
{
    /// <summary>切り替えの手順。</summary>
    public sealed record Plan(bool Switch, string? NewRoot, bool FirstTime);

    /// <summary>会社に合わせて、場所を動かすかを決める。覚えが読めなければ何もしない。</summary>
    public static Plan Decide(string org, string companyDataFolder, string currentChosen)
    {
        if (string.IsNullOrWhiteSpace(org)) return new Plan(false, null, false);
        CompanySwitch.Decision decision;
        bool noEnvironment;
        try
        {
            // Computed before CompanySwitch.Decide writes to the map; it is true when nothing is
            // chosen and every known entry, if there are any, is this company.
            noEnvironment = string.IsNullOrWhiteSpace(currentChosen) && CompanyPlaces.Known().All(k =>
                string.Equals(k, org.Trim(), StringComparison.OrdinalIgnoreCase));
            decision = CompanySwitch.Decide(org, companyDataFolder, currentChosen);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { AppLog.Write("会社ごとの置き場：覚えを読めなかった " + e.GetType().Name); return new Plan(false, null, false); }
        // まだ場所を選んでいない端末か、動かさなくてよい時は、切り替えない。
        if (noEnvironment || !decision.Switch) return new Plan(false, decision.Root, decision.FirstTime);
        return new Plan(true, decision.Root, decision.FirstTime);
    }

    /// <summary>決めた場所を、選んだ場所として書く。書けなければ false。</summary>
    public static bool Apply(Plan plan)
    {
        // Exceptions other than I/O and access errors propagate to the caller.
        try { BrilevioPaths.SetChosenRoot(plan.NewRoot); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { AppLog.Write("会社ごとの置き場：切り替えを書けなかった " + e.GetType().Name); return false; }
    }
}
