/*
 * Immutable records holding company-wide and per-user token usage for the monthly view.
 */
using System;

namespace LandeRia.Wpf;

/// <summary>会社全体で今月いくら使ったか。</summary>
public sealed record TokenCompanyUsage(
    long IncludedPerMonth,
    long UsedThisMonth,
    long? OverageCap,
    decimal? EstimatedOverageYen)
{
    /// <summary>
    /// Usage is clamped at zero, so 1,000,000 included with 1,200,000 used gives 0 rather than
    /// -200,000.
    /// </summary>
    public long RemainingIncluded => Math.Max(0, IncludedPerMonth - UsedThisMonth);
}

/// <summary>一人一行のトークン使用量。</summary>
public sealed record TokenUserUsage(
    Guid UserId,
    string Email,
    string Role,
    long Today,
    long ThisMonth,
    long Total,
    long? DailyLimit,
    long? MonthlyLimit,
    long? TotalLimit,
    string OnLimit);
