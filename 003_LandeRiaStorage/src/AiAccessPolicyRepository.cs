/*
 * Records an AI access policy per tenant, user and app, plus the result of checking one.
 */
namespace LandeRia.Storage;

/// <summary>
/// Allows requires enabled, not revoked, expiry strictly after atUtc, and the feature present in
/// Features.
/// </summary>
public sealed record AiAccessPolicy(string TenantId,int CommonUserId,string AppId,long Version,bool Enabled,
    DateTime ValidUntilUtc,DateTime? RevokedAtUtc,string AuthorityVersion,IReadOnlySet<string> Features)
{ public bool Allows(string feature,DateTime atUtc)=>Enabled&&RevokedAtUtc is null&&ValidUntilUtc>atUtc&&Features.Contains(feature); }
public sealed record AiAccessDecision(bool Allowed,string Code,long PolicyVersion=0,string AuthorityVersion="",DateTime? ExpiresAtUtc=null);
