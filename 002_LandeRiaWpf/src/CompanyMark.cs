/*
 * Reads a company code from a marker file in a data root and tells whether two folder paths point
 * to the same place, first by normalized name and then by a listing of their contents.
 * CompanyPlaces keeps a per-device map from company code to root folder as one-line text files,
 * plus one file that names the last company used. Read returns null when the marker is absent and
 * throws InvalidDataException when no usable "会社番号=" line exists. Every map file name goes through
 * Key, so only trimmed, upper-cased codes matching the allowed pattern reach disk.
 */
namespace LandeRia.Wpf;

using System;
using System.IO;
using System.Linq;

/// <summary>
/// 「共有フォルダの印」＝ 会社番号（IXVOFEN_会社の印.txt）を読む。
/// ここは読むだけで、書かないし、消さないし、直さない。
/// </summary>
public static class CompanyMark
{
    public const string FileName = "IXVOFEN_会社の印.txt";
    /// <summary>
    /// Matched case-sensitively at the start of a trimmed line, so leading spaces before it are
    /// tolerated.
    /// </summary>
    const string Key = "会社番号=";

    // 別の会社の物を使いかけた時の案内。
    public const string RefusalTitle = "この PC では開けません";
    public const string NotThisCompanyText = "この PC は、別の会社の IXVOFEN で使っています。";
    public const string UnreadableText = "この PC の IXVOFEN が、どの会社の物か確かめられませんでした。";
    /// <summary>
    /// RefusalLines appends these after the caller's first line, so every refusal ends with the
    /// same two lines.
    /// </summary>
    public static readonly string[] CommonLines =
    {
        "混ざらないように、ここで止めました。どちらの会社のデータも変えていません。",
        "分からない時は、会社の管理者か、当社（support@helpdesk.example）へご相談ください。",
    };

    /// <summary>拒む案内の行。<paramref name="first"/> が「何が起きたか」、<see cref="CommonLines"/> が分からない時のこと。</summary>
    public static string[] RefusalLines(string first) => [first, .. CommonLines];

    /// <summary>違う会社の IXVOFEN を使っていた時の案内（番号の末尾だけを見せる）。</summary>
    public static string OtherCompanyText(string markedOrg)
        => $"この PC は、別の会社（会社コードの末尾 {Tail(markedOrg)}）の IXVOFEN で使っています。";

    /// <summary>
    /// 指している場所が同じか。大文字小文字は区別しない。
    /// "/" と "\" のちがい、末尾の "\IXVOFEN" の有無だけなら直して比べる。
    /// </summary>
    public static bool SamePlace(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    // "Z:" も共有フォルダの名前も、同じ普通の形へ畳む。
    public static System.Func<string, string> ToShareForm { get; set; } = s => CompanyFolderRules.ToShare(s).Folder;

    /// <summary>
    /// Reduces a path to a form that can be compared. Null becomes empty, "/" becomes "\", and a
    /// trailing "\IXVOFEN" is dropped, so "Z:/IXVOFEN/" and "Z:" both end as "Z:" before share folding.
    /// </summary>
    static string Norm(string s)
    {
        // Slashes are turned into backslashes before share folding, so ToShareForm only ever sees
        // the backslash form.
        var x = (s ?? "").Trim().Replace('/', '\\');
        // ToShareForm can be replaced; when it throws one of the listed exceptions the unfolded
        // text is kept, and any other exception propagates out of SamePlace.
        try { x = ToShareForm(x); }
        catch (Exception e) when (e is ArgumentException or System.ComponentModel.Win32Exception or DllNotFoundException) { /* 畳めない時はそのまま使う */ }
        x = x.TrimEnd('\\');
        // Only one trailing "\IXVOFEN" is removed, and the separators are trimmed again after it.
        if (x.EndsWith(@"\IXVOFEN", StringComparison.OrdinalIgnoreCase)) x = x[..^(@"\IXVOFEN".Length)];
        return x.TrimEnd('\\');
    }

    /// <summary>
    /// Returns null when either folder is missing, both are empty, or listing fails; false when
    /// only one is empty; otherwise true only when the sorted top-level listings match entry for
    /// entry.
    /// </summary>
    public static bool? SameFolderByContents(string a, string b)
    {
        if (!Directory.Exists(a) || !Directory.Exists(b)) return null;
        // Each entry becomes "name|size|write ticks", with -1 as the size of a directory; sorting
        // makes the result independent of enumeration order. Only the top level is listed, so
        // changes inside subfolders are not seen.
        string[] Manifest(string root) =>
        [
            .. new DirectoryInfo(root).EnumerateFileSystemInfos()
                .Select(x => $"{x.Name}|{(x as FileInfo)?.Length ?? -1}|{x.LastWriteTimeUtc.Ticks}")
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
        ];
        try
        {
            var aa = Manifest(a);
            var bb = Manifest(b);
            // Two empty folders prove nothing either way, so they give null rather than true.
            return aa.Length == 0 && bb.Length == 0 ? null
                : aa.Length == 0 || bb.Length == 0 ? false
                : aa.SequenceEqual(bb, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static string Tail(string org)
    {
        var s = org.Trim();
        // For example, " AB-12345 " becomes "2345", and a code of four characters or fewer is
        // shown whole.
        return s.Length > 4 ? s[^4..] : s;
    }

    /// <summary>
    /// 印を読む相手。この PC で場所を指している（<paramref name="chosenRootOnThisPc"/> が空でない）なら、
    /// この会社のデータ置き場を確かめる。指していなければ比べる物は無い（null）。
    /// </summary>
    public static string? FolderToCompare(string? chosenRootOnThisPc, string companyDataFolder)
        => string.IsNullOrWhiteSpace(chosenRootOnThisPc) ? null : companyDataFolder;

    /// <summary>読めれば会社番号、印が無ければ null。壊れていれば <see cref="InvalidDataException"/>（詳しいことは呼ぶ側へ残す）。</summary>
    public static string? Read(string root)
    {
        var path = Path.Combine(root, FileName);
        string text;
        // Only a missing file or folder means no marker; other read errors propagate to the
        // caller.
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }   // 印が無い
        // Splitting on '\n' and trimming each line also handles "\r\n" endings; the first line
        // with the key wins.
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(Key, StringComparison.Ordinal));
        // "会社番号= NW-1 " gives "NW-1"; when no line has the key, org is null and the throw below
        // follows.
        var org = line?[Key.Length..].Trim();
        if (string.IsNullOrWhiteSpace(org))
            throw new InvalidDataException("会社の印の中身が読めない");   // 読み方の詳しさは呼ぶ側へ残す
        return org;
    }
}

/// <summary>
/// 「会社ごとの場所」＝ どの会社をどこに保存領域として置いたか。
/// サーバには載せない。その端末固有の地図なので、ローカルだけ。
/// </summary>
public static class CompanyPlaces
{
    /// <summary>選んだ場所を覚えるファイルと同じフォルダの下に置く。</summary>
    public static System.Func<string> Folder { get; set; }
        = () => Path.Combine(Path.GetDirectoryName(AltaRo.BrilevioPaths.ChosenRootFile)!, "会社ごとの場所");
    public const string FolderName = "会社ごとの場所";
    public const string LastFileName = "前回の会社.txt";

    // ファイル名に使えるのはこれだけ。会社コード以外（半角スペースを含む）をファイル名にせず、怪しい物を弾く。
    static readonly System.Text.RegularExpressions.Regex Allowed =
        new("^[A-Za-z0-9-]{1,40}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Example: " nw-1" becomes "NW-1", while "a b" or a code longer than 40 characters throws
    /// ArgumentException, so Get, Set and SetLast all reject such codes.
    /// </summary>
    static string Key(string org)
    {
        var k = (org ?? "").Trim().ToUpperInvariant();
        if (!Allowed.IsMatch(k)) throw new ArgumentException("会社コードの字が使えない", nameof(org));
        return k;
    }

    /// 無い／空なら null を返す。
    static string? FirstLine(string path)
    {
        try
        {
            // Only the first line counts; an empty or blank first line is treated like a missing
            // file.
            var s = File.ReadAllLines(path).FirstOrDefault()?.Trim();
            return s is { Length: > 0 } ? s : null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// 書き方はここ一つ。
    static void WriteLine(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The target file is replaced only after the whole text has been written to the temporary
        // file.
        var tmp = path + ".tmp";   // 途中でいなくなっても、ほかの会社の覚えを巻き添えにしない形で書く
        // UTF-8 without a BOM, ending in CRLF, which FirstLine trims again on reading.
        File.WriteAllText(tmp, value.Trim() + "\r\n", new System.Text.UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    public static string? Get(string org) => FirstLine(Path.Combine(Folder(), Key(org) + ".txt"));

    public static void Set(string org, string root) => WriteLine(Path.Combine(Folder(), Key(org) + ".txt"), root);

    public static string? Last() => FirstLine(Path.Combine(Folder(), LastFileName));
    public static void SetLast(string org) => WriteLine(Path.Combine(Folder(), LastFileName), Key(org));

    /// 覚えがある会社（この端末に来たことがある会社）。
    public static System.Collections.Generic.IReadOnlyList<string> Known()
    {
        // A missing map folder means no company is known yet, which MigrateOnce and CompanySwitch
        // treat as a first use of this device.
        var dir = Folder();
        if (!Directory.Exists(dir)) return System.Array.Empty<string>();
        // Names that fail the allowed pattern, and the last-company file itself, are skipped; the
        // result is sorted ordinally.
        return System.Linq.Enumerable
            .Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Directory.GetFiles(dir, "*.txt"), Path.GetFileNameWithoutExtension),
                n => n is not null && !string.Equals(n + ".txt", LastFileName, StringComparison.Ordinal)
                    && Allowed.IsMatch(n!)), n => n!)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// 今の置き場を、この会社の場所として一度だけ覚える。
    /// 一つでも覚えがあれば何もしない。
    /// </summary>
    public static bool MigrateOnce(string org, string? legacyRoot)
    {
        // Returns false without writing anything; otherwise it writes both the map entry and the
        // last-company file.
        if (string.IsNullOrWhiteSpace(legacyRoot) || Known().Count > 0) return false;
        Set(org, legacyRoot!);
        SetLast(org);
        return true;
    }
}
