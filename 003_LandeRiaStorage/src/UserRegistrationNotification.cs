/*
 * Builds a fixed registration notice for a new user and seals it with a fingerprint. Create
 * normalizes the recipient address and fills in the subject and a body that contains the trimmed
 * display name and the address as the login ID. It then hashes these together with the operation
 * ID and the UTC time. The view record carries such a notice along with its delivery state and
 * attempt count.
 */
using System.Security.Cryptography;
using System.Text;

namespace LandeRia.Storage;

/// <summary>不変のデータ型（Immutable な record 型）</summary>
public sealed record UserRegistrationNotificationSnapshot(
    string ProvisionOperationId,
    string RecipientEmail,
    string Subject,
    string Body,
    DateTime CreatedAtUtc,
    string SnapshotFingerprint)
{
    public static UserRegistrationNotificationSnapshot Create(
        string operationId, string email, string displayName, DateTime atUtc)
    {
        // The normalized address is used in the body's login ID line, in the fingerprint and in
        // the stored recipient.
        var recipientEmail = UserIdentityRule.NormalizeEmail(email ?? "");
        const string subject = "BRILEVIO AI 利用者登録のお知らせ";
        var body = (displayName ?? "").Trim() + " 様\n\n"
            + "BRILEVIO AIの利用者登録が完了しました。\n"
            + "ログインID: " + recipientEmail + "\n"
            + "一回限りの仮パスワードは管理者から別の安全な経路で受け取ってください。\n"
            + "初回ログイン時に新しいパスワードへ変更してください。\n\n"
            + "【AIメールを利用するには】\n"
            + "配布された共通ログインを起動してログインし、メニューの「AIメール」を選んでください。AIメールが表示されない、または起動できない場合は管理者へ連絡してください。\n\n"
            + "【PC診断ZIPのご案内】\n"
            + "配布されたPC診断ZIPを展開し、BrilevioPcDiagnostic.exeを起動するとご自身のPCを診断できます。\n"
            + "確認するのはOSのバージョン、物理メモリ容量、システムドライブの空き容量と診断判定です。個人ファイルの本文や資格情報は収集しません。\n"
            + "診断結果はまずご本人だけに表示されます。管理側への送信は任意で、ご本人が送信確認で「はい」を選んだ場合だけ行われます。";
        // Because the fields are joined by newlines behind a versioned prefix, a change to the
        // operation ID, address, text or time yields a different fingerprint, while identical
        // inputs reproduce it.
        var fp = Hash("brilevio/user-registration-notification/v1\n"
            + operationId + "\n" + recipientEmail + "\n" + subject + "\n" + body + "\n"
            + atUtc.ToUniversalTime().ToString("O"));
        // The time is stored as UTC, the same value that was hashed above, so the fingerprint can
        // be recomputed from the stored fields.
        return new UserRegistrationNotificationSnapshot(
            operationId, recipientEmail, subject, body, atUtc.ToUniversalTime(), fp);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

/// <summary>不変のデータ型（Immutable な record 型）</summary>
public sealed record UserRegistrationNotificationView(
    Guid NotificationId,
    int UserId,
    string RecipientEmail,
    string Subject,
    string Body,
    string SnapshotFingerprint,
    UserRegistrationNotificationState State,
    int AttemptCount,
    string LastSafeErrorCode,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
