using System.Diagnostics;
using System.Windows;

namespace LandeRia.Wpf;

/// <summary>
/// 困った時の助け：当社へのメールの下書き、自分の PC で確かめる手順書、AI に聞く窓。
/// </summary>
public static class EmergencyHelp
{
    /// <summary>メールに貼る文：宛先と、今の様子（何が起きたか・PC の名前・時刻・共通ログインの版）。</summary>
    public static string MailText(string situation)
    {
        var version = DesktopStatus.CommonLoginVersion();
        return "宛先：" + DiskReport.SupportMail + "\r\n" +
               "件名：IXVOFEN で困っています\r\n\r\n" +
               "今の様子：" + situation + "\r\n" +
               "PC の名前：" + Environment.MachineName + "\r\n" +
               "時刻：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n" +
               "共通ログインの版：" + (version.Length > 0 ? version : "不明") + "\r\n" +
               AiChat.PasswordNote + "\r\n";
    }

    /// <summary>
    /// 同梱の「自分の PC で確かめる手順」（docs の <see cref="AiChat.SelfCheckFile"/>）を開く。
    /// 開けたら null、開けない時は見せる文を返す。
    /// </summary>
    public static string? OpenSelfCheck()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "docs", AiChat.SelfCheckFile);
        if (!File.Exists(path))
            return "手順書が見つかりませんでした。［宛先と今の様子をコピーする］で、当社（" + DiskReport.SupportMail + "）へお知らせください。";
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return "手順書を開けませんでした。［宛先と今の様子をコピーする］で、当社（" + DiskReport.SupportMail + "）へお知らせください。";
        }
    }

    /// <summary>
    /// 今の様子を書き込んだ AI チャットの窓を、持ち主の窓の上に開く（screen はその画面の説明を引く鍵）。
    /// </summary>
    public static void Show(Window owner, string situation, string screen)
    {
        var win = new Window
        {
            Title = AiChat.Title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is { IsLoaded: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Content = new System.Windows.Controls.Border
            {
                Padding = new Thickness(12),
                Child = AiChat.BuildPanel("困った時", screen, "project-management", prefill: situation),
            },
        };
        // A window that has not loaded yet cannot be the owner.
        if (owner is { IsLoaded: true }) win.Owner = owner;
        Theme.Apply(win);
        win.ShowDialog();
    }
}
