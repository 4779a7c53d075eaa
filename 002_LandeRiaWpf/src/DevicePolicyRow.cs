/*
 * Immutable records carrying a user's device limits and personal-PC permission, plus one device's
 * approval outcome.
 */
using System;

namespace LandeRia.Wpf;

public sealed record DevicePolicyRow(Guid UserId, string Email, int? MaxDevices, bool PersonalPcAllowed);
public sealed record DeviceApproval(string DeviceKey, string PcName, bool Approved, string Code, string Message);
