/*
 * Keeps AI access policies in SQLite, one per tenant, user and app. Each policy is a row with
 * version, enabled flag, expiry, revocation time and authority version, plus a separate table of
 * granted feature codes. Get joins both into an AiAccessPolicy, and GetEffective turns that into
 * an allow or deny decision with a reason code. Set and Revoke use optimistic concurrency: each
 * runs in one transaction that checks the operation id for a replay, confirms both users exist,
 * compares the caller's expected version, bumps it by one, and records an operation row and an
 * audit row before commit.
 */
using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

public sealed class SqliteAiAccessPolicyStore
{
    /// <summary>
    /// This is the only feature code accepted. AllowedFeatures holds just this one, compared
    /// ordinally and so case-sensitively, and both GetEffective and ValidMutation check against it.
    /// </summary>
    public const string AiUseFeature = "Ai.Use";
    static readonly IReadOnlySet<string> AllowedFeatures = new HashSet<string>(StringComparer.Ordinal) { AiUseFeature };
    readonly AuthDatabase db;
    /// <summary>
    /// Supplies expiry checks and every written timestamp. It defaults to DateTime.UtcNow unless a
    /// clock is passed to the constructor.
    /// </summary>
    readonly Func<DateTime> now;
    public SqliteAiAccessPolicyStore(AuthDatabase database, Func<DateTime>? clock = null) { db = database; now = clock ?? (() => DateTime.UtcNow); }

    /// <summary>
    /// Returns null for an invalid scope or when no policy row exists. Otherwise it reads the row,
    /// then the feature codes in a second query on the same connection, and the feature set is
    /// empty when no feature rows match.
    /// </summary>
    public AiAccessPolicy? Get(string tenantId, int commonUserId, string appId)
    {
        if (!ValidScope(tenantId, commonUserId, appId)) return null;
        using var c = db.Open();
        long version; bool enabled; DateTime until; DateTime? revoked; string authority;
        using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT PolicyVersion,Enabled,ValidUntilUtc,RevokedAtUtc,AuthorityVersion FROM AiAccessPolicies WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app";
            q.Parameters.AddWithValue("$tenant", tenantId); q.Parameters.AddWithValue("$user", commonUserId); q.Parameters.AddWithValue("$app", appId);
            using var r = q.ExecuteReader(); if (!r.Read()) return null;
            version = r.GetInt64(0); enabled = r.GetBoolean(1); until = AuthDatabase.ParseTime(r.GetString(2));
            // A NULL RevokedAtUtc means the policy is not revoked; any value marks it revoked.
            revoked = r.IsDBNull(3) ? null : AuthDatabase.ParseTime(r.GetString(3)); authority = r.GetString(4);
        }
        var features = new HashSet<string>(StringComparer.Ordinal);
        using (var q = c.CreateCommand()) { q.CommandText = "SELECT FeatureCode FROM AiAccessPolicyFeatures WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app"; q.Parameters.AddWithValue("$tenant", tenantId); q.Parameters.AddWithValue("$user", commonUserId); q.Parameters.AddWithValue("$app", appId); using var r = q.ExecuteReader(); while (r.Read()) features.Add(r.GetString(0)); }
        return new AiAccessPolicy(tenantId, commonUserId, appId, version, enabled, until, revoked, authority, features);
    }
    /// <summary>
    /// Runs the checks in a fixed order and returns the first failing reason: scope, allow-listed
    /// feature, policy present, revoked, disabled, expired, then feature granted. Revoke also sets
    /// Enabled to 0, so the revoked check must run before the disabled check to report AI_REVOKED
    /// rather than AI_POLICY_DISABLED. Denials after a policy is found carry its version, authority
    /// version and expiry.
    /// </summary>
    public AiAccessDecision GetEffective(string tenantId, int userId, string appId, string feature)
    {
        if (!ValidScope(tenantId, userId, appId)) return new(false, "AI_SCOPE_DENIED");
        if (!AllowedFeatures.Contains(feature)) return new(false, "AI_FEATURE_DENIED");
        var policy = Get(tenantId, userId, appId);
        if (policy == null) return new(false, "AI_POLICY_MISSING");
        if (policy.RevokedAtUtc != null) return new(false, "AI_REVOKED", policy.Version, policy.AuthorityVersion, policy.ValidUntilUtc);
        if (!policy.Enabled) return new(false, "AI_POLICY_DISABLED", policy.Version, policy.AuthorityVersion, policy.ValidUntilUtc);
        // Expiry is exclusive: a ValidUntilUtc equal to the current time already counts as
        // expired.
        if (policy.ValidUntilUtc <= now()) return new(false, "AI_EXPIRED", policy.Version, policy.AuthorityVersion, policy.ValidUntilUtc);
        if (!policy.Features.Contains(feature)) return new(false, "AI_FEATURE_DENIED", policy.Version, policy.AuthorityVersion, policy.ValidUntilUtc);
        return new(true, "AI_ALLOWED", policy.Version, policy.AuthorityVersion, policy.ValidUntilUtc);
    }
    public bool Allows(string tenantId,int userId,string appId,string feature)=>GetEffective(tenantId,userId,appId,feature).Allowed;

    /// <summary>
    /// An expectedVersion of 0 means create, because GetVersion reports 0 for a missing row. Any
    /// other value must equal the stored version, or false is returned.
    /// </summary>
    public bool Set(string tenantId, int actorUserId, int userId, string appId, long expectedVersion, bool enabled, DateTime validUntilUtc, string authorityVersion, IEnumerable<string> features, string operationId, string fingerprint)
    {
        // A null features argument becomes empty, which ValidMutation then rejects. Duplicates are
        // removed so that each feature row is inserted once, e.g. ["Ai.Use","Ai.Use"] gives one
        // row.
        var unique = (features ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        if (!ValidMutation(tenantId, actorUserId, userId, appId, expectedVersion, validUntilUtc, authorityVersion, unique, operationId, fingerprint)) return false;
        using var c = db.Open(); using var tx = c.BeginTransaction();
        // If the operation id was already recorded, nothing changes. The result is true only when
        // the stored fingerprint matches this call's fingerprint.
        if (TryReplay(c, tx, operationId, fingerprint, out var replayed)) { tx.Rollback(); return replayed; }
        if (!UserExists(c, tx, userId) || !UserExists(c, tx, actorUserId)) { tx.Rollback(); return false; }
        // A stale caller is rejected here. For example, expected 3 against a stored 4 returns
        // false without writing.
        var old = GetVersion(c, tx, tenantId, userId, appId); if (old != expectedVersion) { tx.Rollback(); return false; }
        var next = old + 1;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // A new policy is inserted with version 1. An update is guarded by
            // PolicyVersion=$expected, so a concurrent change leaves zero rows affected. The
            // update also clears RevokedAtUtc, so Set re-enables a revoked policy.
            cmd.CommandText = old == 0
                ? "INSERT INTO AiAccessPolicies(TenantId,CommonUserId,AppId,PolicyVersion,Enabled,ValidUntilUtc,RevokedAtUtc,AuthorityVersion,UpdatedAtUtc) VALUES($tenant,$user,$app,$next,$enabled,$until,NULL,$authority,$at)"
                : "UPDATE AiAccessPolicies SET PolicyVersion=$next,Enabled=$enabled,ValidUntilUtc=$until,RevokedAtUtc=NULL,AuthorityVersion=$authority,UpdatedAtUtc=$at WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app AND PolicyVersion=$expected";
            cmd.Parameters.AddWithValue("$tenant", tenantId); cmd.Parameters.AddWithValue("$user", userId); cmd.Parameters.AddWithValue("$app", appId);
            cmd.Parameters.AddWithValue("$next", next); cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0); cmd.Parameters.AddWithValue("$until", AuthDatabase.ToText(validUntilUtc));
            cmd.Parameters.AddWithValue("$authority", authorityVersion); cmd.Parameters.AddWithValue("$at", AuthDatabase.ToText(now()));
            // $expected appears only in the UPDATE text, so it is bound only in that case.
            if (old != 0) cmd.Parameters.AddWithValue("$expected", expectedVersion);
            // Anything other than exactly one affected row rolls back the whole transaction,
            // including any prior reads.
            if (cmd.ExecuteNonQuery() != 1) { tx.Rollback(); return false; }
        }
        ReplaceFeatures(c, tx, tenantId, userId, appId, unique);
        // The operation row that TryReplay looks up is written in the same transaction as the
        // change. A committed change therefore always has its operation id recorded.
        WriteAudit(c, tx, operationId, fingerprint, tenantId, actorUserId, userId, appId, old, next, "Set");
        tx.Commit(); return true;
    }
    /// <summary>
    /// Requires an existing policy (version above 0). It bumps the version, sets Enabled to 0 and
    /// stamps RevokedAtUtc, leaving the feature rows, expiry and authority version as they were.
    /// </summary>
    public bool Revoke(string tenantId,int actorUserId,int userId,string appId,long expectedVersion,string operationId,string fingerprint)
    {
        if(!ValidScope(tenantId,userId,appId)||actorUserId<=0||expectedVersion<=0||string.IsNullOrWhiteSpace(operationId)||string.IsNullOrWhiteSpace(fingerprint)) return false;
        using var c = db.Open(); using var tx = c.BeginTransaction();
        if (TryReplay(c, tx, operationId, fingerprint, out var replayed)) { tx.Rollback(); return replayed; }
        if (!UserExists(c, tx, userId) || !UserExists(c, tx, actorUserId)) { tx.Rollback(); return false; }
        // A missing row reads as version 0, and that case returns false because there is nothing
        // to revoke.
        var old=GetVersion(c,tx,tenantId,userId,appId); if(old!=expectedVersion||old==0){tx.Rollback();return false;} var next=old+1;
        using (var cmd=c.CreateCommand())
        {
            // RevokedAtUtc and UpdatedAtUtc share one $at value, so both hold the same timestamp.
            cmd.Transaction=tx; cmd.CommandText="UPDATE AiAccessPolicies SET PolicyVersion=$next,Enabled=0,RevokedAtUtc=$at,UpdatedAtUtc=$at WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app AND PolicyVersion=$expected";
            cmd.Parameters.AddWithValue("$next",next);cmd.Parameters.AddWithValue("$at",AuthDatabase.ToText(now()));cmd.Parameters.AddWithValue("$tenant",tenantId);cmd.Parameters.AddWithValue("$user",userId);cmd.Parameters.AddWithValue("$app",appId);cmd.Parameters.AddWithValue("$expected",expectedVersion);
            if(cmd.ExecuteNonQuery()!=1){tx.Rollback();return false;}
        }
        WriteAudit(c,tx,operationId,fingerprint,tenantId,actorUserId,userId,appId,old,next,"Revoke"); tx.Commit();return true;
    }
    static bool ValidScope(string tenantId,int userId,string appId)=>!string.IsNullOrWhiteSpace(tenantId)&&userId>0&&!string.IsNullOrWhiteSpace(appId);
    /// <summary>
    /// The expiry must carry DateTimeKind.Utc and lie in the future. At least one feature is
    /// required, and every feature must be in AllowedFeatures; expected may be 0 for create.
    /// </summary>
    bool ValidMutation(string tenantId,int actorUserId,int userId,string appId,long expected,DateTime until,string authority,IReadOnlyCollection<string> features,string operationId,string fingerprint)
        =>ValidScope(tenantId,userId,appId)&&actorUserId>0&&expected>=0&&until.Kind==DateTimeKind.Utc&&until>now()&&!string.IsNullOrWhiteSpace(authority)&&!string.IsNullOrWhiteSpace(operationId)&&!string.IsNullOrWhiteSpace(fingerprint)&&features.Count>0&&features.All(AllowedFeatures.Contains);
    /// <summary>
    /// Returns true whenever the operation id exists, and replayed reports whether the fingerprint
    /// matches. For example, a reused id with a different fingerprint gives true and false, so the
    /// caller returns false.
    /// </summary>
    static bool TryReplay(SqliteConnection db,SqliteTransaction tx,string operationId,string fingerprint,out bool replayed){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT IntentFingerprint FROM AiAccessPolicyOperations WHERE OperationId=$operation";c.Parameters.AddWithValue("$operation",operationId);var existing=c.ExecuteScalar() as string;replayed=existing==fingerprint;return existing!=null;}
    static bool UserExists(SqliteConnection db,SqliteTransaction tx,int userId){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT 1 FROM Users WHERE Id=$user";c.Parameters.AddWithValue("$user",userId);return c.ExecuteScalar()!=null;}
    /// <summary>
    /// Returns 0 when no row exists or the scalar is not a long, the type SQLite integers are read
    /// as.
    /// </summary>
    static long GetVersion(SqliteConnection db,SqliteTransaction tx,string tenantId,int userId,string appId){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT PolicyVersion FROM AiAccessPolicies WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app";c.Parameters.AddWithValue("$tenant",tenantId);c.Parameters.AddWithValue("$user",userId);c.Parameters.AddWithValue("$app",appId);return c.ExecuteScalar() is long v?v:0;}
    /// <summary>
    /// Deletes all feature rows for the scope, then inserts the given ones inside the caller's
    /// transaction, so a rollback restores the old set.
    /// </summary>
    static void ReplaceFeatures(SqliteConnection db,SqliteTransaction tx,string tenantId,int userId,string appId,IEnumerable<string> features)
    {
        using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM AiAccessPolicyFeatures WHERE TenantId=$tenant AND CommonUserId=$user AND AppId=$app";c.Parameters.AddWithValue("$tenant",tenantId);c.Parameters.AddWithValue("$user",userId);c.Parameters.AddWithValue("$app",appId);c.ExecuteNonQuery();}
        foreach(var feature in features){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO AiAccessPolicyFeatures(TenantId,CommonUserId,AppId,FeatureCode) VALUES($tenant,$user,$app,$feature)";c.Parameters.AddWithValue("$tenant",tenantId);c.Parameters.AddWithValue("$user",userId);c.Parameters.AddWithValue("$app",appId);c.Parameters.AddWithValue("$feature",feature);c.ExecuteNonQuery();}
    }
    /// <summary>
    /// Sends both inserts in one command: the operation row with ResultCode 'OK' and the new
    /// version, then the audit row with old and new versions and the change kind. The time comes
    /// from a fresh call to now(), separate from the one used for the policy row.
    /// </summary>
    void WriteAudit(SqliteConnection db,SqliteTransaction tx,string operationId,string fingerprint,string tenantId,int actorUserId,int targetUserId,string appId,long oldVersion,long newVersion,string changeKind)
    {using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO AiAccessPolicyOperations(OperationId,IntentFingerprint,TenantId,CommonUserId,AppId,PolicyVersion,ResultCode,AtUtc) VALUES($operation,$fingerprint,$tenant,$target,$app,$new,'OK',$at); INSERT INTO AiAccessPolicyAudit(OperationId,ActorCommonUserId,TenantId,TargetCommonUserId,AppId,OldVersion,NewVersion,ChangeKind,IntentFingerprint,AtUtc) VALUES($operation,$actor,$tenant,$target,$app,$old,$new,$kind,$fingerprint,$at)";c.Parameters.AddWithValue("$operation",operationId);c.Parameters.AddWithValue("$fingerprint",fingerprint);c.Parameters.AddWithValue("$tenant",tenantId);c.Parameters.AddWithValue("$target",targetUserId);c.Parameters.AddWithValue("$actor",actorUserId);c.Parameters.AddWithValue("$app",appId);c.Parameters.AddWithValue("$old",oldVersion);c.Parameters.AddWithValue("$new",newVersion);c.Parameters.AddWithValue("$kind",changeKind);c.Parameters.AddWithValue("$at",AuthDatabase.ToText(now()));c.ExecuteNonQuery();}
}
