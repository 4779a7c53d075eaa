/*
 * Declares immutable records for an app permission page, deleted and newly registered employees,
 * and a generic result holding either a value or a failure with a message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using LandeRia;

namespace LandeRia.Wpf;

public sealed record AppPermissionPage(
    string? AppCode, IReadOnlyList<AppPermissionInfo> Permissions,
    string? UseCode, IReadOnlyList<AppUserPermissions> Users, int UserCount,
    int WithoutAnyApp, bool ShowInPermissionScreen);
public sealed record DeletedEmployee(Guid DeletionId, string Email, string DisplayName, string Role,
    bool UsedProjectManagement, string DeletedAtUtc, string DeletedBy);
public sealed record RegisteredEmployee(Guid UserId, string Code, string Status, bool InvitationSent = false,
    string? FirstCode = null, int FirstCodeHours = 72, string? InvitationKind = null);
public sealed record AppPermissionResult<T>(T? Value, AppPermissionFailure? Failure, string Message)
{
    /// <summary>
    /// Success depends only on Failure being null, so a successful result can still carry a null
    /// Value.
    /// </summary>
    public bool Succeeded => Failure is null;
    public static AppPermissionResult<T> Ok(T value) => new(value, null, "");
    /// <summary>
    /// Value becomes the default for T, which is null for reference types.
    /// </summary>
    public static AppPermissionResult<T> Fail(AppPermissionFailure why, string message) => new(default, why, message);
}
