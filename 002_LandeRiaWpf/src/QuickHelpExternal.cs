using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LandeRia.Wpf;

/// <summary>
/// 同梱の手順書（実行場所の docs\画面\&lt;画面の鍵&gt;.md）を読んで、利用方法の窓に並べる。
/// 見出し（#）・箇条書き（- / * / ・）・画像（![説明](道)）・ふつうの段落だけを扱う。
/// </summary>
public static class QuickHelpExternal
{
    private static readonly Regex ImageLine = new(@"^!\[(?<alt>[^\]]*)\]\((?<path>[^)]+)\)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 画面の手順書を読む。無い・読めない時は null。見つけた時は sourcePath にそのファイルの道を入れる
    /// （画像の相対の道はそこから引く）。
    /// </summary>
    public static string? LoadMarkdown(string key, out string? sourcePath)
    {
        sourcePath = null;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "docs", AiChat.ScreenDocName(key));
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path);
            sourcePath = path;
            return text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// 手順ごとの節に分ける：各節は「## 」で始まる見出しの行から次の見出しの前まで（見出しの行を含む）。
    /// 最初の見出しより前の文は捨てる。見出しが無ければ空。
    /// </summary>
    public static string[] SplitStepSections(string markdown)
    {
        var sections = new List<string>();
        List<string>? current = null;
        foreach (var line in Lines(markdown))
        {
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                if (current is not null) sections.Add(string.Join("\n", current).TrimEnd());
                current = [line];
            }
            else
            {
                current?.Add(line);
            }
        }
        if (current is not null) sections.Add(string.Join("\n", current).TrimEnd());
        return [.. sections];
    }

    /// <summary>手順書の文を、上から順に画面の部品にする。</summary>
    public static IEnumerable<UIElement> Render(string markdown, string? sourcePath)
    {
        var paragraph = new List<string>();
        foreach (var raw in Lines(markdown).Append(""))
        {
            var line = raw.TrimEnd();
            var heading = line.TakeWhile(c => c == '#').Count();
            var bullet = line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || line.StartsWith("・", StringComparison.Ordinal);
            var image = ImageLine.Match(line.Trim());
            // Anything but a plain text line ends the paragraph collected so far.
            if (line.Length == 0 || (heading > 0 && line.Length > heading && line[heading] == ' ') || bullet || image.Success)
            {
                if (paragraph.Count > 0)
                {
                    yield return Text(string.Join(" ", paragraph), 14, FontWeights.Normal, new Thickness(0, 0, 0, 10));
                    paragraph.Clear();
                }
            }
            if (line.Length == 0) continue;
            if (heading > 0 && line.Length > heading && line[heading] == ' ')
            {
                yield return Text(line[(heading + 1)..].Trim(), heading <= 1 ? 20 : heading == 2 ? 17 : 15, FontWeights.Bold, new Thickness(0, 6, 0, 8));
            }
            else if (bullet)
            {
                var body = line.StartsWith("・", StringComparison.Ordinal) ? line[1..] : line[2..];
                yield return Text("・" + body.Trim(), 14, FontWeights.Normal, new Thickness(12, 0, 0, 4));
            }
            else if (image.Success)
            {
                yield return Picture(image.Groups["path"].Value, image.Groups["alt"].Value, sourcePath);
            }
            else
            {
                paragraph.Add(line.Trim());
            }
        }
    }

    private static IEnumerable<string> Lines(string markdown) => (markdown ?? "").Replace("\r\n", "\n").Split('\n');

    private static TextBlock Text(string text, double size, FontWeight weight, Thickness margin) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size + 8,
        Margin = margin,
    };

    /// <summary>画像は手順書のある場所から引く。見つからない・読めない時は説明の文を出す。</summary>
    private static UIElement Picture(string path, string alt, string? sourcePath)
    {
        try
        {
            var folder = sourcePath is null ? AppContext.BaseDirectory : Path.GetDirectoryName(sourcePath) ?? "";
            var full = Path.GetFullPath(Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(full))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(full);
                bitmap.EndInit();
                bitmap.Freeze();
                return new Image { Source = bitmap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or UriFormatException)
        {
            // 読めない画像は説明の文にする
        }
        return Text("（図：" + alt + "）", 13, FontWeights.Normal, new Thickness(0, 0, 0, 10));
    }
}
