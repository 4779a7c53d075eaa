/*
 * Detects a program started straight from a zip by Explorer rather than from an installed copy.
 * Both paths are made absolute and given one trailing backslash; the program folder must start
 * with the temp path; and one folder level below temp must match Temp, digits, underscore, then a
 * name ending in .zip. Blank or invalid paths return false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandeRia.Wpf;

/// <summary>
/// 展開されていない（エクスプローラーで zip から直接開いた）まま動いていることの見つけ方。
/// <para>
/// エクスプローラーは zip の中の exe を <c>%TEMP%\Temp{数字}_*.zip</c> のフォルダに取り出して動かす。
/// </para>
/// </summary>
public static class ZipRunCheck
{
    /// <summary>出す文面（呼出し側が色と太さを決める）。</summary>
    public const string Text = "展開されていません。ダウンロードした「ixvofen-setup.exe」を押して入れてください。";

    /// <summary>
    /// Matches a single folder name without regard to case, such as "Temp1_setup.zip" or
    /// "TEMP12_x.ZIP", but not "Temp_setup.zip".
    /// </summary>
    private static readonly Regex ZipTempFolder =
        new(@"^Temp\d+_.+\.zip$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>exe のフォルダが %TEMP% の下の Temp{数字}_*.zip のフォルダの中かを返す。</summary>
    public static bool IsInsideZipTemp(string baseDirectory, string tempPath)
    {
        // Blank input of either kind returns false before any path work is done.
        if (string.IsNullOrWhiteSpace(baseDirectory) || string.IsNullOrWhiteSpace(tempPath)) return false;

        string baseDir, temp;
        try
        {
            // Adding one trailing backslash makes the prefix test below match whole folders only:
            // a temp path of C:\T will not match C:\Tx\app.
            baseDir = System.IO.Path.GetFullPath(baseDirectory).TrimEnd('\\') + '\\';
            temp = System.IO.Path.GetFullPath(tempPath).TrimEnd('\\') + '\\';
        }
        catch (Exception ex) when (ex is ArgumentException
                                          or NotSupportedException
                                          or System.IO.PathTooLongException)
        {
            // A path that cannot be normalised is treated as not inside a zip.
            return false;
        }

        // After the prefix is removed, each remaining folder is checked on its own. For example,
        // temp\Temp3_a.zip\app gives the parts "Temp3_a.zip" and "app", and the first part
        // matches.
        if (!baseDir.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return false;

        // %TEMP% から下のどこかの階層が Temp{数字}_*.zip であることまで見る
        return baseDir[temp.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Any(part => ZipTempFolder.IsMatch(part));
    }
}
