using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>
/// Which common user is which typed user of an app in a tenant (ApplicationUserIdentityMappings).
/// The tenant is stored in "D" form.
/// </summary>
public sealed class SqliteApplicationIdentityMappingStore
{
    private readonly AuthDatabase _db;

    public SqliteApplicationIdentityMappingStore(AuthDatabase database) =>
        _db = database ?? throw new ArgumentNullException(nameof(database));

    /// <summary>An enabled user with exactly one active mapping for the app and tenant.</summary>
    public bool IsActiveUserInTenant(string appId, Guid tenantId, int commonUserId)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM ApplicationUserIdentityMappings m JOIN Users u ON u.Id=m.CommonUserId WHERE m.CommonUserId=$u AND m.AppId=$a AND m.TenantId=$t AND m.IsActive=1 AND u.IsEnabled=1";
        cmd.Parameters.AddWithValue("$u", commonUserId);
        cmd.Parameters.AddWithValue("$a", appId);
        cmd.Parameters.AddWithValue("$t", tenantId.ToString("D"));
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Adds an active mapping with its operation and audit rows on the caller's transaction. False
    /// when the user already has a mapping there, the typed user is taken, or the generation is not
    /// positive.
    /// </summary>
    public static bool InsertUserMapping(SqliteConnection db, SqliteTransaction tx, string operationId, string intentFingerprint,
        string appId, Guid tenantId, int commonUserId, Guid typedUserId, int mappingGeneration, DateTime atUtc)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR IGNORE INTO ApplicationUserIdentityMappings(CommonUserId,AppId,TenantId,TypedUserId,MappingGeneration,IsActive,UpdatedAt) VALUES($u,$a,$t,$typed,$g,1,$at)";
        cmd.Parameters.AddWithValue("$u", commonUserId);
        cmd.Parameters.AddWithValue("$a", appId);
        cmd.Parameters.AddWithValue("$t", tenantId.ToString("D"));
        cmd.Parameters.AddWithValue("$typed", typedUserId.ToString("D"));
        cmd.Parameters.AddWithValue("$g", mappingGeneration);
        cmd.Parameters.AddWithValue("$at", AuthDatabase.ToText(atUtc));
        if (cmd.ExecuteNonQuery() != 1) return false;
        cmd.CommandText = "INSERT INTO ApplicationIdentityOperations(OperationId,IntentFingerprint,OperationKind,AppId,ProjectId,CommonUserId,TenantId,TypedUserId,MappingGeneration,CreatedAt) VALUES($o,$f,'ProvisionUser',$a,NULL,$u,$t,$typed,$g,$at);"
            + "INSERT INTO ApplicationIdentityAudit(OperationId,OperationKind,AppId,ProjectId,CommonUserId,TenantId,TypedUserId,MappingGeneration,Result,At) VALUES($o,'ProvisionUser',$a,NULL,$u,$t,$typed,$g,'Created',$at)";
        cmd.Parameters.AddWithValue("$o", operationId);
        cmd.Parameters.AddWithValue("$f", intentFingerprint);
        cmd.ExecuteNonQuery();
        return true;
    }
}
