using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace LandeRia.Wpf;

    /// <summary>
    /// Reads the <c>message</c> member out of a server reply body.
    ///
    /// The server states its business conditions ("社員が登録されていません。先に給与ソフトへ登録してください。")
    /// in that member. Letting the client invent a sentence of its own hid the cause from the
    /// user, who then had to guess at it — which is exactly what this exists to stop.
    /// Returns null when there is no usable text, so the caller can fall back to its own wording.
    /// </summary>
    public static class ServerReply
    {
        public static string? MessageOf(HttpResponseMessage response)
        {
            try
            {
                // The body is read synchronously. A read failure yields null, the same as an
                // absent message.
                return MessageOf(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                return null;
            }
        }

        public static string? MessageOf(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var document = JsonDocument.Parse(body);
                // Only a non-blank string "message" on a top-level object counts. {"message":" x
                // "} gives "x"; {"message":3} or an array gives null.
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("message", out var property)
                    && property.ValueKind == JsonValueKind.String
                    && property.GetString() is { } text && text.Trim().Length > 0
                        ? text.Trim()
                        : null;
            }
            catch (JsonException)
            {
                // A body that is not JSON, such as an HTML error page, gives null.
                return null;
            }
        }
    }
