/*
 * Guards changes to per-user AI access policies behind a fixed sequence of checks. Set and Revoke
 * each call Authorize first, and reach the policy store only when it succeeds. They pass the
 * tenant id in "N" format (32 hex digits, no hyphens), the re-authorized actor's id and the
 * session's ExpectedAppId. The store's boolean result is returned unchanged.
 */
namespace LandeRia.Storage;

public sealed class AiAccessPolicyAdministrationService
{
    private readonly SqliteAiAccessPolicyStore _policies;
    private readonly IAuthSessionAuthority _sessions;
    private readonly SqliteApplicationIdentityMappingStore _mappings;

    private readonly IAiPolicyManagementScopeAuthority _centralScope;

    public AiAccessPolicyAdministrationService(
        SqliteAiAccessPolicyStore policies,
        IAuthSessionAuthority sessions,
        SqliteApplicationIdentityMappingStore mappings,
        IAiPolicyManagementScopeAuthority centralScope)
    {
        _policies = policies;
        _sessions = sessions;
        _mappings = mappings;
        _centralScope = centralScope;
    }

    /// <summary>
    /// The &amp;&amp; short-circuit means the store is never called on a failed authorization, so
    /// actor is non-null whenever the store is reached.
    /// </summary>
    public bool Set(ReauthorizeRequest actorSession, Guid tenantId, int targetUserId,
        long expectedVersion, bool enabled, DateTime validUntilUtc,
        string authorityVersion, IEnumerable<string> features, string operationId, string fingerprint)
        => Authorize(actorSession, tenantId, targetUserId, out var actor)
           && _policies.Set(tenantId.ToString("N"), actor!.Id, targetUserId,
               actorSession.ExpectedAppId, expectedVersion, enabled, validUntilUtc, authorityVersion, features,
               operationId, fingerprint);

    public bool Revoke(ReauthorizeRequest actorSession, Guid tenantId, int targetUserId,
        long expectedVersion, string operationId, string fingerprint)
        => Authorize(actorSession, tenantId, targetUserId, out var actor)
           && _policies.Revoke(tenantId.ToString("N"), actor!.Id, targetUserId,
               actorSession.ExpectedAppId, expectedVersion, operationId, fingerprint);

    /// <summary>
    /// Returns false for an empty tenant, a target id of 0 or below, or a blank app id before any
    /// session work. Actor is assigned only on the success path.
    /// </summary>
    private bool Authorize(ReauthorizeRequest actorSession, Guid tenantId, int targetUserId,
        out StoredUser? actor)
    {
        actor = null;
        if (tenantId == Guid.Empty || targetUserId <= 0 || string.IsNullOrWhiteSpace(actorSession.ExpectedAppId))
        {
            return false;
        }

        ReauthorizeResult result;
        // Any exception from re-authorization is turned into a denial rather than passed to the
        // caller.
        try { result = _sessions.Reauthorize(actorSession); }
        catch { return false; }
        // result.User is null-checked before its Id and Role are read. The actor must match the
        // session's claimed UserId, be an Admin, pass the central scope check, and be active in
        // the tenant together with the target user.
        if (!result.Allowed
            || result.User is null
            || result.User.Id != actorSession.UserId
            || result.User.Role != UserRole.Admin
            || !_centralScope.Allows(actorSession, tenantId, targetUserId)
            || !_mappings.IsActiveUserInTenant(actorSession.ExpectedAppId, tenantId, result.User.Id)
            || !_mappings.IsActiveUserInTenant(actorSession.ExpectedAppId, tenantId, targetUserId))
        {
            return false;
        }
        actor = result.User;
        return true;
    }
}
