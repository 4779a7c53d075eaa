/*
 * Shows two dialogs for AI learning requests: one where staff submit a one-line request and see
 * their past ones, and one where an admin adopts or declines pending requests. Both dialogs read
 * their list through LoadAsync and send actions through PostAsync, and every call uses a fresh
 * HttpClient. LoadAsync and PostAsync turn failures into on-screen Japanese text instead of
 * throwing. ShowOnce keeps one live window per key in a shared dictionary, and each window fills
 * its list in a local Refresh that runs when the window has loaded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BrilevioCommonLogin.Core;

namespace LandeRia.Wpf;

/// <summary>
/// AI に勉強してほしい事（要望リスト）。社員はローカルから POST /api/v3/me/ai-requests で出す。採用 /
/// 断るはＤ (/api/v3/admin/company/ai-requests/{id}/(adopt|decline)）。
/// </summary>
public static class AiRequestsUi
{
    /// <summary>
    /// Maximum length of a staff request line, applied as the TextBox MaxLength.
    /// </summary>
    public const int Limit = 500;
    public const string Offline = "NWSサーバーにつながらないため、読めませんでした。つながってから、もう一度開いてください。";
    public const string OldServer = "NWSサーバーが新しくなると、ここで AI に勉強してほしい事を出せます。";
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so JSON fields such as
    /// "line" or "requestedBy" bind to the Item record's positional parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 要望リストの行。テストから使う（公開）。
    /// </summary>
    public sealed record Item(string Id, string Line, string Status, string RequestedBy, string CreatedAtUtc, string DecidedAtUtc);

    /// <summary>
    /// テストを ESET の gRPC 検査の外で動かす口（CompanyAgentsUi と同じ）。
    /// </summary>
    public static Func<HttpClient>? HttpOverride;

    /// <summary>
    /// A test hook, when set, supplies the client; otherwise a new one is created. Callers dispose
    /// it with using, so the hook must hand out a client that may be disposed.
    /// </summary>
    private static HttpClient Http() => HttpOverride?.Invoke() ?? ServerHttp.Create();

    /// <summary>
    /// Any value other than "adopted" or "declined", including null or an unknown status, shows as
    /// still waiting for a reply.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "adopted" => "採用",
        "declined" => "見送り",
        _ => "返事待ち",
    };

    /// <summary>
    /// 一覧を読む。api/v3/me/ai-requests も api/v3/admin/company/ai-requests も <c>items</c> の形は同じ。
    /// 読めないときは (null, 理由)。
    /// </summary>
    public static async Task<(Item[]?, string?)> LoadAsync(string path, CancellationToken cancel)
    {
        // A null list means the load failed and the string says why, while an empty array means
        // the load worked with no rows. Callers rely on that difference.
        try
        {
            using var http = Http();
            using var r = await http.GetAsync(path, cancel);
            // A 404 is read as a server that does not have this endpoint yet, not as a plain
            // error.
            if (r.StatusCode == HttpStatusCode.NotFound)
            {
                return (null, OldServer);
            }
            if (!r.IsSuccessStatusCode)
            {
                return (null, $"読めませんでした（{(int)r.StatusCode}）。");
            }
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(cancel));
            // A missing "items" property or a JSON null both become an empty array, so a
            // successful reply never yields null.
            var items = doc.RootElement.TryGetProperty("items", out var a)
                ? JsonSerializer.Deserialize<Item[]>(a, Json) ?? Array.Empty<Item>()
                : Array.Empty<Item>();
            return (items, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, Offline);
        }
    }

    /// <summary>
    /// 出す・採用・断る。<c>true</c> と <c>message</c>（画面にそのまま出す日本語）。
    /// </summary>
    public static async Task<(bool Ok, string Message)> PostAsync(string path, object? body, CancellationToken cancel)
    {
        // Never throws for network, timeout or cancellation errors; every outcome becomes an (Ok,
        // Message) pair ready to show.
        try
        {
            using var http = Http();
            // A null body is sent as an empty JSON object "{}", which the admin adopt and decline
            // calls use.
            using var r = await http.PostAsJsonAsync(path, body ?? new { }, Json, cancel);
            string? message = null;
            // The reply body may be empty or not JSON, so a parse error just leaves message null
            // and the status code decides.
            try
            {
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(cancel));
                if (doc.RootElement.TryGetProperty("message", out var m))
                {
                    message = m.GetString();
                }
            }
            catch (JsonException)
            {
            }
            if (r.IsSuccessStatusCode)
            {
                return (true, string.IsNullOrEmpty(message) ? "できました。" : message);
            }
            // A 404 that carries a server message shows that message, and only a bare 404 is
            // treated as an old server.
            if (r.StatusCode == HttpStatusCode.NotFound && string.IsNullOrEmpty(message))
            {
                return (false, OldServer);
            }
            return (false, string.IsNullOrEmpty(message) ? "できませんでした。もう一度お試しください。" : message);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            return (false, "NWSサーバーにつながらないため、できませんでした。つながってから、もう一度お試しください。");
        }
    }

    // ---------- 社員の窓 ----------
    private static readonly Dictionary<string, Window> open = new();

    /// <summary>
    /// If a window under this key is still loaded, it is brought to the front instead of opening a
    /// second copy. ShowDialog blocks until the window closes, and Closed removes the key so the
    /// next call builds a new window.
    /// </summary>
    private static void ShowOnce(string key, Func<Window> build)
    {
        if (open.TryGetValue(key, out var existing) && existing.IsLoaded)
        {
            existing.Activate();
            return;
        }
        var w = build();
        open[key] = w;
        w.Closed += (_, _) => open.Remove(key);
        w.ShowDialog();
    }

    public static void OpenStaff(Window owner) => ShowOnce("staff", () => BuildStaff(owner));

    public static void OpenAdmin(Window owner) => ShowOnce("admin", () => BuildAdmin(owner));

    /// <summary>
    /// Only the title and lead text are placed in the panel here. The note and list are returned
    /// loose so each caller can choose their order.
    /// </summary>
    private static (Window w, StackPanel panel, TextBlock note, StackPanel list) Frame(Window owner, string title, string lead)
    {
        var list = new StackPanel();
        // The note stays collapsed until Note is first called.
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = lead, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) });
        var w = new Window
        {
            Title = title,
            Width = 600,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Owner = owner,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = panel,
        };
        return (w, panel, note, list);
    }

    private static void Note(TextBlock note, string text, bool bad)
    {
        note.Text = text;
        note.Visibility = Visibility.Visible;
        // A resource reference rather than a fixed brush, so the "NgInk" or "OkInk" colour is
        // looked up from resources in scope.
        note.SetResourceReference(TextBlock.ForegroundProperty, bad ? "NgInk" : "OkInk");
    }

    public static Window BuildStaff(Window owner)
    {
        var (w, panel, note, list) = Frame(owner, "AI に勉強してほしい事", "AI に覚えてほしい事を 1 行で出してください。会社の管理者が見て、採用すると会社の AI が覚えます。");
        // The box and the send button start disabled and are enabled only after the first
        // successful load.
        var box = new TextBox { MaxLength = Limit, FontSize = 14, IsEnabled = false };
        AutomationIds(box, "AIREQ-STAFF-LINE");
        var send = new Button { Content = "出す", MinWidth = 100, Padding = new Thickness(10, 6, 10, 6), IsEnabled = false, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        AutomationIds(send, "AIREQ-STAFF-SEND");
        // 押し間違いで同じ1行が並ばないように、1行の中身ごとに鍵を作り直す
        var sendOp = Guid.NewGuid().ToString("N");
        // Any edit makes a new key, so resending the same unchanged text after a failure reuses
        // the same op value. The server can then notice the repeat.
        box.TextChanged += (_, _) => sendOp = Guid.NewGuid().ToString("N");
        async Task Refresh()
        {
            var (items, why) = await LoadAsync("api/v3/me/ai-requests", CancellationToken.None);
            list.Children.Clear();
            if (items == null)
            {
                Note(note, why ?? Offline, true);
                // If the list cannot be read, typing and sending are both blocked.
                box.IsEnabled = send.IsEnabled = false;
                return;
            }
            box.IsEnabled = send.IsEnabled = true;
            if (items.Length == 0)
            {
                list.Children.Add(new TextBlock { Text = "まだありません。", Foreground = Brushes.DimGray });
            }
            foreach (var item in items)
            {
                list.Children.Add(new TextBlock { Text = $"［{StatusText(item.Status)}］ {item.Line}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
            }
        }
        var close = new Button { Content = "閉じる", MinWidth = 90, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(box);
        panel.Children.Add(send);
        panel.Children.Add(note);
        panel.Children.Add(new TextBlock { Text = "これまでに出した要望", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 4) });
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(close);
        send.Click += async (_, _) =>
        {
            // A line of only spaces is refused, but the text is sent untrimmed.
            if (box.Text.Trim().Length == 0)
            {
                BrilevioDialog.Show(w, "AI に勉強してほしい事を 1 行で入れてください。", "AI に勉強してほしい事");
                return;
            }
            send.IsEnabled = false;
            try
            {
                var (ok, message) = await PostAsync("api/v3/me/ai-requests", new { line = box.Text, op = sendOp }, CancellationToken.None);
                Note(note, message, !ok);
                BrilevioDialog.Show(w, message, "AI に勉強してほしい事");
                if (ok)
                {
                    box.Text = "";
                    // After a successful send, the next request starts with a fresh key.
                    sendOp = Guid.NewGuid().ToString("N");
                    await Refresh();
                }
            }
            finally
            {
                // Follows the box rather than forcing true, so a Refresh that failed and locked
                // the box also leaves send locked.
                send.IsEnabled = box.IsEnabled;
            }
        };
        close.Click += (_, _) => w.Close();
        // The first load runs only once the window is shown, not while it is being built.
        w.Loaded += async (_, _) => await Refresh();
        Theme.Apply(w);
        Theme.Primary(send);
        Theme.Normal(close);
        return w;
    }

    public static Window BuildAdmin(Window owner)
    {
        var (w, panel, note, list) = Frame(owner, "AI 要望リスト", "社員が出した「AI に勉強してほしい事」です。［採用］すると「自社情報」の「AI に覚えてほしいこと」の最後に足します。［断る］は社員に「見送り」と出ます。");

        async Task Refresh()
        {
            // Unlike the staff dialog, a failed load disables nothing. Clearing the list still
            // removes the old rows and their buttons.
            var (items, why) = await LoadAsync("api/v3/admin/company/ai-requests", CancellationToken.None);
            list.Children.Clear();
            if (items == null)
            {
                Note(note, why ?? Offline, true);
                return;
            }
            if (items.Length == 0)
            {
                list.Children.Add(new TextBlock { Text = "返事を待っている要望はありません。", Foreground = Brushes.DimGray });
            }
            foreach (var item in items)
            {
                // 押した行の「採用」「断る」を取る
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var adopt = new Button { Content = "採用", MinWidth = 64, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
                var decline = new Button { Content = "断る", MinWidth = 64, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
                AutomationIds(adopt, "AIREQ-ADOPT-" + item.Id);
                AutomationIds(decline, "AIREQ-DECLINE-" + item.Id);
                // Both buttons dock right, and decline is added first, so it sits at the far right
                // with adopt to its left. The text block added last fills the remaining width.
                DockPanel.SetDock(decline, Dock.Right);
                DockPanel.SetDock(adopt, Dock.Right);
                row.Children.Add(decline);
                row.Children.Add(adopt);
                row.Children.Add(new TextBlock { Text = $"{item.Line}（{item.RequestedBy}）", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                async Task Decide(bool yes)
                {
                    // Only this row's buttons are locked while the request is in flight. The
                    // Refresh that follows rebuilds every row, whether or not the action
                    // succeeded.
                    adopt.IsEnabled = decline.IsEnabled = false;
                    // The id is escaped so that characters such as "/" cannot change the path.
                    var (ok, message) = await PostAsync("api/v3/admin/company/ai-requests/" + Uri.EscapeDataString(item.Id) + "/" + (yes ? "adopt" : "decline"), null, CancellationToken.None);
                    Note(note, message, !ok);
                    BrilevioDialog.Show(w, message, "AI 要望リスト");
                    await Refresh();
                }
                adopt.Click += async (_, _) => await Decide(true);
                decline.Click += async (_, _) => await Decide(false);
                Theme.Primary(adopt);
                Theme.Normal(decline);
                list.Children.Add(row);
            }
        }
        var close = new Button { Content = "閉じる", MinWidth = 90, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(note);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(close);
        close.Click += (_, _) => w.Close();
        w.Loaded += async (_, _) => await Refresh();
        Theme.Apply(w);
        Theme.Normal(close);
        return w;
    }

    /// <summary>
    /// Sets the UI Automation id, so tests can find controls such as "AIREQ-ADOPT-" plus the item
    /// id for each row.
    /// </summary>
    private static void AutomationIds(FrameworkElement e, string id)
    {
        AutomationProperties.SetAutomationId(e, id);
    }
}
