// 仮のもの：本物の業務アプリ（プロジェクト管理・取引先管理・AIメール）の代わり。本物はこのリポジトリに無い。
// 業務アプリと同じく HandoffLoginResolver で引き渡しを受け取り、受け取った人か、断られたことを出すだけ。
using System.Reflection;
using System.Windows;
using AltaRo;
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
        MessageBox.Show(
            login is null
                ? "ログインの引き渡しを受け取れませんでした（断られたか、届きませんでした）。"
                : $"{login.User.DisplayName}（{login.User.UserName}）さんの引き渡しを受け取りました。",
            appId + "（仮のアプリ）");
    }
}
