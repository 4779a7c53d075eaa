/*
 * Immutable records describing an issued session and a reauthorization request against an expected
 * app.
 */
namespace LandeRia.Storage;
public sealed record IssuedAuthSession(string Handle,int UserId,string Generation,DateTime ExpiresAtUtc);
public sealed record ReauthorizeRequest(string Handle,int UserId,string Generation,string ExpectedAppId);
