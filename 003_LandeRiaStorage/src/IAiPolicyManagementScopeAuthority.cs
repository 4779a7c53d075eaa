/*
 * A contract that decides whether an actor session may act on a target user within a tenant.
 */
namespace LandeRia.Storage;

public interface IAiPolicyManagementScopeAuthority
{
    bool Allows(ReauthorizeRequest actorSession, Guid tenantId, int targetUserId);
}
