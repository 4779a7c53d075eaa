/*
 * Declares immutable request and result records for provisioning application-specific project and
 * user identities and for resolving them. Project requests carry a ProjectId, while user requests
 * carry a TenantId and a CommonUserId. Results report success and replay separately, and Reason
 * defaults to an empty string.
 */
using System.Security.Cryptography;

namespace LandeRia.Storage;

public sealed record ProvisionProjectIdentityRequest(
    string OperationId,
    string AppId,
    Guid ProjectId,
    int MappingGeneration);

public sealed record ProvisionUserIdentityRequest(
    string OperationId,
    string AppId,
    Guid TenantId,
    int CommonUserId,
    int MappingGeneration);

public sealed record ApplicationIdentityProvisioning(
    string AppId,
    Guid TenantId,
    int MappingGeneration);

public sealed record ProjectIdentityProvisionResult(
    bool IsSuccess,
    bool IsReplay,
    Guid TenantId,
    string Reason = "");

public sealed record UserIdentityProvisionResult(
    bool IsSuccess,
    bool IsReplay,
    Guid TypedUserId,
    string Reason = "");

public sealed record ApplicationIdentityResolution(
    bool IsSuccess,
    Guid TenantId,
    Guid TypedUserId,
    int MappingGeneration,
    string Reason = "");
