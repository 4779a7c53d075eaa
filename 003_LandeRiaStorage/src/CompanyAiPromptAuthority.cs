/*
 * Keeps one versioned AI prompt per tenant and app, and also seeds the first administrator into an
 * empty user store. Reads and saves both pass through Authorize, which reauthorizes the session
 * and checks tenant membership. Saves also need the admin role and central policy scope. A save
 * uses an optimistic version check and is idempotent by operation id, writing the prompt, an
 * operation record and an audit row in one transaction. InitialAdminProvisioner works on the same
 * AuthDatabase but does not depend on the prompt code.
 */
using System.Security.Cryptography;
using System.Text;

namespace LandeRia.Storage;
public sealed record CompanyAiPromptReceipt(bool Allowed,bool Replay,string Code,CompanyAiPrompt? Value);
public sealed class CompanyAiPromptAuthority
{
    private readonly AuthDatabase _database; private readonly IAuthSessionAuthority _sessions;
    private readonly SqliteApplicationIdentityMappingStore _mappings;
    private readonly IAiPolicyManagementScopeAuthority _centralScope;
    private readonly Func<DateTime> now;
    public CompanyAiPromptAuthority(AuthDatabase database,IAuthSessionAuthority sessions,SqliteApplicationIdentityMappingStore mappings,IAiPolicyManagementScopeAuthority centralScope,Func<DateTime>? clock=null)
    {_database=database;_sessions=sessions;_mappings=mappings;_centralScope=centralScope;now=clock??(()=>DateTime.UtcNow);}
    public CompanyAiPromptReceipt Save(ReauthorizeRequest actorSession,Guid tenantId,string appId,long expectedVersion,string prompt,string operationId)
    {
        // Write authorization runs before input validation, so an unauthorized caller gets a
        // denial rather than PROMPT_INVALID.
        if(!Authorize(actorSession,tenantId,appId,true,out var actor))return Denied("PROMPT_ADMIN_DENIED");
        prompt=(prompt??"").Trim();
        if(prompt.Length is<1 or>8000||expectedVersion<0||string.IsNullOrWhiteSpace(operationId))return Denied("PROMPT_INVALID");
        // The fingerprint covers the expected version too, so resending the same text against a
        // different expected version under an old operation id counts as a conflict, not a replay.
        string fp=Fingerprint(tenantId,appId,expectedVersion,prompt);
        using var c=_database.Open();using var tx=c.BeginTransaction();
        // A known operation id with a matching fingerprint is a replay: nothing is written, and
        // the currently stored prompt is returned through Read, which reauthorizes on its own
        // connection.
        using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT IntentFingerprint FROM CompanyAiPromptOperations WHERE OperationId=$o";q.Parameters.AddWithValue("$o",operationId);if(q.ExecuteScalar() is string have){tx.Rollback();return have==fp?new(true,true,"PROMPT_REPLAY",Read(actorSession,tenantId,appId).Value):Denied("PROMPT_OPERATION_CONFLICT");}}
        // Version 0 means no row exists yet. For example, stored version 3 with expectedVersion 3
        // gives next = 4, while expectedVersion 2 is rejected.
        long old=CurrentVersion(c,tx,tenantId,appId);if(old!=expectedVersion){tx.Rollback();return Denied("PROMPT_VERSION_CONFLICT");}long next=old+1;
        DateTime at=now();string t=AuthDatabase.ToText(at);
        // The INSERT depends on the table's column order. The UPDATE repeats the version check in
        // its WHERE clause, and anything other than exactly one affected row rolls back as a
        // version conflict.
        using(var w=c.CreateCommand()){w.Transaction=tx;w.CommandText=old==0?"INSERT INTO CompanyAiPrompts VALUES($t,$a,$v,$p,$u,$at)":"UPDATE CompanyAiPrompts SET PromptVersion=$v,PromptText=$p,UpdatedByUserId=$u,UpdatedAtUtc=$at WHERE TenantId=$t AND AppId=$a AND PromptVersion=$e";Add(w,tenantId,appId);w.Parameters.AddWithValue("$v",next);w.Parameters.AddWithValue("$p",prompt);w.Parameters.AddWithValue("$u",actor.Id);w.Parameters.AddWithValue("$at",t);w.Parameters.AddWithValue("$e",expectedVersion);if(w.ExecuteNonQuery()!=1){tx.Rollback();return Denied("PROMPT_VERSION_CONFLICT");}}
        // The operation row and the audit row commit atomically with the prompt change, so later
        // replays are detected only for saves that actually took effect.
        using(var r=c.CreateCommand()){r.Transaction=tx;r.CommandText="INSERT INTO CompanyAiPromptOperations VALUES($o,$f,$t,$a,$v,$at); INSERT INTO CompanyAiPromptAudit VALUES($o,$u,$t,$a,$old,$v,$f,$at)";r.Parameters.AddWithValue("$o",operationId);r.Parameters.AddWithValue("$f",fp);Add(r,tenantId,appId);r.Parameters.AddWithValue("$v",next);r.Parameters.AddWithValue("$old",old);r.Parameters.AddWithValue("$u",actor.Id);r.Parameters.AddWithValue("$at",t);r.ExecuteNonQuery();}
        tx.Commit();return new(true,false,"PROMPT_SAVED",new(tenantId,appId,next,prompt,actor.Id,at));
    }
    /// <summary>
    /// A missing row is still an allowed result, coded PROMPT_MISSING with a null value.
    /// </summary>
    public CompanyAiPromptReceipt Read(ReauthorizeRequest actorSession,Guid tenantId,string appId)
    {if(!Authorize(actorSession,tenantId,appId,false,out _))return Denied("PROMPT_READ_DENIED");using var c=_database.Open();using var q=c.CreateCommand();q.CommandText="SELECT PromptVersion,PromptText,UpdatedByUserId,UpdatedAtUtc FROM CompanyAiPrompts WHERE TenantId=$t AND AppId=$a";Add(q,tenantId,appId);using var r=q.ExecuteReader();return r.Read()?new(true,false,"PROMPT_READ",new(tenantId,appId,r.GetInt64(0),r.GetString(1),r.GetInt32(2),AuthDatabase.ParseTime(r.GetString(3)))):new(true,false,"PROMPT_MISSING",null);}
    /// <summary>
    /// Checks go from cheap to costly: arguments, then session reauthorization, where any exception
    /// counts as a denial. The returned user must match the requested id, and writes also need
    /// Admin. On any failure, user stays null.
    /// </summary>
    private bool Authorize(ReauthorizeRequest request,Guid tenantId,string appId,bool admin,out StoredUser user)
    {user=null!;if(tenantId==Guid.Empty||string.IsNullOrWhiteSpace(appId)||request.ExpectedAppId!=appId)return false;ReauthorizeResult result;try{result=_sessions.Reauthorize(request);}catch{return false;}if(!result.Allowed||result.User is null||result.User.Id!=request.UserId||(admin&&result.User.Role!=UserRole.Admin))return false;
        // Tenant membership is required for every access, while the central scope check applies
        // only to writes.
        if(!_mappings.IsActiveUserInTenant(appId,tenantId,result.User.Id))return false;if(admin&&!_centralScope.Allows(request,tenantId,result.User.Id))return false;user=result.User;return true;}
    /// <summary>
    /// A missing row yields 0, which Save treats as the "insert" case.
    /// </summary>
    private static long CurrentVersion(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction tx,Guid tenant,string app){using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT PromptVersion FROM CompanyAiPrompts WHERE TenantId=$t AND AppId=$a";Add(c,tenant,app);return c.ExecuteScalar() is long v?v:0;}
    /// <summary>
    /// The tenant is written as 32 hex digits without hyphens, the same format used in the
    /// fingerprint.
    /// </summary>
    private static void Add(Microsoft.Data.Sqlite.SqliteCommand c,Guid tenant,string app){c.Parameters.AddWithValue("$t",tenant.ToString("N"));c.Parameters.AddWithValue("$a",app);}
    /// <summary>
    /// This is an uppercase-hex SHA-256 over the pipe-joined tenant, app, version and prompt.
    /// </summary>
    private static string Fingerprint(Guid tenant,string app,long version,string prompt)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{tenant:N}|{app}|{version}|{prompt}")));
    private static CompanyAiPromptReceipt Denied(string code)=>new(false,false,code,null);
}
/// <summary>
/// A failed result always carries Id 0.
/// </summary>
public sealed record InitialAdminProvisionResult(bool Success,int Id,string Message)
{public static InitialAdminProvisionResult Succeeded(int id)=>new(true,id,"");public static InitialAdminProvisionResult Failed(string message)=>new(false,0,message);}
/// <summary>利用者未登録の専用データ初期化時だけ、仮パスワード付きの最初の管理者を追加します。</summary>
public sealed class InitialAdminProvisioner
{
    private readonly AuthDatabase database;
    public InitialAdminProvisioner(AuthDatabase database)=>this.database=database??throw new ArgumentNullException(nameof(database));
    public InitialAdminProvisionResult Provision(string email,string displayName,string temporaryPassword)
    {
        if(!UserIdentityRule.IsValidEmail(email))return InitialAdminProvisionResult.Failed("正しいメールアドレスを入れてください。");
        if(string.IsNullOrWhiteSpace(displayName))return InitialAdminProvisionResult.Failed("表示名を入れてください。");
        // Each returned entry is a rule message, and any message rejects the password, with all
        // messages joined line by line.
        var password=PasswordRule.調べる(temporaryPassword,email,UserRole.Admin);
        if(password.Count>0)return InitialAdminProvisionResult.Failed(string.Join(Environment.NewLine,password));
        // A non-deferred transaction takes the write lock up front, so the empty-table check and
        // the insert cannot interleave with another writer.
        database.Initialize();using var db=database.Open();using var tx=db.BeginTransaction(false);
        // An early return disposes the uncommitted transaction, which rolls it back.
        using(var count=db.CreateCommand()){count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM Users;";if(Convert.ToInt32(count.ExecuteScalar())!=0)return InitialAdminProvisionResult.Failed("利用者が登録済みのため、初期管理者は追加しませんでした。");}
        var (hash,salt)=PasswordHasher.HashPassword(temporaryPassword);using var insert=db.CreateCommand();
        // The new admin is enabled, has zero failed attempts and must change the temporary
        // password. last_insert_rowid in the same batch returns the new row's id.
        insert.Transaction=tx;insert.CommandText="""
INSERT INTO Users (UserName, DisplayName, Role, PasswordHash, PasswordSalt,
                   IsEnabled, FailedAttempts, CreatedAt, MustChangePassword)
VALUES ($name, $display, 'Admin', $hash, $salt, 1, 0, $created, 1);
SELECT last_insert_rowid();
""";
        insert.Parameters.AddWithValue("$name",UserIdentityRule.NormalizeEmail(email));insert.Parameters.AddWithValue("$display",displayName.Trim());insert.Parameters.AddWithValue("$hash",hash);insert.Parameters.AddWithValue("$salt",salt);insert.Parameters.AddWithValue("$created",AuthDatabase.ToText(database.Clock()));
        var id=Convert.ToInt32(insert.ExecuteScalar());tx.Commit();return InitialAdminProvisionResult.Succeeded(id);
    }
}
