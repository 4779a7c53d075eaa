using System.Security;
using System.Text.Json;

namespace LandeRia.Wpf;

/// <summary>
/// NWSサーバーに預けた NAS の資格を、ログインの返事から受け取る所（ログイン＝資格を開ける時）。
/// 受け取った資格は <see cref="Received"/> に入れて渡し、使い終わったら Dispose でパスワードを消す。
/// </summary>
public static class NasEscrow
{
    /// <summary>受け取った資格をこの PC に入れた結果。</summary>
    public enum Outcome
    {
        /// <summary>このプロセスではまだ入れていない。</summary>
        None,
        /// <summary>受け取った資格をこの PC に覚えさせた。</summary>
        Applied,
        /// <summary>この PC は手で入れた NAS の名前でつながっているので、入れなかった。</summary>
        SkippedForeign,
        /// <summary>入れようとして、できなかった。</summary>
        Failed,
    }

    /// <summary>直近の結果（DesktopStatus が運用コントロールへ送る文の元。資格を入れる側が書く）。</summary>
    public static Outcome LastOutcome { get; set; } = Outcome.None;

    private static string? knownUpdatedAt;

    /// <summary>
    /// このプロセスで最後に受け取った資格の更新時刻（次のログインで送り、変わっていなければ
    /// サーバーが送り直さなくてよいように）。まだ受け取っていなければ null。
    /// </summary>
    public static string? KnownUpdatedAt() => knownUpdatedAt;

    /// <summary>
    /// ログインの返事の <c>nasCredential</c>（server・user・password・updatedAt）を読む。
    /// 無い・欠けている・形がおかしい時は null。
    /// </summary>
    public static Received? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("nasCredential", out var c)
                || c.ValueKind != JsonValueKind.Object)
                return null;
            var server = Text(c, "server");
            var user = Text(c, "user");
            var password = Text(c, "password");
            if (server is not { Length: > 0 } || user is not { Length: > 0 } || password is not { Length: > 0 }) return null;
            var updatedAt = Text(c, "updatedAt");
            var secret = new SecureString();
            foreach (var ch in password) secret.AppendChar(ch);
            secret.MakeReadOnly();
            knownUpdatedAt = updatedAt;
            return new Received(server, user, secret, updatedAt);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>受け取った NAS の資格 1 つ。パスワードは Dispose で消える。</summary>
    public sealed class Received(string server, string user, SecureString password, string? updatedAt) : IDisposable
    {
        /// <summary>NAS（\\名前 か \\IP）。</summary>
        public string Server { get; } = server;
        /// <summary>NAS のユーザー名。</summary>
        public string User { get; } = user;
        /// <summary>NAS のパスワード（読むだけ）。</summary>
        public SecureString Password { get; } = password;
        /// <summary>サーバーで資格を預け直した時刻（無ければ null）。</summary>
        public string? UpdatedAt { get; } = updatedAt;

        public void Dispose() => Password.Dispose();
    }
}
