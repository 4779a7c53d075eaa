namespace LandeRia;

/// <summary>The core user model.</summary>
public sealed record BrilevioUser(
    int Id,
    string UserName,
    string DisplayName,
    UserRole Role,
    string PasswordHash,
    string PasswordSalt,
    DateTime CreatedAt);
