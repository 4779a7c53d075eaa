namespace LandeRia;

/// <summary>
/// 10 文字以上で、英字・数字・大文字を混ぜる。メールアドレスの名前の部分は入れない。
/// </summary>
public static class PasswordRule
{
    public const int MinLength = 10;

    /// <summary>合わないところを全部返す。空なら使える。</summary>
    public static IReadOnlyList<string> 調べる(string password, string userName, UserRole role)
    {
        password ??= "";
        var problems = new List<string>();
        if (password.Length < MinLength) problems.Add($"パスワードは {MinLength} 文字以上にしてください。");
        // Letters, digits and upper case count only when they are ASCII.
        if (!password.Any(char.IsAsciiLetter)) problems.Add("英字を入れてください。");
        if (!password.Any(char.IsAsciiDigit)) problems.Add("数字を入れてください。");
        if (!password.Any(char.IsAsciiLetterUpper)) problems.Add("大文字を入れてください。");
        // Only the text before the first '@' is compared, ignoring case: "abc@x" gives "abc".
        // Names shorter than 3 characters are not checked.
        var name = (userName ?? "").Trim().Split('@')[0];
        if (name.Length >= 3 && password.Contains(name, StringComparison.OrdinalIgnoreCase))
            problems.Add("メールアドレスの名前の部分を、パスワードに入れないでください。");
        return problems;
    }
}
