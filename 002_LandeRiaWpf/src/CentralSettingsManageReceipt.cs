/*
 * Holds one signed Settings.Manage decision; IsUsable accepts it only when allowed, inside its
 * time window, with non-empty tenant, user and device ids, positive generations and a 64-character
 * signature.
 */
namespace LandeRia.Wpf;

public sealed record CentralSettingsManageReceipt(
    Guid TenantId,
    Guid UserId,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    string Capability,
    bool Allowed,
    string DecisionCode,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string AuthorityVersion,
    Guid RequestId,
    Guid Nonce,
    string TargetAppKey,
    string TargetBinarySha256,
    string WindowsSidFingerprint,
    string Signature)
{
    /// <summary>
    /// The window includes IssuedAtUtc but excludes ExpiresAtUtc, so a receipt expiring at 10:00 is
    /// already unusable at exactly 10:00.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) =>
        Allowed
        && Capability == "Settings.Manage"
        && IssuedAtUtc <= now && now < ExpiresAtUtc
        && TenantId != Guid.Empty && UserId != Guid.Empty && DeviceId != Guid.Empty
        && SessionGeneration > 0 && DeviceGeneration > 0 && Signature.Length == 64;
}
