/*
 * Immutable record describing one device's identity, owner, usage state and last-seen details.
 */
using System;

namespace LandeRia.Wpf;

/// <summary>
/// As a positional record, equality compares every field, so two rows differing only in
/// MinutesSinceContact are unequal; trailing parameters default to null or empty, so callers may
/// omit them.
/// </summary>
public sealed record DeviceRow(
    string DeviceKey,
    string PcName,
    string MacAddress,
    string WindowsId,
    string Network,
    Guid UserId,
    string Email,
    string Ownership,
    string Usage,
    string State,
    Guid? LastUserId,
    string? LastUserEmail,
    string? LastSeenAtUtc,
    bool? Outside = null,
    string UpdatedBy = "",
    string UpdatedAtUtc = "",
    string ApprovedBy = "",
    string ApprovedAtUtc = "",
    string? PresenceState = null,
    int? MinutesSinceContact = null,
    bool? PmOpen = null,
    string? PresenceVersion = null);
