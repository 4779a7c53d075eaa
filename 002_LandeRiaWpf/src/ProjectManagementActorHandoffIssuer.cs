/*
 * Issues a short-lived project-management actor handoff for a resolved login. It reauthorizes the
 * local session for the progressboard scope and requires the same user id and role with an expiry.
 * It also requires 64-character uppercase hex hashes of this executable and of the Windows user
 * SID, and a usable central session. It then builds a request and a matching receipt that share
 * new GUIDs, the hashes and one expiry. Any failed check or exception yields null; the work is
 * synchronous even though a ValueTask is returned.
 */
using LandeRia.Storage;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LandeRia.Wpf;

/// <summary>
/// Passing null for any argument uses the real UTC clock, executable hash or SID fingerprint.
/// </summary>
public sealed class ProjectManagementActorHandoffIssuer(
    Func<DateTimeOffset>? clock = null,
    Func<string>? binaryHash = null,
    Func<string>? sidFingerprint = null)
{
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly Func<string> binaryHash = binaryHash ?? CurrentBinaryHash;
    private readonly Func<string> sidFingerprint = sidFingerprint ?? CurrentSidFingerprint;

    public ValueTask<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?> IssueAsync(ResolvedLogin login, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(login);
        // Cancellation gives null rather than an exception.
        if (cancellationToken.IsCancellationRequested) return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);
        try
        {
            var reauthorize = login.Authority.Reauthorize(new ReauthorizeRequest(
                login.Session.Handle,
                login.Session.UserId,
                login.Session.Generation,
                "brilevio.progressboard"));
            // A changed user id or role, a refusal or a missing expiry all end with no handoff.
            if (!reauthorize.Allowed || reauthorize.User is null
                || reauthorize.User.Id != login.User.Id
                || reauthorize.User.Role != login.User.Role
                || reauthorize.ExpiresAtUtc is null)
            {
                return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);
            }

            var hash = binaryHash();
            var sid = sidFingerprint();
            // A failed hash source returns "", which fails this check.
            if (!CanonicalHash(hash) || !CanonicalHash(sid)) return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);
            var now = clock();
            var central = login.CentralSession;
            if (central is null || !central.IsUsable(now)) return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);
            // The reauthorization expiry is taken as UTC.
            var localExpiry = new DateTimeOffset(reauthorize.ExpiresAtUtc.Value, TimeSpan.Zero);
            // The earliest time wins: with local expiry in 10 minutes and central in 30, the
            // handoff lasts 2 minutes, and it never lasts longer than that.
            var expiry = new[] { localExpiry, central.ExpiresAtUtc, now.AddMinutes(2) }.Min();
            if (expiry <= now) return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);

            var tenantId = central.TenantId;
            var userId = central.UserId;
            var deviceId = central.DeviceId;
            var sessionGeneration = central.SessionGeneration;
            var deviceGeneration = central.DeviceGeneration;
            // Both GUIDs are new on each call and go into the request, the receipt and the
            // fingerprint alike.
            var requestId = Guid.NewGuid();
            var handoffDigest = Guid.NewGuid();
            var request = new BrilevioCommonLogin.Core.ProjectManagementActorHandoffRequest(
                requestId, handoffDigest, central.SessionHandle,
                tenantId, userId, deviceId, sessionGeneration, deviceGeneration,
                "brilevio.progressboard", hash, sid, now);
            // The fingerprint takes the same fields as the receipt, except the allowed flag and
            // the "OK" result.
            var fingerprint = BrilevioCommonLogin.Core.ProjectManagementActorReceipt.Fingerprint(
                tenantId, userId, deviceId, sessionGeneration, deviceGeneration,
                "brilevio.progressboard", "NewProject", now, expiry, "landeria/project-management-handoff/v3",
                requestId, handoffDigest, hash, sid);
            var receipt = new BrilevioCommonLogin.Core.ProjectManagementActorReceipt(
                tenantId, userId, deviceId, sessionGeneration, deviceGeneration,
                "brilevio.progressboard", "NewProject", true, "OK", now, expiry, "landeria/project-management-handoff/v3", requestId, handoffDigest, hash, sid, fingerprint);
            return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(new(request, receipt));
        }
        catch
        {
            return ValueTask.FromResult<BrilevioCommonLogin.Core.ProjectManagementActorHandoff?>(null);
        }
    }

    /// <summary>
    /// Only exactly 64 characters from 0-9 and uppercase A-F pass; lowercase hex is rejected.
    /// </summary>
    private static bool CanonicalHash(string value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    private static string CurrentBinaryHash()
    {
        try
        {
            var path = Environment.ProcessPath;
            // Returns "" when the process path is unknown or the file is missing.
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? "" : AuthenticatedAppLauncher.BinaryHash(path);
        }
        catch
        {
            return "";
        }
    }

    private static string CurrentSidFingerprint()
    {
        try
        {
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            // Convert.ToHexString returns uppercase hex, so a SHA-256 of the SID's UTF-8 bytes
            // passes CanonicalHash, and the raw SID is never passed on.
            return string.IsNullOrWhiteSpace(sid) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)));
        }
        catch
        {
            return "";
        }
    }
}
