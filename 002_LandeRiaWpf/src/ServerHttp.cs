using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LandeRia.Wpf;

    /// <summary>
    /// One factory for the clients that talk to the BRILEVIO server, so the base address,
    /// the timeout and the bearer token are settled in one place.
    ///
    /// The server address follows BRILEVIO_SERVER_URL, never a browser origin. The handle is
    /// attached by a handler, so a caller that builds its own client cannot forget the header.
    /// </summary>
    public static class ServerHttp
    {
        /// <summary>The client every server call should use.</summary>
        public static HttpClient Create(TimeSpan? timeout = null)
            => new(new BearerHandler { InnerHandler = new HttpClientHandler() })
            {
                // An invalid address makes Resolve throw InvalidOperationException, so Create
                // throws too.
                BaseAddress = ServerEndpointPolicy.FromEnvironment(),
                Timeout = timeout ?? TimeSpan.FromSeconds(15),
            };

        /// <summary>The Authorization header for a handle, or none when there is no handle.</summary>
        public static AuthenticationHeaderValue? HeaderFor(string? handle)
            => string.IsNullOrWhiteSpace(handle) ? null : new AuthenticationHeaderValue("Bearer", handle);

        /// <summary>Where the handle comes from. One login session ⇒ one handle.</summary>
        public static Func<string?> CurrentHandle { get; set; } = () =>
        {
            var session = BrilevioLoginWindow.LastCentralSession;
            // A revoked or expired session yields no handle, so no header is attached. This is
            // evaluated on every request.
            return session is null || session.Revoked || session.ExpiresAtUtc <= DateTimeOffset.UtcNow
                ? null
                : session.SessionHandle;
        };

        /// <summary>
        /// Puts the handle on every outbound request, and turns one refused request into
        /// a call to the session gate, which looks the handle up again. Here the response
        /// is only read, so no screen decides this.
        /// </summary>
        private sealed class BearerHandler : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // SkipGate turns off both attaching the header and the 401 follow-up.
                var skip = request.Options.TryGetValue(SessionGate.SkipGate, out var flag) && flag;
                // An Authorization header the caller already set is kept as is.
                if (!skip && request.Headers.Authorization is null)
                {
                    var header = HeaderFor(CurrentHandle());
                    if (header is not null) request.Headers.Authorization = header;
                }

                var response = await base.SendAsync(request, cancellationToken);
                // The caller still receives the original 401. The gate call happens only as a side
                // effect.
                if (!skip && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var handle = CurrentHandle();
                    if (handle is not null && request.RequestUri is { } address)
                    {
                        // This probe has no BearerHandler, so the gate call cannot trigger another
                        // gate check. It targets the origin of the refused request.
                        using var probe = new HttpClient(new HttpClientHandler())
                        {
                            BaseAddress = new Uri(address.GetLeftPart(UriPartial.Authority) + "/"),
                            Timeout = TimeSpan.FromSeconds(5),
                        };
                        // This call is awaited without the request's cancellation token.
                        await SessionGate.CheckAsync(probe, handle!);
                    }
                }
                return response;
            }
        }
    }
