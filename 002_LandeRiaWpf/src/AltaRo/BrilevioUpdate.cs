namespace AltaRo;

/// <summary>
/// Compares two versions part by part ("A03.0930.A0035" against "A03.1001.A0001"): runs of digits
/// compare as numbers, everything else compares as text without regard to case.
/// </summary>
public static class BrilevioUpdate
{
    /// <summary>
    /// True when <paramref name="version"/> is older than <paramref name="than"/>. A <paramref name="than"/>
    /// that is not a version is never newer; a missing or malformed <paramref name="version"/> counts
    /// as older than any real one.
    /// </summary>
    public static bool IsOlder(string? version, string? than)
    {
        if (!BrilevioVersion.IsValid(than)) return false;
        if (!BrilevioVersion.IsValid(version)) return true;
        return Compare(version!.Trim(), than!.Trim()) < 0;
    }

    private static int Compare(string a, string b)
    {
        var left = a.Split('.');
        var right = b.Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            // A missing part counts as the lowest, so "1.2" is older than "1.2.0".
            if (i >= left.Length) return -1;
            if (i >= right.Length) return 1;
            var c = ComparePart(left[i], right[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int ComparePart(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var si = i; while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                var sj = j; while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var na = a[si..i].TrimStart('0');
                var nb = b[sj..j].TrimStart('0');
                // Leading zeros do not count: the longer number is the bigger one, equal lengths
                // compare digit by digit.
                var c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                if (c != 0) return c;
            }
            else
            {
                var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
