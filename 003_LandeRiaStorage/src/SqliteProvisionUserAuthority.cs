/*
 * Re-checks a provisioning admin session against the Users table. If the session still names
 * exactly one enabled, unlocked Admin, it returns a receipt whose expiry is capped at ten minutes
 * and which is bound by a SHA-256 digest. Every other case returns a denied receipt with an empty
 * generation and digest.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LandeRia.Storage;

/// <summary>Fresh SQLite reauthorization; callers never receive password hashes.</summary>
public sealed class SqliteProvisionUserAuthority : IProvisionUserAuthority
{
    private readonly AuthDatabase _db; private readonly string _generation;
    public SqliteProvisionUserAuthority(AuthDatabase database,string expectedGeneration){_db=database;_generation=expectedGeneration;}
    public ProvisionUserAuthorityReceipt Reauthorize(ProvisionAdminSession session)
    {
        // The session's generation must equal the configured one ordinally, and an empty
        // configured value denies every session.
        if(session.UserId<1||string.IsNullOrWhiteSpace(_generation)||!string.Equals(session.Generation,_generation,StringComparison.Ordinal))return Denied(session.UserId);
        using var c=_db.Open();using var k=c.CreateCommand();k.CommandText="SELECT Role,IsEnabled,LockedUntil FROM Users WHERE Id=$id LIMIT 2";k.Parameters.AddWithValue("$id",session.UserId);
        using var r=k.ExecuteReader();if(!r.Read())return Denied(session.UserId);
        var role=r.GetString(0);var enabled=r.GetBoolean(1);DateTime? locked=r.IsDBNull(2)?null:AuthDatabase.ParseTime(r.GetString(2));
        // A database result that cannot form one exact Admin row is not an authenticated Admin in any direction.
        if(r.Read()||role!=nameof(UserRole.Admin)||!enabled||(locked is not null&&locked.Value>_db.Clock()))return Denied(session.UserId);
        // The expiry is the earlier of the session's own expiry and now plus ten minutes. A
        // session ending in an hour gets a receipt ending in ten minutes.
        var expires=new[]{session.ExpiresAtUtc.ToUniversalTime(),_db.Clock().ToUniversalTime().AddMinutes(10)}.Min();
        var digest=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"brilevio/provision-user-authority/v1\n{session.UserId}\n{_generation}\n{expires:O}")));
        return new(session.UserId,_generation,true,true,UserRole.Admin,expires,digest);
    }
    private static ProvisionUserAuthorityReceipt Denied(int userId)=>new(userId,"",false,false,UserRole.User,DateTime.MinValue,"");
}
