// 仮のもの：本物の業務アプリ（プロジェクト管理・取引先管理・AIメール）の代わり。本物はこのリポジトリに無い。
// 業務アプリと同じく HandoffLoginResolver で引き渡しを受け取り、受け取った人か、断られたことを出すだけ。
using System.Net;
using System.Reflection;
using System.Windows;
using AltaRo;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace WorkApp;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // どのアプリの代わりかは、組み込まれた印（"アプリID:版"）から読む。印が無ければ何も受け取らない
        var marker = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key.StartsWith("LandeRiaHandoffReceiver", StringComparison.Ordinal))?.Value ?? "";
        var appId = marker.Split(':')[0];
        var login = HandoffLoginResolver.Resolve(args, appId, BrilevioPaths.AuthFolder);
        // AIメールの代わりは、動いている間、見張り（MailKeep.WaitHealthy）が聞く手元の health に答える
        using var health = login is not null && appId == BrilevioAppIds.CustomerMailAi ? new HttpListener() : null;
        if (health is not null)
        {
            health.Prefixes.Add($"http://127.0.0.1:{MailKeep.A09Port}/health/");
            health.Start();
            _ = Task.Run(async () => { while (health.IsListening) (await health.GetContextAsync()).Response.Close(); });
        }
        MessageBox.Show(
            login is null
                ? "ログインの引き渡しを受け取れませんでした（断られたか、届きませんでした）。"
                : $"{login.User.DisplayName}（{login.User.UserName}）さんの引き渡しを受け取りました。",
            appId + "（仮のアプリ）");
    }
}
