namespace LandeRia.Storage;

/// <summary>An administrator's request to register one employee.</summary>
public sealed record ProvisionUserRequest(
    ProvisionAdminSession Session,
    string? OperationId,
    string? Email,
    string? DisplayName,
    UserRole Role,
    ApplicationIdentityProvisioning? ApplicationIdentity = null);

/// <summary>TemporaryPassword is set only when the user was created by this call.</summary>
public sealed record ProvisionUserResult(
    ProvisionUserStatus Status,
    int? UserId = null,
    string? Email = null,
    string? TemporaryPassword = null,
    string Reason = "",
    Guid? TypedUserId = null,
    Guid? NotificationId = null);

/// <summary>A checked request, ready to be committed in one transaction.</summary>
public sealed record ProvisionUserCandidate(
    string OperationId,
    string IntentFingerprint,
    int ActorUserId,
    string NormalizedEmail,
    string DisplayName,
    UserRole Role,
    string TemporarySecret,
    DateTime AtUtc,
    ApplicationIdentityProvisioning? ApplicationIdentity,
    UserRegistrationNotificationSnapshot? Notification);

public sealed record ProvisionUserCommitResult(
    ProvisionUserStatus Status,
    int? UserId,
    string Reason,
    Guid? TypedUserId,
    Guid? NotificationId);
