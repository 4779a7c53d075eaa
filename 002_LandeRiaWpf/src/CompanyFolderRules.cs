using System.Runtime.InteropServices;
using System.Text;

namespace LandeRia.Wpf;

/// <summary>
/// データの保存領域（会社のフォルダー）の場所の決まり：共有の形に畳む、空きを測る、人に見せる言い方。
/// </summary>
public static class CompanyFolderRules
{
    [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong freeForUser, out ulong total, out ulong totalFree);

    /// <summary>
    /// 割り当てたドライブの道（"Z:\IXVOFEN"）を共有の名前（"\\NAS\共有\IXVOFEN"）に直す。
    /// 割り当てたドライブでなければ、前後の空白を除いただけで返す。
    /// mpr.dll が無い時（Windows でない時）は DllNotFoundException が出る（呼び元が受ける）。
    /// </summary>
    public static ShareForm ToShare(string folder)
    {
        var path = (folder ?? "").Trim();
        return MappedShare(path) is { } share ? new ShareForm(share + path[2..]) : new ShareForm(path);
    }

    /// <summary>
    /// その場所のドライブで、今の人が使える空き（バイト）。測れない時は null。
    /// </summary>
    public static long? FreeBytes(string place)
    {
        if (string.IsNullOrWhiteSpace(place)) return null;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                var root = Path.GetPathRoot(Path.GetFullPath(place));
                return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
            }
            // GetDiskFreeSpaceExW wants a directory ending in one backslash; a failed call gives
            // null, not zero.
            if (!GetDiskFreeSpaceExW(place.Trim().TrimEnd('\\') + "\\", out var free, out _, out _)) return null;
            return (long)Math.Min(free, (ulong)long.MaxValue);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                   or NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// 場所を人に見せる言い方：共有フォルダー、割り当てたドライブ（共有の名前を添える）、この PC の中。
    /// </summary>
    public static string Describe(string folder)
    {
        var path = (folder ?? "").Trim();
        if (path.Length == 0) return "未設定";
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "共有フォルダー " + path;
        string? share = null;
        try { share = MappedShare(path); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { /* 調べられない時はこの PC の中として言う */ }
        return share is null ? "この PC の " + path : path + "（共有フォルダー " + share + path[2..] + "）";
    }

    /// <summary>"X:" で始まる道のドライブが共有に割り当てられていれば、その共有の名前（末尾の \ なし）。</summary>
    private static string? MappedShare(string path)
    {
        if (path.Length < 2 || !char.IsAsciiLetter(path[0]) || path[1] != ':') return null;
        var remote = new StringBuilder(1024);
        var length = remote.Capacity;
        // 0 is NO_ERROR: the drive is a network connection and remote holds its UNC name.
        return WNetGetConnectionW(path[..2], remote, ref length) == 0 && remote.Length > 0
            ? remote.ToString().TrimEnd('\\')
            : null;
    }
}

/// <summary>共有の形に畳んだ場所（割り当てたドライブは共有の名前に直したもの）。</summary>
public sealed record ShareForm(string Folder);
