/*
 * Marks each start-up from a version folder by writing the local time into a fixed-name file
 * there. Write first checks that the folder is named in the A01 pattern and sits under a parent
 * named 版. Any other folder, or an IO or permission error, returns false without throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace LandeRia.Wpf;

/// <summary>
/// 版のフォルダから動いたときに、開いた時刻の印をそのフォルダに書く。
/// </summary>
public static class VersionedOpenMark
{
    /// <summary>版を動かしているフォルダに置く印の名前。</summary>
    public const string FileName = "開いた.txt";

    /// <summary>版のフォルダ（A01.&lt;4 桁&gt;.A&lt;4 桁&gt;、親フォルダは 版）かどうか。</summary>
    public static bool IsVersionFolder(string baseDirectory)
    {
        // The trailing separator is trimmed before reading the folder's Name and Parent.
        var dir = new DirectoryInfo(baseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The parent name is compared with ordinal, case-sensitive equality.
        if (dir.Parent?.Name != "版") return false;
        // For example, "A01.0003.A0012" matches, but "A01.3.A12" fails because each number must
        // have exactly four digits.
        return Regex.IsMatch(dir.Name, @"^A01\.\d{4}\.A\d{4}$");
    }

    /// <summary>印を書く（版のフォルダから動いているときだけ・失敗したら何もしない）。</summary>
    /// <returns>書けたときは true。</returns>
    public static bool Write(string baseDirectory)
    {
        if (!IsVersionFolder(baseDirectory)) return false;
        try
        {
            var path = Path.Combine(baseDirectory, FileName);
            // Each start overwrites the previous time. The "O" format keeps the local offset, so
            // the text can be read back as the same time.
            File.WriteAllText(path, DateTime.Now.ToString("O")); // ローカル時刻の往復形式
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                          or UnauthorizedAccessException)
        {
            // 記録できなかったときは初期化を妨げない
            return false;
        }
    }
}
