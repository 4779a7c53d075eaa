using System.Net.Mail;

namespace LandeRia;

/// <summary>The e-mail address is the login name: trimmed and lower case when stored.</summary>
public static class UserIdentityRule
{
    public static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

    public static bool IsValidEmail(string email)
    {
        var text = (email ?? "").Trim();
        return text.Length is > 0 and <= 254
            && MailAddress.TryCreate(text, out var address)
            && address.Address == text
            && address.Host.Contains('.');
    }

    /// <summary>登録で使えないときの説明。使えるなら null。</summary>
    public static string? RegistrationEmailProblem(string email) =>
        string.IsNullOrWhiteSpace(email) ? "メールアドレスを入れてください。"
        : IsValidEmail(email) ? null
        : "正しいメールアドレスを入れてください。";
}
