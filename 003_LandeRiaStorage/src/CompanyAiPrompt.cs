/*
 * Versioned AI prompt text per tenant and app, with last editor and update time.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
namespace LandeRia.Storage;

public sealed record CompanyAiPrompt(
    Guid TenantId,
    string AppId,
    long Version,
    string Text,
    int UpdatedByUserId,
    DateTime UpdatedAtUtc);
