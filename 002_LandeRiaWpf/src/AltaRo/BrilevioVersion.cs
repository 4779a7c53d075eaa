using System.Reflection;
using System.Text.RegularExpressions;

namespace AltaRo;

/// <summary>
/// The version of the running program, taken from バージョン.txt beside it (else the entry
/// assembly's informational or file version), and the check that a text is a version at all (such
/// as "A03.0930.A0035").
/// </summary>
public static class BrilevioVersion
{
    /// <summary>Dot-separated parts of letters and digits, at least two of them.</summary>
    private static readonly Regex Shape = new(@"^[A-Za-z0-9]+(\.[A-Za-z0-9]+)+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The version of the running program: バージョン.txt beside it, which the build places and
    /// DesktopStatus.CommonLoginVersion reads. Without that file, the assembly's version, with
    /// build metadata after "+" (the source revision) dropped; an assembly without any version
    /// gives "0.0.0".
    /// </summary>
    public static string Current { get; } = Read();

    /// <summary>The version as shown on screens ("Ver " and the version).</summary>
    public static string DisplayText => "Ver " + Current;

    /// <summary>True when the text has the shape of a version; null or blank is not one.</summary>
    public static bool IsValid(string? version) =>
        !string.IsNullOrWhiteSpace(version) && Shape.IsMatch(version.Trim());

    private static string Read()
    {
        if (LandeRia.Wpf.DesktopStatus.CommonLoginVersion() is { Length: > 0 } file) return file;
        var assembly = Assembly.GetEntryAssembly() ?? typeof(BrilevioVersion).Assembly;
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
                   ?? assembly.GetName().Version?.ToString();
        if (string.IsNullOrWhiteSpace(text)) return "0.0.0";
        var plus = text.IndexOf('+');
        return (plus >= 0 ? text[..plus] : text).Trim();
    }
}
