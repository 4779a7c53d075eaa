/*
 * Keeps a single local draft file for the question window, so typed text survives, and returns it
 * only to the same tenant and user on the same screen. Save writes a draft only if it carries both
 * owner ids. Take checks the owner and, on a match, moves the file into the 一時保存 subfolder before
 * returning it, so a draft is restored at most once. A draft from another owner is moved there
 * too, under a different name. Owner and Folder try their override delegates first.
 */
using System.IO;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>情報を送る画面の一時保存。
/// 入力中の下書きをローカルへ保存して、書き直さずに済むようにする。
/// 戻すのは、今のアカウントが保存した同じ画面の下書きだけ。</summary>
public static class QuestionDraft
{
    /// <summary>下書きの持ち主（テナントと利用者）を差し替える。</summary>
    public static Func<(Guid tenantId, Guid userId)?>? OwnerOverride; // 試験専用
    public static Func<string>? FolderOverride; // 試験専用

    /// <summary>
    /// An override wins even if it returns null. Without one, the owner is null when the login
    /// window has no session.
    /// </summary>
    public static (Guid tenantId, Guid userId)? Owner()
    {
        if (OwnerOverride is not null)
        {
            return OwnerOverride();
        }
        CentralSessionContext? s = BrilevioLoginWindow.LastCentralSession;
        return s is null ? null : (s.TenantId, s.UserId);
    }

    public const string RestoredText = "前に書きかけた内容を戻しました。";

    private static string Folder() => FolderOverride?.Invoke() ?? Path.Combine(LocalUserData.Root(), "IXVOFEN");

    /// <summary>
    /// TenantId and UserId default to Guid.Empty, which Save and Take treat as having no owner.
    /// </summary>
    public sealed record Draft(string ScreenId, string Category, string Body, DateTime SavedAtUtc,
        Guid TenantId = default, Guid UserId = default);

    private static string FilePath() => Path.Combine(Folder(), "質問の下書き.json");

    /// <summary>いま開いている情報を送る窓の下書きを残す。</summary>
    public static void SaveOpen()
    {
        try
        {
            // Nothing is written when no question window is open or it has no draft to give.
            if (QuestionButton.OpenWindow() is { } win && win.DraftOrNull() is { } d)
            {
                Save(d);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppLog.Write("質問の下書きを残せなかった：" + ex.Message);
        }
    }

    /// <summary>その画面の下書きを取り出す。持ち主が分からないとき・別の画面のとき・本文が空のときは null。</summary>
    public static Draft? Take(string screenId)
    {
        try
        {
            string path = FilePath();
            if (!File.Exists(path))
            {
                return null;
            }
            // When the owner is unknown, the file is left in place, so it can still be restored
            // once a session exists.
            if (Owner() is not { } owner)
            {
                return null;
            }

            Draft? d = JsonSerializer.Deserialize<Draft>(File.ReadAllText(path));
            string renamed = Path.Combine(Folder(), "一時保存");
            // 今のアカウントが保存したものでなければ戻さず、別の場所へ移す。
            if (d is null || d.TenantId == Guid.Empty || d.UserId == Guid.Empty ||
                d.TenantId != owner.tenantId || d.UserId != owner.userId)
            {
                Directory.CreateDirectory(renamed);
                // The timestamp goes down to milliseconds, which keeps repeated moves from reusing
                // a file name.
                File.Move(path, Path.Combine(renamed, $"質問の下書き_別の人_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json"));
                return null;
            }
            // For a different screen or a blank body the file stays where it is, so the matching
            // screen can still take it later.
            if (d.ScreenId != screenId || d.Body.Trim().Length == 0)
            {
                return null;
            }
            // 戻したら、控えは別の場所へ移す
            Directory.CreateDirectory(renamed);
            // The file is moved before returning, so the next Take finds nothing and the draft is
            // restored only once.
            File.Move(path, Path.Combine(renamed, $"質問の下書き_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json"));
            return d;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Write("質問の下書きを読めなかった：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Overwrites the single draft file. IO errors from here reach the caller; only SaveOpen
    /// catches them.
    /// </summary>
    public static void Save(Draft d)
    {
        // 持ち主の分からない下書きは残さない
        if (d.TenantId == Guid.Empty || d.UserId == Guid.Empty)
        {
            return;
        }
        Directory.CreateDirectory(Folder());
        File.WriteAllText(FilePath(), JsonSerializer.Serialize(d));
    }
}
