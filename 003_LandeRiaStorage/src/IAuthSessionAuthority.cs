/*
 * A contract for issuing sessions that have a lifetime, reauthorizing requests and revoking
 * sessions by handle.
 */
namespace LandeRia.Storage;

public interface IAuthSessionAuthority
{
    IssuedAuthSession Issue(int userId, string appId, TimeSpan lifetime);
    ReauthorizeResult Reauthorize(ReauthorizeRequest request);
    void Revoke(string handle);
}
