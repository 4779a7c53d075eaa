/*
 * Lets the user read and change the free-text instruction they give the AI, fetched from and
 * posted to the server's api/v3/me/ai-prompt endpoint. LoadWithNoticeAsync and SaveAsync turn the
 * listed HTTP, cancellation and JSON failures into a null result or a failure message instead of
 * throwing, so the dialog needs no catch of its own. Build wires a disabled text box, a character
 * counter, a note line and Save/Close buttons, then loads the saved text when the window's Loaded
 * event fires. Editing and saving become possible only after that load succeeds. Open shows the
 * same window modally.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>本人が「AI に自分が伝える内容」を確認する。</summary>
/// <remarks>設計文書 §3「本人が画面から自分の指示を確認・変更する」わく。</remarks>
public static class MyAiPrompt
{
    /// <summary>書ける文字数の上限。</summary>
    public const int Limit = 1000;

    /// <summary>
    /// Web defaults use camelCase names, so the anonymous object posted in SaveAsync goes out as a
    /// "prompt" property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>今保存されている内容。画面の初期値に使う。</summary>
    public static async Task<string?> LoadAsync(CancellationToken cancel) =>
        (await LoadWithNoticeAsync(cancel)).Text;

    /// <summary>今保存されている内容と、管理者がした案内。</summary>
    public static async Task<(string? Text, string? AdminNote)>
        LoadWithNoticeAsync(CancellationToken cancel)
    {
        // A null Text means the load failed, which is different from an empty saved prompt; Build
        // relies on that difference to decide whether to enable editing.
        try
        {
            using var http = ServerHttp.Create();
            using var response = await http.GetAsync("api/v3/me/ai-prompt", cancel);
            // A non-success status is reported the same way as a network failure, with both parts
            // null.
            if (!response.IsSuccessStatusCode) return (null, null);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancel));
            // A missing or JSON-null prompt becomes an empty string, so a reachable server always
            // yields non-null text even when nothing is saved.
            var text = document.RootElement.TryGetProperty("prompt", out var prompt)
                ? prompt.GetString() ?? "" : "";
            // The kind check matters because GetString throws on non-string values, so any other
            // kind, such as a boolean, leaves the note null.
            var note = document.RootElement.TryGetProperty("adminEdited", out var a)
                       && a.ValueKind == JsonValueKind.String
                ? a.GetString() : null;
            return (text, note);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                                       or TaskCanceledException or JsonException)
        {
            // Only InvalidOperationException, HttpRequestException, TaskCanceledException and
            // JsonException map to the failure result; any other exception reaches the caller.
            return (null, null);
        }
    }

    /// <summary>保存する。戻りは「うまくいったか」と出す言葉。</summary>
    public static async Task<(bool Ok, string Message)> SaveAsync(string prompt, CancellationToken cancel)
    {
        try
        {
            // Saving passes a 90-second span to ServerHttp.Create, while loading uses the call
            // without one.
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(90));
            using var response = await http.PostAsJsonAsync(
                "api/v3/me/ai-prompt", new { prompt }, Json, cancel);
            // A server message, when present, replaces the default wording for both success and
            // failure, so the server's own text reaches the user unchanged.
            var message = "";
            try
            {
                // The body is parsed whatever the status; a non-JSON or empty body throws
                // JsonException here and is swallowed, leaving the status alone to decide the
                // result.
                using var document = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(cancel));
                if (document.RootElement.TryGetProperty("message", out var m))
                    message = m.GetString() ?? "";
            }
            catch (JsonException) { }
            // For example, a 400 with {"message":"too long"} gives (false, "too long"), and a 200
            // with an empty body gives (true, "保存しました。").
            return response.IsSuccessStatusCode
                ? (true, message.Length > 0 ? message : "保存しました。")
                : (false, message.Length > 0 ? message : "保存できませんでした。もう一度お試しください。");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                                       or TaskCanceledException)
        {
            // JsonException is absent from this filter because the inner try already absorbs it;
            // every connection-level failure gets this one fixed message.
            return (false, "NWSサーバーにつながらないため、保存できませんでした。つながってから、もう一度お試しください。");
        }
    }

    public static void Open(Window owner) => Build(owner).ShowDialog();

    public static Window Build(Window owner)
    {
        // The editor starts disabled and is enabled only after the saved text loads, so nothing
        // unseen can be overwritten; MaxLength caps typed input at Limit.
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            MaxLength = Limit,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 14,
            IsEnabled = false
        };
        var count = new TextBlock
        {
            FontSize = 12,
            Foreground = Brushes.DimGray,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var save = new Button
        {
            Content = "保存",
            MinWidth = 100,
            Padding = new Thickness(10, 6, 10, 6),
            IsEnabled = false
        };
        var close = new Button
        {
            Content = "閉じる",
            MinWidth = 90,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(8, 0, 0, 0)
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        buttons.Children.Add(save);
        buttons.Children.Add(close);

        var body = new StackPanel { Margin = new Thickness(22) };
        body.Children.Add(new TextBlock { Text = "AI への自分の指示", FontSize = 20, FontWeight = FontWeights.Bold });
        body.Children.Add(new TextBlock
        {
            Text = "AI に伝えたい好みを書いてください。書いた内容は、会社の管理者も見られます。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        });
        body.Children.Add(box);
        body.Children.Add(count);
        body.Children.Add(note);
        body.Children.Add(buttons);

        // The owner may be null, in which case the dialog centres on the screen instead of on its
        // owner.
        var w = new Window
        {
            Title = "AI への自分の指示",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = body
        };

        // 文字数は保存する前にも見せる。数えるのは UTF-8 の長さではなく文字の数。
        box.TextChanged += (_, _) =>
            count.Text = $"{new StringInfo(box.Text).LengthInTextElements} ／ {Limit} 文字";

        // One note line serves load, save and admin messages; bad picks the NgInk resource brush,
        // otherwise OkInk.
        void Show(string text, bool bad)
        {
            note.Text = text;
            note.Visibility = Visibility.Visible;
            note.SetResourceReference(TextBlock.ForegroundProperty, bad ? "NgInk" : "OkInk");
        }

        close.Click += (_, _) => w.Close();

        save.Click += async (_, _) =>
        {
            // Disabling Save for the duration of the request prevents overlapping posts, and the
            // finally re-enables it even if SaveAsync throws an exception outside its filter.
            save.IsEnabled = false;
            // Clears the previous result so a stale message is not shown while the request is
            // pending.
            Show("", false);
            try
            {
                var (ok, message) = await SaveAsync(box.Text, CancellationToken.None);
                Show(message, !ok);
            }
            finally { save.IsEnabled = true; }
        };

        // ─── 最初に保存されている内容を見せる ───
        w.Loaded += async (_, _) =>
        {
            var (loaded, notice) = await LoadWithNoticeAsync(CancellationToken.None);
            // On a failed load the box and Save stay disabled, so nothing can be saved over
            // content the user never saw.
            if (loaded is null)
            {
                Show("", true);
                return;
            }
            box.Text = loaded;
            box.IsEnabled = true;
            save.IsEnabled = true;
            // The counter counts text elements of the loaded text; for example, "abc" shows "3 ／
            // 1000 文字".
            count.Text = $"{new StringInfo(loaded).LengthInTextElements} ／ {Limit} 文字";
            // An admin note appears in the non-error colour, and only after a successful load.
            if (!string.IsNullOrEmpty(notice))
                Show(notice, false);
        };

        // Styling is applied once all controls exist, and the window is returned without being
        // shown.
        Theme.Apply(w);
        Theme.Primary(save);
        Theme.Normal(close);
        return w;
    }
}
