using System;

namespace LandeRia.Storage;

/// <summary>
/// Operator-facing account state, using only management terms.
/// </summary>
public sealed class StoredUser
{
    /// <summary>
    /// These are the operator-facing labels; StatusTextAt returns one of them or the locked
    /// variant.
    /// </summary>
    public const string StatusInvited = "案内を送った（まだパスワードを決めていない）";
    public const string StatusActive = "使える";
    public const string StatusStopped = "止めている";

    public int Id { get; init; }
    public string UserName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public UserRole Role { get; init; }
    public string PasswordHash { get; init; } = "";
    public string PasswordSalt { get; init; } = "";
    public bool IsEnabled { get; init; }
    public DateTime? DisabledAt { get; init; }
    public int FailedAttempts { get; init; }
    public DateTime? LockedUntil { get; init; }
    public DateTime? LastLoginAt { get; init; }
    public bool MustChangePassword { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Uses the same strict boundary as Login, so the label and the login verdict agree.
    /// </summary>
    public bool IsLockedAt(DateTime now) => LockedUntil is { } lockUntil && now < lockUntil;

    /// <summary>
    /// One short, non-technical state. The most actionable stop reason wins: first the account switch,
    /// then a temporary lock that will ease automatically. An invitation only labels a currently
    /// usable account; it disappears as soon as a fresh sign-in reveals that the user has a password.
    /// </summary>
    public string StatusTextAt(DateTime now)
    {
        // Disabled wins over every other state, including an active lock.
        if (!IsEnabled) return StatusStopped;
        if (IsLockedAt(now)) return "使える（今はロック中）";
        // "Invited" only while a password change is required and no login has ever been recorded.
        return MustChangePassword && LastLoginAt == null ? StatusInvited : StatusActive;
    }

    /// <summary>
    /// Converts this stored account into the core user model.
    /// </summary>
    public BrilevioUser ToBrilevioUser() =>
        new(Id, UserName, DisplayName, Role, PasswordHash, PasswordSalt, CreatedAt);
}
