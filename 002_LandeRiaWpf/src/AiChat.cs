/*
 * Lets a user ask a server-side AI about the current screen, and checks whether the AI is set up
 * for an app. AiChat builds an instruction from the screen's help text plus bundled docs, and
 * builds a body from recent turns plus the question. It trades the login session handle for a
 * token at api/v1/auth/token, posts to api/v1/ai/ask, and turns the status and JSON reply into
 * display text. BuildPanel wires this into a chat view whose callback keeps the shared turn list.
 * AiReachCheck does the same token exchange against api/v1/ai/ready, keeping one result per server
 * address and app for five minutes and sharing an in-flight check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using AltaRo.Wpf.Controls;

namespace LandeRia.Wpf;

/// <summary>AI チャット。BRILEVIO 認証を通して、サーバーの AI に聞く。</summary>
public static class AiChat
{
    /// <summary>間に合わずあきらめる時点。</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    /// <summary>フッターの AI ボタンの識別子。</summary>
    public const string ButtonAutomationId = "CTRL-AICHAT-OPEN";

    public const string Title = "AIチャット";
    public const string Hint = "この画面のことを、ふつうの言葉で聞いてください。Enter で送ります（Shift+Enter で改行）。";
    public const string Thinking = "AI が考えています…";

    /// <summary>サーバーに AI を聞く道が無い時の案内。</summary>
    public const string NoServer =
        "NWSサーバーにつながっていないため、AI に聞けません。ログインし直してから、もう一度お試しください。";

    /// <summary>AI から答えをもらえなかった時の案内。</summary>
    public const string Failed =
        "AI から答えをもらえませんでした。時間をおいて、もう一度お試しください。分からない時は、［質問］かメール（support@vendor.example）で当社へお知らせください。";

    /// <summary>AI に渡すこれまでのやり取りの数（質問と答えで 1 組）。</summary>
    public const int MaxTurns = 6;

    /// <summary>同梱の説明書を読む口（既定は実行場所の docs フォルダ。無ければ <c>null</c>）。</summary>
    public static Func<string, string>? ReadDoc { get; set; } = name =>
    {
        // Any IO or access error is treated like a missing file, so a missing doc is left out and
        // does not break the chat.
        try
        {
            // Docs are looked up under a docs folder next to the running executable, by a relative
            // name such as a file in its 画面 subfolder.
            var path = Path.Combine(AppContext.BaseDirectory, "docs", name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    };

    /// <summary>
    /// Web defaults send camelCase property names and read JSON without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly Brush Frame = Frozen(0x7A, 0x5A, 0xD0);
    private static readonly Brush PageBg = Frozen(0xF3, 0xF7, 0xFB);
    private static readonly Brush Faint = Frozen(0x9A, 0xA3, 0xAE);

    /// <summary>自分の PC で確かめる手順を書いた説明書。無ければ付けない。</summary>
    public const string SelfCheckFile = "06_自分のPCで確かめる手順.md";
    /// <summary>この製品でできないことを書いた説明書。無ければ付けない。</summary>
    public const string CannotFile = "05_できないこと.md";
    /// <summary>データの保存領域を移す時・バックアップの使い方を書いた説明書。無ければ付けない。</summary>
    public const string MoveAndBackupFile = "07_置き場を移す・バックアップ.md";

    /// <summary>自分の PC で確かめる時の決まり。見るだけの命令だけを、1 つずつ案内させる。</summary>
    public const string SelfCheckRules =
        "――自分の PC で確かめる時の決まり――\r\n" +
        "相手が「つながらない」「開かない」などと言った時は、下の「自分の PC で確かめる手順」に書いてある、見るだけの命令（ipconfig・ping・net use など）だけを、1 つずつ案内してください。\r\n" +
        "打つ字・何が出れば良いか・こう出たらこうする、の順に短く書いてください。\r\n" +
        "消す・変える・入れる命令や、手順に書いていない命令は教えないでください。設定を変える時は「管理者か NAS の管理画面で」と案内してください。\r\n" +
        "相手が結果を貼ったら、手順の「こう出たらこうする」にあてはめて、次の 1 歩だけを案内してください。確かめていない事は言わないでください。分からない時は「［質問］ボタンで当社にお問い合わせください」と案内してください。\r\n" +
        "結果にパスワードが入っていそうな時は、貼り直してもらう前に消してもらってください。";

    /// <summary>パスワードを書かないように促す一言。</summary>
    public const string PasswordNote = "（パスワードは書かないでください）";

    /// <summary>入力欄の読み上げ名。</summary>
    public const string InputHint = "ここに質問を入れて［送信］を押してください";

    public const string InputPlaceholder = "質問を書く欄";
    public const string FirstAnswer = "AI：この画面について質問できます。";
    public const string AnswerLabel = "AI の答え";
    public const string AnswerEmpty = "ここに AI の答えが出ます";

    /// <summary>AI への指示文（画面の使い方と同梱の説明書を添える）。</summary>
    public static string Instruction(string screenTitle, string help, bool forStaff = false) =>
        $"あなたは IXVOFEN（会社で使う業務アプリのセット）の「{screenTitle}」画面の案内係です。\r\n" +
        $"相手は、この会社の{(forStaff ? "社員" : "管理者")}です。パソコンに詳しくない人にもわかる、やさしい日本語で、短く答えてください。\r\n" +
        "次の「この画面の使い方」に書いてあることをもとに答えてください。書いていないことは推測で答えず、「［質問］ボタンで当社にお問い合わせください」と案内してください。\r\n" +
        "画面の名前・ボタンの名前は、画面に出ている言葉のまま「」で書いてください。\r\n" +
        "パスワード・初回コード・合言葉などは、聞かない・書かせない・答えないでください。貼られても、くり返して書かないでください。\r\n" +
        "――この画面の使い方――\r\n" +
        $"{help}\r\n" +
        $"{CommonPart()}";

    /// <summary>画面ひとつの説明書の名前（画面/&lt;screenKey&gt;.md）。</summary>
    public static string ScreenDocName(string screenKey) => Path.Combine("画面", screenKey + ".md");

    /// <summary>どの画面にも付ける説明書の部分（無いものは付けない）。</summary>
    public static string CommonPart()
    {
        // Sections are appended in a fixed order: self-check rules and steps, then move and
        // backup, then limitations; an empty or missing doc drops only its own section.
        var sb = new StringBuilder();

        // If ReadDoc has been set to null, every section is skipped and the result is an empty
        // string.
        var selfCheck = ReadDoc?.Invoke(SelfCheckFile);
        if (selfCheck is { Length: > 0 })
        {
            // The self-check rules are only added together with the self-check doc, because the
            // rules refer to the steps in that doc.
            sb.AppendLine(SelfCheckRules).AppendLine("――自分の PC で確かめる手順――").AppendLine(selfCheck.Trim());
        }

        var moveAndBackup = ReadDoc?.Invoke(MoveAndBackupFile);
        if (moveAndBackup is { Length: > 0 })
        {
            sb.AppendLine("――データの保存領域を移す時・バックアップの使い方――").AppendLine(moveAndBackup.Trim());
        }

        var cannot = ReadDoc?.Invoke(CannotFile);
        if (cannot is { Length: > 0 })
        {
            sb.AppendLine("――この製品でできないこと――").AppendLine(cannot.Trim());
        }

        return sb.ToString();
    }

    /// <summary>AI に送る本文（直近のやり取りと今の質問）。</summary>
    public static string Body(IReadOnlyList<(string Who, string Text)> turns, string question)
    {
        var sb = new StringBuilder();
        // Keeps only the last MaxTurns*2 entries, one per speaker; with 15 entries it skips 3 and
        // keeps 12, and with 4 entries it skips none.
        var recent = turns.Skip(Math.Max(0, turns.Count - MaxTurns * 2)).ToList();
        if (recent.Count > 0)
        {
            sb.AppendLine("（これまでのやり取り）");
            foreach (var (who, text) in recent)
            {
                sb.AppendLine($"{who}：{text}");
            }
            sb.AppendLine();
        }
        // The current question is always added last, even when there is no history, so the body
        // never comes out empty.
        sb.Append("（今の質問）").AppendLine().Append(question);
        return sb.ToString();
    }

    /// <summary>サーバーの返事から、画面に出す答えを決める。</summary>
    public static string Decide(int status, string body)
    {
        var ok = false;
        var text = "";
        var reason = "";
        try
        {
            // A blank body is parsed as an empty object, so ok, text and reason keep their
            // defaults instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Only a JSON true counts; a string "true" or a number leaves ok false.
                ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                text = root.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String
                    ? textEl.GetString() ?? "" : "";
                reason = root.TryGetProperty("reason", out var reasonEl) && reasonEl.ValueKind == JsonValueKind.String
                    ? reasonEl.GetString() ?? "" : "";
            }
        }
        catch (JsonException)
        {
        }

        // A 200 needs both ok and non-blank text; a 200 with ok false or empty text falls through
        // to Failed. A 429 adds the server's reason in brackets when it has one.
        return status switch
        {
            200 when ok && text.Trim().Length > 0 => text.Trim(),
            429 => "AI の使用量の上限で止まっています。"
                + (reason.Trim().Length > 0 ? "（" + reason.Trim() + "）" : "")
                + "上限は「AI の使用量と上限」で確かめられます。",
            401 or 403 => "ログインの確かめができませんでした。ログインし直してから、もう一度お試しください。",
            404 => "NWSサーバーが、まだ AI に聞く仕組みに対応していません。",
            _ => Failed,
        };
    }

    /// <summary>ログイン中の情報でトークンをもらい、AI に 1 回聞く。</summary>
    public static async Task<string> AskAsync(string instruction, string body, string appCode)
    {
        // Without a session handle there is nothing to trade for a token, so no request is made.
        var handle = ServerHttp.CurrentHandle();
        if (string.IsNullOrWhiteSpace(handle))
        {
            return NoServer;
        }

        HttpClient http;
        try
        {
            // The client is given a limit five seconds past Timeout, so the 60-second cancellation
            // below normally ends the wait first.
            http = ServerHttp.Create(Timeout + TimeSpan.FromSeconds(5));
        }
        catch (InvalidOperationException)
        {
            return NoServer;
        }

        // One cancellation source covers both requests, so the 60 seconds is the total for the
        // token and the ask together.
        using var 時間 = new CancellationTokenSource(Timeout);
        try
        {
            string? token;
            // The token request sends an empty loginId with the session handle; its response is
            // disposed before the ask is sent.
            using (var tokenResponse = await http.PostAsJsonAsync(
                       "api/v1/auth/token", new { loginId = "", session = handle }, Json, 時間.Token))
            {
                if (!tokenResponse.IsSuccessStatusCode)
                {
                    // Any token failure other than 404 is reported as a login problem, for example
                    // a 500 here shows the 401 message.
                    return Decide(tokenResponse.StatusCode == HttpStatusCode.NotFound ? 404 : 401, "");
                }

                using var doc = JsonDocument.Parse(await tokenResponse.Content.ReadAsStringAsync(時間.Token));
                // If the token property is not a string, or the root is not an object, JsonElement
                // throws InvalidOperationException, which the catch below turns into Failed.
                token = doc.RootElement.TryGetProperty("token", out var tokenEl) ? tokenEl.GetString() : null;
            }

            if (string.IsNullOrWhiteSpace(token))
            {
                return Decide(401, "");
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/ai/ask")
            {
                Content = JsonContent.Create(new { instruction, body, appCode }, options: Json),
            };
            // The token goes in a custom header rather than the JSON body.
            req.Headers.Add("X-BRILEVIO-Token", token);
            using var response = await http.SendAsync(req, 時間.Token);
            var status = (int)response.StatusCode;
            var text = await response.Content.ReadAsStringAsync(時間.Token);
            // Non-success statuses are not thrown; Decide maps them to the fixed messages.
            return Decide(status, text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                       or JsonException or InvalidOperationException)
        {
            return Failed;
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed and may be used from any thread.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>この画面について AI に聞くチャットのパネルを作る。</summary>
    /// <param name="screenTitle">画面の題</param>
    /// <param name="screenKey">画面ごとのキー（<c>QuickHelpText.ByScreen</c> を引く鍵）</param>
    /// <param name="appCode">これを出しているアプリ（使用量の列に入る印）</param>
    /// <param name="greeting">最初の 1 通。<c>null</c> なら決まった文</param>
    /// <param name="prefill">最初から書いてある入力の文（<c>null</c> なら空）</param>
    /// <param name="forStaff">相手が社員なら <c>true</c>（既定は管理者）</param>
    public static FrameworkElement BuildPanel(
        string screenTitle, string screenKey, string appCode,
        string? greeting = null, string? prefill = null, bool forStaff = false)
    {
        // If the screen key has no entry, help stays null and the instruction carries an empty
        // usage section.
        QuickHelpText.ByScreen.TryGetValue(screenKey, out var help);

        var hello = string.IsNullOrWhiteSpace(greeting) ? FirstAnswer : greeting;

        var body = help is null ? "" : QuickHelpText.BodyOf(screenKey, help);

        // この画面ひとつの説明（画面/<screenKey>.md）。
        // 無ければ付けない。
        var sub = ReadDoc?.Invoke(ScreenDocName(screenKey!));
        // The per-screen doc is appended after the quick help, so both reach the instruction when
        // present.
        if (sub is { Length: > 0 })
        {
            body += "\n――この画面のくわしい説明――\n" + sub.Trim();
        }

        // The instruction is built once per panel; later doc changes do not reach an open panel.
        var instruction = Instruction(screenTitle, body, forStaff);
        // The turn list is captured by the callback and grows by two entries per question for the
        // panel's lifetime.
        var turns = new List<(string Who, string Text)>();

        var session = new BrilevioChatSession(
            async (question, _) =>
            {
                // The history sent excludes the current question, because turns are added only
                // after the answer arrives. ConfigureAwait(true) returns to the caller's context
                // before the list is changed.
                var answer = await AskAsync(instruction, Body(turns, question), appCode).ConfigureAwait(true);
                turns.Add(("管理者", question));
                turns.Add(("AI", answer));
                // Trouble messages are still recorded in the history, but the reply is flagged as
                // not successful.
                return new BrilevioChatReply(!IsTrouble(answer), answer);
            },
            Title);

        // Strips a leading "AI：" (three characters); with FirstAnswer this gives exactly the
        // default sentence, so the first message is left as is.
        var shown = hello.StartsWith("AI：", StringComparison.Ordinal)
            ? hello[3..].TrimStart() : hello;
        // Only a different greeting replaces the text of the first message, and only if the
        // session has one.
        if (shown != "この画面について質問できます。" && session.Messages.Count > 0)
        {
            session.Messages[0] = session.Messages[0] with { Text = shown };
        }

        var view = new BrilevioChatView(session) { Height = 380 };
        // An empty prefill leaves the input as the view created it.
        if (prefill is { Length: > 0 })
        {
            view.Input.Text = prefill;
        }

        AutomationProperties.SetAutomationId(view, "AICHAT-PANEL");
        AutomationProperties.SetAutomationId(view.Input, "AICHAT-INPUT");
        AutomationProperties.SetName(view.Input, InputHint);
        AutomationProperties.SetAutomationId(view.SendButton, "AICHAT-SEND");
        AutomationProperties.SetAutomationId(view.SizeButton, "AICHAT-EXPAND");
        // The log is searched on Loaded, once the view's content exists, and gets an automation id
        // only if an element with that id is found.
        view.Loaded += (_, _) =>
        {
            if (FindById(view, "BRILEVIO-CHAT-LOG") is { } log)
            {
                AutomationProperties.SetAutomationId(log, "AICHAT-LOG");
            }
        };
        return view;
    }

    /// <summary>
    /// Depth-first search of the logical tree; children that are not DependencyObjects, such as
    /// plain strings, are skipped.
    /// </summary>
    private static DependencyObject? FindById(DependencyObject root, string id)
    {
        if (AutomationProperties.GetAutomationId(root) == id) return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject d && FindById(d, id) is { } hit) return hit;
        }
        return null;
    }

    /// <summary>答えが困った時の決まった文か（<see cref="NoServer"/> / <see cref="Failed"/> /
    /// 上限・ログイン・未対応の案内）。</summary>
    public static bool IsTrouble(string answer) =>
        answer == NoServer || answer == Failed
        || answer.StartsWith("AI の使用量の上限", StringComparison.Ordinal)
        || answer.StartsWith("ログインの確かめができませんでした", StringComparison.Ordinal)
        || answer.StartsWith("NWSサーバーが、まだ AI に聞く仕組みに", StringComparison.Ordinal);
}

/// <summary>確かめ（④）の答え（結果と、欄に出す文）。</summary>
public sealed record AiReachResult(AiReach State, string Text)
{
    /// <summary>④ AI の設定の欄の形。</summary>
    public string Line => $"④ AI の設定：{Text}";
}

/// <summary>AI の設定のある・なしを、BRILEVIO 認証でトークンをもらってから <c>api/v1/ai/ready</c> に聞いて確かめる。
/// 同じ接続先・アプリで 5 分以内の 2 回目は聞き直さず、聞いている最中の 2 回目はその 1 回を待つ。</summary>
public static class AiReachCheck
{
    /// <summary>
    /// Same text as the start of AiReachResult.Line.
    /// </summary>
    public const string LinePrefix = "④ AI の設定：";
    public const string ReadyPath = "api/v1/ai/ready";

    /// <summary>確かめている間に出す文。</summary>
    public const string CheckingText = "確かめています…";
    /// <summary>
    /// Used when the server answers 200 with ready set to false.
    /// </summary>
    public const string NoText = "入っていません：AI を使う設定が、まだ済んでいません。AI 以外はそのまま使えます。当社（［質問］か support@vendor.example）へお知らせください。";
    public const string FailText = "確かめられませんでした（NWSサーバーから返事がありませんでした）。AI が使えるかは、右の AI チャットで聞くと分かります。";
    public const string OldServerText = "確かめられませんでした（NWSサーバーが、この確かめにまだ対応していません）。AI が使えるかは、右の AI チャットで聞くと分かります。";
    public const string LimitedText = "止まっています：上限に届きました。［AI の使用量と上限］で上限を確かめてください。AI 以外はそのまま使えます。";
    public const string YesText = "入っています（上限にも届いていません）";

    private const string NoLoginText = "ログインの情報が無いため、確かめていません。ログインし直してから、この画面をもう一度開いてください。";
    private const string NoPlaceText = "NWSサーバーの場所が設定されていないため、確かめていません。";
    private const string LoginFailedText = "ログインの確かめができませんでした。ログインし直してから、この画面をもう一度開いてください。";
    private const string NoConnectionText = "NWSサーバーにつながらないため、確かめられませんでした。";

    /// <summary>応答を待つ上限の既定。</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    /// <summary>同じ接続先・アプリで、問い合わせをもう出さない時間。</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards cached and running; every read or write of either happens under this lock.
    /// </summary>
    private static readonly object gate = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only one result is kept; a check for another address or app replaces it.
    /// </summary>
    private static (string Key, DateTimeOffset At, AiReachResult R)? cached;
    /// <summary>
    /// Marks the check in flight, so a second caller with the same key gets the same task.
    /// </summary>
    private static (string Key, Task<AiReachResult> T)? running;

    /// <summary>今の時刻の取得先（既定は <see cref="DateTimeOffset.UtcNow"/>）。</summary>
    public static Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>応答を待つ上限（既定は <see cref="DefaultTimeout"/>）。</summary>
    public static TimeSpan Timeout { get; set; } = DefaultTimeout;

    /// <summary>覚えた答えと、問い合わせ中の印を捨てる。</summary>
    public static void ResetCache()
    {
        lock (gate)
        {
            cached = null;
            running = null;
        }
    }

    /// <summary>この鍵で覚えている、まだ新しい答え（無ければ <c>null</c>）。</summary>
    public static AiReachResult? Cached(string key)
    {
        lock (gate)
        {
            // The age test is strict: a result stored at 10:00 is returned at 10:04:59 but not at
            // 10:05:00.
            return cached is { } c && c.Key == key && Now() - c.At < CacheFor ? c.R : null;
        }
    }

    /// <summary>確かめられなかった時の答え。</summary>
    public static AiReachResult Unknown(string 理由) => new(AiReach.Unknown, $"調査中：{理由}");

    /// <summary>ログイン中の情報と設定された接続先で確かめる。</summary>
    public static Task<AiReachResult> CheckFromEnvironmentAsync(string appCode)
    {
        // The client limit here comes from DefaultTimeout, while the wait in AskAsync uses the
        // settable Timeout.
        var session = ServerHttp.CurrentHandle();
        if (string.IsNullOrWhiteSpace(session))
        {
            return Task.FromResult(Unknown(NoLoginText));
        }

        HttpClient http;
        try
        {
            http = ServerHttp.Create(DefaultTimeout + TimeSpan.FromSeconds(5));
        }
        catch (InvalidOperationException)
        {
            return Task.FromResult(Unknown(NoPlaceText));
        }

        return CheckAsync(http, session, appCode);
    }

    /// <summary>確かめる（新しい答えを覚えていればそれを、聞いている最中ならその 1 回を返す）。</summary>
    public static Task<AiReachResult> CheckAsync(HttpClient http, string session, string appCode)
    {
        // A null client and a client without a base address both give the same "no place set"
        // result.
        if (http?.BaseAddress is null)
        {
            return Task.FromResult(Unknown(NoPlaceText));
        }
        if (string.IsNullOrWhiteSpace(session))
        {
            return Task.FromResult(Unknown(NoLoginText));
        }

        // The key joins the base address and app code, so the same app on another server is
        // checked separately.
        var key = $"{http.BaseAddress}|{appCode}";
        lock (gate)
        {
            // A fresh cached result is returned without contacting the server.
            if (cached is { } c && c.Key == key && Now() - c.At < CacheFor)
            {
                return Task.FromResult(c.R);
            }
            if (running is { } r && r.Key == key)
            {
                return r.T;
            }

            // SendAsync starts under the lock; C# locks are reentrant, so if it finishes at once
            // it has already stored the result and cleared running. Recording it then would leave
            // a stale entry, so only an unfinished task is recorded.
            var task = SendAsync(http, session, appCode, key);
            if (!task.IsCompleted)
            {
                // A task that finishes later clears this entry under the same lock, which it
                // cannot take until this block ends.
                running = (key, task);
            }
            return task;
        }
    }

    private static async Task<AiReachResult> SendAsync(HttpClient http, string session, string appCode, string key)
    {
        AiReachResult result;
        try
        {
            // Exceptions not handled inside AskAsync, such as a non-string token value, are turned
            // into a generic Unknown here.
            result = await AskAsync(http, session, appCode);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException
                                       or System.Security.SecurityException or IOException)
        {
            result = Unknown("NWSサーバーに問い合わせられませんでした。");
        }

        lock (gate)
        {
            // Every result, failures included, is cached for CacheFor, so a failed check is not
            // retried for five minutes.
            cached = (key, Now(), result);
            running = null;
        }
        return result;
    }

    private static async Task<AiReachResult> AskAsync(HttpClient http, string session, string appCode)
    {
        // One cancellation source spans the token request and the ready request, so Timeout limits
        // the whole check.
        using var 時間 = new CancellationTokenSource(Timeout);

        string? token;
        try
        {
            using var tokenResponse = await http.PostAsJsonAsync(
                "api/v1/auth/token", new { loginId = "", session }, Json, 時間.Token);
            // A 404 at the token step is read as a server that lacks this check.
            if (tokenResponse.StatusCode == HttpStatusCode.NotFound)
            {
                return new AiReachResult(AiReach.Unknown, OldServerText);
            }
            if (!tokenResponse.IsSuccessStatusCode)
            {
                return Unknown(LoginFailedText);
            }

            using var doc = JsonDocument.Parse(await tokenResponse.Content.ReadAsStringAsync(時間.Token));
            token = doc.RootElement.TryGetProperty("token", out var tokenEl) ? tokenEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(token))
            {
                return Unknown(LoginFailedText);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                       or JsonException)
        {
            // A timeout or a bad token reply during the token step is shown as no connection, not
            // as a timeout.
            return Unknown(NoConnectionText);
        }

        int status;
        string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ReadyPath)
            {
                Content = JsonContent.Create(new { appCode }, options: Json),
            };
            req.Headers.Add("X-BRILEVIO-Token", token);
            using var response = await http.SendAsync(req, 時間.Token);
            status = (int)response.StatusCode;
            body = await response.Content.ReadAsStringAsync(時間.Token);
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            // Cancellation here goes through Decide's timeout path, which reports No with
            // FailText.
            return Decide(null, "", true);
        }
        catch (HttpRequestException)
        {
            return Unknown(NoConnectionText);
        }

        return Decide(status, body, false);
    }

    /// <summary>サーバーの返事から、確かめの答えを決める。</summary>
    public static AiReachResult Decide(int? status, string body, bool timedOut)
    {
        if (timedOut || status is null)
        {
            return new AiReachResult(AiReach.No, FailText);
        }

        var ok = false;
        var text = "";
        bool? ready = null;
        var limited = false;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                text = root.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String
                    ? textEl.GetString() ?? "" : "";
                // Only a JSON boolean sets ready; a missing or other kind of value leaves it null,
                // so the fallback below applies.
                if (root.TryGetProperty("ready", out var readyEl)
                    && readyEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    ready = readyEl.ValueKind == JsonValueKind.True;
                }
                limited = root.TryGetProperty("limited", out var limitedEl) && limitedEl.ValueKind == JsonValueKind.True;
            }
        }
        catch (JsonException)
        {
        }

        // For 200 the flags win in this order: ready true, then limited, then ready false, then ok
        // with text. For example, {"ready":false,"limited":true} gives Limited.
        switch (status.Value)
        {
            case 200:
                if (ready == true) return new AiReachResult(AiReach.Yes, YesText);
                if (limited) return new AiReachResult(AiReach.Limited, LimitedText);
                if (ready == false) return new AiReachResult(AiReach.No, NoText);
                // Older replies with no ready flag still count as Yes when ok is true and text is
                // not blank.
                if (ok && text.Trim().Length > 0) return new AiReachResult(AiReach.Yes, YesText);
                break;
            case 429:
                return new AiReachResult(AiReach.Limited, LimitedText);
            case 401:
            case 403:
                return Unknown(LoginFailedText);
            case 404:
                return new AiReachResult(AiReach.Unknown, OldServerText);
        }

        // A 200 that matches none of the checks, and any status not listed, such as 500, end here
        // as No.
        return new AiReachResult(AiReach.No, FailText);
    }
}
