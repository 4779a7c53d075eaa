using System.Collections.Generic;
using System.Linq;
using System;

namespace LandeRia.Wpf;

/// <summary>
/// Handoff payload carrying the central session references and the app
/// authorization decision a consumer app needs, without the raw bearer and
/// without any user credential.
/// <paramref name="AuthorizedAppCodes"/> is the canonical code list the
/// backend issues. It is nullable for producers that only supply a single app
/// code; <see cref="EffectiveAppCodes"/> normalizes a missing or empty value to
/// just the single-app <paramref name="AuthorizedAppCode"/>.
/// </summary>
public sealed record CentralSessionContext(
    string SessionHandle,
    Guid TenantId,
    Guid UserId,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    DateTimeOffset ExpiresAtUtc,
    string AuthorizedAppCode = "project-management",
    string DeviceProof = "",
    bool Revoked = false,
    IReadOnlyList<string>? AuthorizedAppCodes = null,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? GrantedPermissions = null,

    // Central account status carried with the session.
    string? DeviceState = null,

    // Central authorization hint, distinct from the desktop role: whether the
    // authenticated central account may perform admin actions. Defaults to
    // false (least privilege).
    bool IsUserAdmin = false,

    // Central hint: the bound tenant's organization code and its official
    // company name.
    string? OrganizationCode = null,
    string? CompanyName = null,

    // Central-authorized workspace DataFolder and the resulting Project
    // Management DB setup hash.
    string? DataFolder = null,
    string? ProjectManagementSetupSha256 = null,

    // Central license/contract hints. Display only; never an authorization decision.
    string? ContractNotice = null,
    bool? OutsideOffice = null,
    string? DisplayName = null,
    string? ContractKind = null,
    string? ContractEndDate = null,
    int? ContractDaysLeft = null)
{
    /// <summary>
    /// Every check must pass. Expiry is exclusive, so a session is already unusable at the exact
    /// instant now equals ExpiresAtUtc. Generations of zero or below are rejected, and a context
    /// built without a DeviceProof is never usable.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) =>
        !string.IsNullOrWhiteSpace(SessionHandle)
        && !string.IsNullOrWhiteSpace(DeviceProof)
        && !Revoked
        && TenantId != Guid.Empty
        && UserId != Guid.Empty
        && DeviceId != Guid.Empty
        && SessionGeneration > 0
        && DeviceGeneration > 0
        && now < ExpiresAtUtc;

    /// <summary>The codes the consumer may launch: the explicit multi-app list when the producer supplied one, otherwise just the single-app code.</summary>
    public IReadOnlyList<string> EffectiveAppCodes =>
        AuthorizedAppCodes is { Count: > 0 }
            ? AuthorizedAppCodes
            : new[] { AuthorizedAppCode };

    /// <summary>
    /// appId is compared with the manifest id mapped from each effective code, not with the raw
    /// code, using case-sensitive ordinal string equality. A revoked, expired or incomplete context
    /// never launches, whatever codes it lists.
    /// </summary>
    public bool CanLaunch(string appId, DateTimeOffset now) =>
        IsUsable(now)
        && EffectiveAppCodes.Any(code => DesktopLoginContract.ManifestAppId(code) == appId);
}
