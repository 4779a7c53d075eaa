using System;
using System.Data.Common;
using LandeRia;

namespace LandeRia.Storage;

/// <summary>Exact current provisioning-capable administrative session.</summary>
public sealed record ProvisionAdminSession(int UserId, string Generation, DateTime ExpiresAtUtc);

/// <summary>Fresh current target authority checked again at transaction and invite commit.</summary>
public sealed record ProvisionUserAuthorityReceipt(
    int UserId,
    string Generation,
    bool IsActive,
    bool CanProvisionUsers,
    UserRole Role,
    DateTime ExpiresAtUtc,
    string AuthorityFingerprint);

/// <summary>Opaque provision-authority storage failure. Contract-owned results are never converted into this type.</summary>
public sealed class ProvisionAuthorityUnavailableException : Exception
{
    /// <summary>
    /// The inner cause is optional and goes straight to Exception; when it is omitted,
    /// InnerException is null and only the message describes the failure.
    /// </summary>
    public ProvisionAuthorityUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
