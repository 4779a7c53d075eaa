using System.Collections.Generic;
using System;

namespace LandeRia.Wpf;

/// <summary>
/// HandoffEnvelope. Per-user, not per-device: carries the issuing user's id and the login
/// generation of the issuer. <see cref="CentralSession"/> adds the central session/device
/// generation, expiry and launch authorization.
/// </summary>
public sealed record HandoffEnvelope(
    string Handle,
    int UserId,
    string Generation,
    int IssuerPid,
    string TargetAppId,
    DateTime IssuedAtUtc,
    // Expected SHA-256 of the target executable itself.
    string TargetBinarySha256,
    int ContractVersion,
    CentralSessionContext? CentralSession = null,

    // Non-authoritative display snapshot of the target app's granted permission codes.
    IReadOnlyList<string>? GrantedPermissionCodes = null);
