/*
 * Asks the server over HTTP what state the current employee's session is in, and fetches the
 * hashed emails of deleted employees. CheckAsync posts the handle, clears
 * UpdateHoldGate.LastHolding and refreshes it from the reply, and passes notices to
 * EmployeeNoticeBoard when the state is "ok". When the state is "deleted", it raises Deleted at
 * most once until ResetForTest clears the told flag. CheckNow wraps CheckAsync for synchronous
 * callers, using ServerHttp's current handle and a fresh client. A request that fails comes back
 * as null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace LandeRia.Wpf
{
    // サーバーに、この社員のセッションが今どうなっているかを問う門。
    // 社員が消されていた時は、一度だけ Deleted で知らせます。
    public static class SessionGate
    {
        /// <summary>
        /// Both paths are relative, so the HttpClient passed in needs a BaseAddress. Without one,
        /// SendAsync throws InvalidOperationException, which the catch turns into null.
        /// </summary>
        public const string StatePath = "api/v3/desktop/session-state";
        public const string DeletedHashesPath = "api/v3/desktop/deleted-employees";
        /// <summary>
        /// Passed to Deleted handlers when the reply's message field is missing or empty.
        /// </summary>
        public const string DeletedText = "この社員は消されました。IXVOFEN を閉じます。使い続ける時は、会社の管理者にご相談ください。";

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Set to true in the Options of each request this class sends; it is public so other code
        /// can read the same key from a request.
        /// </summary>
        public static readonly HttpRequestOptionsKey<bool> SkipGate = new("brilevio-skip-session-gate");

        // 消された事をもう知らせたか（1 = 知らせた）
        private static int told;

        /// <summary>
        /// Raised with the text to show. told is claimed even when no handler is attached, so a
        /// handler added later does not hear about an earlier deletion.
        /// </summary>
        public static event Action<string>? Deleted;

        public static void ResetForTest()
        {
            Interlocked.Exchange(ref told, 0);
        }

        // セッションの状態（"ok" / "deleted" など）。問えなかった時は null
        public static async Task<string?> CheckAsync(HttpClient http, string? handle, CancellationToken cancellationToken = default)
        {
            // A blank or whitespace handle returns null without sending anything and without
            // touching UpdateHoldGate.
            if (string.IsNullOrWhiteSpace(handle)) return null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, StatePath)
                {
                    Content = JsonContent.Create(new { handle }, null, Json),
                };
                request.Headers.Authorization = null;
                request.Options.Set(SkipGate, true);
                // Cleared before sending, so a failed or non-200 call leaves LastHolding null.
                // Only ReadFrom, after a 200 body parses, can set it again.
                UpdateHoldGate.LastHolding = null;
                using var response = await http.SendAsync(request, cancellationToken);
                // Only exactly 200 counts. Any other status, even another 2xx, means the state
                // could not be asked.
                if (response.StatusCode != HttpStatusCode.OK) return null;

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                var root = doc.RootElement;
                // A missing state gives null. A state that is not a JSON string makes GetString
                // throw InvalidOperationException, which also ends in null.
                var state = root.TryGetProperty("state", out var s) ? s.GetString() : null;
                UpdateHoldGate.ReadFrom(root);

                if (state == "ok")
                {
                    IReadOnlyList<(string, string)> notices;
                    // The board is updated only for "ok". A missing or non-array notices field
                    // still calls SetServer, with an empty list.
                    if (root.TryGetProperty("notices", out var list) && list.ValueKind == JsonValueKind.Array)
                    {
                        // Each item becomes (kind, text), and a missing or JSON-null field becomes
                        // "". An item that is not an object throws InvalidOperationException
                        // before SetServer runs, so the board is left unchanged and the call
                        // returns null.
                        notices = [.. list.EnumerateArray().Select(x => (
                            x.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : "",
                            x.TryGetProperty("text", out var text) ? text.GetString() ?? "" : ""))];
                    }
                    else
                    {
                        notices = Array.Empty<(string, string)>();
                    }
                    EmployeeNoticeBoard.SetServer(notices);
                }

                // Exchange returns the old flag, so when several calls see "deleted" at once, only
                // the one that turns 0 into 1 goes on.
                if (state == "deleted" && Interlocked.Exchange(ref told, 1) == 0)
                {
                    // Read into a local, so a handler removed between the null check and the call
                    // cannot cause a null invocation.
                    var deleted = Deleted;
                    if (deleted != null)
                    {
                        var message = root.TryGetProperty("message", out var m) ? m.GetString() : null;
                        deleted(string.IsNullOrEmpty(message) ? DeletedText : message);
                    }
                }
                // Any other state string is returned unchanged, with no side effect beyond
                // UpdateHoldGate.
                return state;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is JsonException || ex is IOException)
            {
                return null;
            }
        }

        // 今のログインでセッションを問い、待つ（既定 3 秒）
        public static string? CheckNow(TimeSpan? wait = null)
        {
            var handle = ServerHttp.CurrentHandle();
            if (handle is null)
            {
                // With no current login, LastHolding is cleared just as a real check would clear
                // it, and null is reported.
                UpdateHoldGate.LastHolding = null;
                return null;
            }
            try
            {
                // The wait (3 seconds unless one is given) goes to ServerHttp.Create, and the
                // client is disposed when this method returns.
                using var http = ServerHttp.Create(wait ?? TimeSpan.FromSeconds(3));
                // Task.Run keeps CheckAsync's awaits off the caller's synchronization context, so
                // blocking here does not deadlock on the WPF UI thread. GetResult rethrows the
                // original exception rather than an AggregateException.
                return Task.Run(() => CheckAsync(http, handle, CancellationToken.None)).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException)
            {
                UpdateHoldGate.LastHolding = null;
                return null;
            }
        }

        // 消された社員のメールのハッシュの一覧。問えなかった時は null
        public static async Task<IReadOnlyList<string>?> DeletedEmailHashesAsync(HttpClient http, string? handle, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(handle)) return null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, DeletedHashesPath)
                {
                    Content = JsonContent.Create(new { handle }, null, Json),
                };
                // Unlike CheckAsync, this call leaves the Authorization header and UpdateHoldGate
                // alone.
                request.Options.Set(SkipGate, true);
                using var response = await http.SendAsync(request, cancellationToken);
                if (response.StatusCode != HttpStatusCode.OK) return null;

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                // A 200 reply without an emailHashes array gives an empty list, which is distinct
                // from null (the server could not be asked).
                if (!doc.RootElement.TryGetProperty("emailHashes", out var hashes) || hashes.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<string>();
                }
                // JSON-null items are dropped by OfType. A number or object item makes GetString
                // throw InvalidOperationException, so the whole call returns null.
                IReadOnlyList<string> result = [.. hashes.EnumerateArray().Select(x => x.GetString()).OfType<string>()];
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is JsonException || ex is IOException)
            {
                return null;
            }
        }
    }
}
