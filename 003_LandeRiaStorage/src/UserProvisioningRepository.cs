/*
 * Lists the outcomes of provisioning a user and declares two contracts: one reauthorizes an
 * administrator session into a receipt, and one commits a single provisioning candidate and
 * returns its result.
 */
namespace LandeRia.Storage;

public enum ProvisionUserStatus
{
    Created,
    Replayed,
    Invalid,
    Denied,
    AuthorityUnavailable,
    Conflict,
}

public interface IProvisionUserAuthority
{
    /// <summary>Reauthorizes the administrator session.</summary>
    ProvisionUserAuthorityReceipt Reauthorize(ProvisionAdminSession session);
}

public interface IProvisionUserAtomicRepository
{
    /// <summary>Commits one provisioning candidate.</summary>
    ProvisionUserCommitResult Commit(ProvisionUserCandidate candidate);
}
