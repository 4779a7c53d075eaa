/*
 * Records matching the AuthenticationPolicies version columns and settings.
 */
namespace LandeRia.Storage;
public sealed record AuthenticationPolicyVersions(long Auth,long Mfa,long Lockout);
public sealed record AuthenticationPolicyPayload(bool MfaRequired,int MaxFailedAttempts,int LockoutMinutes);
