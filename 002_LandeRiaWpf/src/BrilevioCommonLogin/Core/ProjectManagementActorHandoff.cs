using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrilevioCommonLogin.Core;

/// <summary>
/// What the common login hands to project management so it can act for the signed-in person: the
/// request and the receipt that answers it.
/// </summary>
public sealed record ProjectManagementActorHandoff(
    ProjectManagementActorHandoffRequest Request,
    ProjectManagementActorReceipt Receipt);

/// <summary>
/// The hand-off request: who asks (tenant, user, device and their generations), from which program
/// (client kind, binary hash) and which Windows account (SID fingerprint), and when.
/// </summary>
public sealed record ProjectManagementActorHandoffRequest(
    Guid RequestId,
    Guid HandoffDigest,
    string SessionHandle,
    Guid TenantId,
    Guid UserId,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    string ClientKind,
    string BinaryHash,
    string SidFingerprint,
    DateTimeOffset RequestedAtUtc);

/// <summary>
/// The receipt for a hand-off: the decision for one capability, its lifetime and format, the request
/// it answers, and a fingerprint over all of those values.
/// </summary>
public sealed record ProjectManagementActorReceipt(
    Guid TenantId,
    Guid UserId,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    string ClientKind,
    string Capability,
    bool Allowed,
    string Code,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string Format,
    Guid RequestId,
    Guid HandoffDigest,
    string BinaryHash,
    string SidFingerprint,
    string ReceiptFingerprint)
{
    /// <summary>
    /// Upper-case hex SHA-256 over the receipt's values joined with "|" (ids in "D" form, times as
    /// UTC round-trip text), so the same values always give the same 64 characters.
    /// </summary>
    public static string Fingerprint(
        Guid tenantId, Guid userId, Guid deviceId, long sessionGeneration, long deviceGeneration,
        string clientKind, string capability, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc,
        string format, Guid requestId, Guid handoffDigest, string binaryHash, string sidFingerprint)
    {
        var text = string.Join("|",
            tenantId.ToString("D"), userId.ToString("D"), deviceId.ToString("D"),
            sessionGeneration.ToString(CultureInfo.InvariantCulture), deviceGeneration.ToString(CultureInfo.InvariantCulture),
            clientKind, capability,
            issuedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            expiresAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            format, requestId.ToString("D"), handoffDigest.ToString("D"), binaryHash, sidFingerprint);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
