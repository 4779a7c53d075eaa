/*
 * Turns the server URL and profile environment variables into a bare base address. Anything other
 * than scheme, host and port is rejected, and the profile sets which schemes and hosts are
 * allowed.
 */
using System;

namespace LandeRia.Wpf
{
    public static class ServerEndpointPolicy
    {
        public static Uri FromEnvironment() => Resolve(Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL"), Environment.GetEnvironmentVariable("BRILEVIO_SERVER_PROFILE"));

        public static Uri Resolve(string? value, string? profile)
        {
            // The URL must not carry user info, a query, a fragment, or any path beyond the root.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || string.IsNullOrWhiteSpace(uri.Host)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || uri.AbsolutePath != "/")
            {
                throw new InvalidOperationException("BRILEVIO_SERVER_ENDPOINT_INVALID");
            }
            // Only the exact, case-sensitive profile name local-pilot permits a loopback host over
            // http or https.
            if (string.Equals(profile, "local-pilot", StringComparison.Ordinal))
            {
                if (!uri.IsLoopback || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new InvalidOperationException("BRILEVIO_SERVER_LOCAL_PILOT_DENIED");
                }
            }
            else if (uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback)
            {
                throw new InvalidOperationException("BRILEVIO_SERVER_RELEASE_HTTPS_REQUIRED");
            }
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/", UriKind.Absolute);
        }
    }
}
