/*
 * Sends a user-registration notification stored in an SQLite outbox through a provider, and uses a
 * separate send-operation table to make retries under the same operation id idempotent. SendAsync
 * checks its inputs, reads the outbox snapshot and hashes an intent fingerprint. Claim then moves
 * the row to Sending and records the operation in one transaction. After the provider call,
 * CommitResult writes Sent or Failed to both tables in a second transaction. RecordServerAccepted
 * marks a row Sent from an SMTP acceptance reported by the server, and each method opens its own
 * connection.
 */
namespace LandeRia.Storage;

public sealed class UserRegistrationNotificationService {
    private readonly AuthDatabase database; private readonly IUserRegistrationNotificationProvider provider;
    private readonly IUserRegistrationNotificationCredentialResolver credentials; private readonly Func<DateTime> clock;
    /// <summary>
    /// When no clock is supplied it defaults to DateTime.UtcNow; every stored timestamp still goes
    /// through ToUniversalTime, so an injected local clock also yields UTC text.
    /// </summary>
    public UserRegistrationNotificationService(AuthDatabase database, IUserRegistrationNotificationProvider provider,
        IUserRegistrationNotificationCredentialResolver credentials, Func<DateTime>? clock = null) =>
        (this.database, this.provider, this.credentials, this.clock) = (database, provider, credentials, clock ?? (() => DateTime.UtcNow));
    public UserRegistrationNotificationView? Preview(Guid notificationId) { using var c=database.Open(); return Read(c,null,notificationId); }
    /// <summary>
    /// Non-positive ids return null without opening the database; otherwise the row with the latest
    /// CreatedAt for the user is read.
    /// </summary>
    public UserRegistrationNotificationView? PreviewForUser(int userId) {
        if(userId <= 0) return null; using var c=database.Open();
        using var q=c.CreateCommand();
        q.CommandText="SELECT NotificationId FROM UserRegistrationNotificationOutbox WHERE UserId=$u ORDER BY CreatedAt DESC LIMIT 1";
        q.Parameters.AddWithValue("$u",userId);
        // With no row ExecuteScalar gives null, `as string` keeps it null, TryParse fails and the
        // method returns null.
        return Guid.TryParse(q.ExecuteScalar() as string,out var id)?Read(c,null,id):null;
    }
    /// <summary>
    /// Returns null when no row matches or the stored value is not a string.
    /// </summary>
    public string? ProvisionOperationId(Guid notificationId){
        using var c=database.Open();
        using var q=c.CreateCommand();
        q.CommandText="SELECT ProvisionOperationId FROM UserRegistrationNotificationOutbox WHERE NotificationId=$n";
        q.Parameters.AddWithValue("$n",notificationId.ToString("D"));
        return q.ExecuteScalar() as string;
    }

    /// <summary>
    /// Only the exact code SMTP_ACCEPTED is recorded. The update also requires the stored
    /// ProvisionOperationId to equal operationId and the state to be Pending or Failed.
    /// </summary>
    public bool RecordServerAccepted(Guid notificationId, string operationId, string resultCode) {
        if(notificationId==Guid.Empty || resultCode!="SMTP_ACCEPTED") return false;
        using var c=database.Open(); using var t=c.BeginTransaction(); using var q=c.CreateCommand();
        q.Transaction=t;
        q.CommandText="UPDATE UserRegistrationNotificationOutbox SET State='Sent',AttemptCount=AttemptCount+1,\r\n"
            + "ProviderResultFingerprint=$fingerprint,ProviderReferenceHash=$reference,\r\n"
            + "LastSafeErrorCode='SMTP_ACCEPTED',UpdatedAt=$at\r\n"
            + "WHERE NotificationId=$id AND ProvisionOperationId=$operation AND State IN ('Pending','Failed')";
        // The fingerprint hashes a fixed prefix, the operation id and the code; the reference
        // column holds only a hash of the operation id.
        q.Parameters.AddWithValue("$fingerprint",Hash("brilevio-server-accepted\n"+operationId+"\n"+resultCode));
        q.Parameters.AddWithValue("$reference",Hash(operationId));
        q.Parameters.AddWithValue("$at",AuthDatabase.ToText(clock().ToUniversalTime()));
        q.Parameters.AddWithValue("$id",notificationId.ToString("D"));
        q.Parameters.AddWithValue("$operation",operationId);
        var recorded = q.ExecuteNonQuery()==1;
        t.Commit();
        // When no row was updated, the result is true only if a fresh read finds the row Sent, so
        // repeating the call after success still reports true.
        return recorded ? true : Preview(notificationId) is { State: UserRegistrationNotificationState.Sent };
    }
    public async Task<UserRegistrationProviderResult> SendAsync(Guid notificationId, string sendOperationId,
        SmtpSubmissionSettings settings, PromotionArtifactAuthority promotion, CancellationToken cancellationToken) {
        // Checks run in this order, and the first one that fails decides the code: configuration,
        // promotion artifact, credential, then the snapshot.
        if(notificationId==Guid.Empty||string.IsNullOrWhiteSpace(sendOperationId)||!settings.IsValid) return Safe(false,"SMTP_CONFIGURATION_INVALID","");
        if(promotion is null || !promotion.Verify()) return Safe(false,"PROMOTION_ARTIFACT_UNVERIFIED","");
        var credential = credentials.Resolve(settings.CredentialReference);
        if(credential is null) return Safe(false,"SMTP_CREDENTIAL_UNAVAILABLE","");
        // The snapshot comes from a short-lived connection that is closed before Claim opens its
        // own.
        UserRegistrationNotificationView? snapshot; using (var db=database.Open()) snapshot=Read(db,null,notificationId);
        if(snapshot is null) return Safe(false,"NOTIFICATION_NOT_FOUND","");
        // The intent ties the operation id to the snapshot content, the SMTP target, the sender,
        // the credential reference and every promotion field. Reusing sendOperationId with any of
        // these changed yields SEND_OPERATION_CONFLICT.
        string intent=Hash($"{notificationId:D}\n{snapshot.SnapshotFingerprint}\n{settings.Host}\n{settings.Port}\n{settings.SenderEmail}\n{settings.CredentialReference}\n{promotion.ArtifactId}\n{promotion.Version}\n{promotion.Bytes}\n{promotion.Sha256}\n{promotion.BuildId}\n{promotion.ManifestSha256}");
        // A non-null value is a replay, a conflict or an unclaimable row; in these cases the
        // provider is never called.
        var prior=Claim(snapshot,sendOperationId,intent); if(prior!=null) return prior;
        // On cancellation CommitResult is skipped, so both rows stay Sending and the outcome is
        // reported as unknown. Any other exception is committed as Failed, which Claim accepts
        // again on a later retry.
        UserRegistrationProviderResult result; try { result=await provider.SendAsync(settings,credential,snapshot,promotion,cancellationToken); }
        catch(OperationCanceledException) { return Safe(false,"SEND_OUTCOME_UNKNOWN",""); }
        catch { result=Safe(false,"PROVIDER_UNAVAILABLE",""); }
        return CommitResult(snapshot,sendOperationId,intent,result);
    }
    /// <summary>
    /// Returns null only after the claim commits. An existing operation row with the same intent
    /// replays its stored state, so a claim still in Sending replays as not accepted.
    /// </summary>
    private UserRegistrationProviderResult? Claim(UserRegistrationNotificationView snapshot,string operationId,string intent){
        using var c=database.Open(); using var t=c.BeginTransaction();
        using var q=c.CreateCommand(); q.Transaction=t; q.CommandText="SELECT IntentFingerprint,ResultState,ProviderResultFingerprint FROM UserRegistrationNotificationSendOperations WHERE SendOperationId=$o"; q.Parameters.AddWithValue("$o",operationId);
        using(var r=q.ExecuteReader()) if(r.Read()) return string.Equals(r.GetString(0),intent,StringComparison.Ordinal)?new UserRegistrationProviderResult(r.GetString(1)=="Sent","IDEMPOTENT_REPLAY","",r.GetString(2)):Safe(false,"SEND_OPERATION_CONFLICT","");
        var now=clock().ToUniversalTime();
        // The SnapshotFingerprint condition means a row whose content changed since the snapshot
        // was read cannot be claimed.
        using(var u=c.CreateCommand()){u.Transaction=t;u.CommandText="UPDATE UserRegistrationNotificationOutbox SET State='Sending',UpdatedAt=$at WHERE NotificationId=$n AND SnapshotFingerprint=$f AND State IN ('Pending','Failed')";u.Parameters.AddWithValue("$at",AuthDatabase.ToText(now));u.Parameters.AddWithValue("$n",snapshot.NotificationId.ToString("D"));u.Parameters.AddWithValue("$f",snapshot.SnapshotFingerprint);
            // After the rollback, a separate read tells Sent apart from every other outcome
            // (Sending, a changed fingerprint or a missing row), and all of those report
            // SEND_IN_PROGRESS.
            if(u.ExecuteNonQuery()!=1){t.Rollback();var current=Preview(snapshot.NotificationId);return Safe(false,current?.State==UserRegistrationNotificationState.Sent?"NOTIFICATION_ALREADY_SENT":"NOTIFICATION_SEND_IN_PROGRESS","");}}
        using(var i=c.CreateCommand()){i.Transaction=t;i.CommandText="INSERT INTO UserRegistrationNotificationSendOperations VALUES($o,$n,$i,'Sending',$f,$at)";i.Parameters.AddWithValue("$o",operationId);i.Parameters.AddWithValue("$n",snapshot.NotificationId.ToString("D"));i.Parameters.AddWithValue("$i",intent);
            // The new operation row starts with the fingerprint of Safe(false,"SEND_CLAIMED","").
            i.Parameters.AddWithValue("$f",Safe(false,"SEND_CLAIMED","").ResultFingerprint);i.Parameters.AddWithValue("$at",AuthDatabase.ToText(now));
            // If the insert fails, the rollback also undoes the Sending update. The operation row
            // is then looked up again outside the transaction: it is replayed, or the call reports
            // a conflict if it is absent.
            try{i.ExecuteNonQuery();t.Commit();return null;}catch(Microsoft.Data.Sqlite.SqliteException){t.Rollback();return ReadSendOperation(operationId,intent) ?? Safe(false,"SEND_OPERATION_CONFLICT","");}}
    }
    /// <summary>
    /// If the operation row has already left Sending, the given result is returned with the stored
    /// acceptance and fingerprint, and neither table is written. Otherwise both tables change in
    /// one transaction, so they commit together or not at all.
    /// </summary>
    private UserRegistrationProviderResult CommitResult(UserRegistrationNotificationView snapshot,string operationId,string intent,UserRegistrationProviderResult result){
        using var c=database.Open(); using var t=c.BeginTransaction();
        using(var q=c.CreateCommand()){q.Transaction=t;q.CommandText="SELECT IntentFingerprint,ResultState,ProviderResultFingerprint FROM UserRegistrationNotificationSendOperations WHERE SendOperationId=$o";q.Parameters.AddWithValue("$o",operationId);
            // A missing operation row does not stop the method; it goes on to the outbox update.
            using(var r=q.ExecuteReader()) if(r.Read()){ if(!string.Equals(r.GetString(0),intent,StringComparison.Ordinal))return Safe(false,"SEND_OPERATION_CONFLICT",""); if(r.GetString(1)!="Sending")return result with{Accepted=r.GetString(1)=="Sent",ResultFingerprint=r.GetString(2)};}}
        var now=clock().ToUniversalTime();
        // AttemptCount is incremented only here and in RecordServerAccepted, and only when the row
        // is still Sending with the same snapshot fingerprint.
        using(var o=c.CreateCommand()){o.Transaction=t;o.CommandText="UPDATE UserRegistrationNotificationOutbox SET State=$s,AttemptCount=AttemptCount+1,ProviderResultFingerprint=$f,ProviderReferenceHash=$r,LastSafeErrorCode=$e,UpdatedAt=$at WHERE NotificationId=$n AND SnapshotFingerprint=$snapshot AND State='Sending'";
            o.Parameters.AddWithValue("$s",result.Accepted?"Sent":"Failed");o.Parameters.AddWithValue("$f",result.ResultFingerprint);o.Parameters.AddWithValue("$r",result.ProviderReferenceHash);o.Parameters.AddWithValue("$e",result.SafeCode);o.Parameters.AddWithValue("$at",AuthDatabase.ToText(now));o.Parameters.AddWithValue("$n",snapshot.NotificationId.ToString("D"));o.Parameters.AddWithValue("$snapshot",snapshot.SnapshotFingerprint);
            if(o.ExecuteNonQuery()!=1){t.Rollback();return Safe(false,"NOTIFICATION_ALREADY_SENT_OR_CHANGED","");} }
        using(var o=c.CreateCommand()){o.Transaction=t;o.CommandText="UPDATE UserRegistrationNotificationSendOperations SET ResultState=$s,ProviderResultFingerprint=$f,At=$at WHERE SendOperationId=$o AND IntentFingerprint=$i AND ResultState='Sending'";
            o.Parameters.AddWithValue("$o",operationId);o.Parameters.AddWithValue("$i",intent);o.Parameters.AddWithValue("$s",result.Accepted?"Sent":"Failed");o.Parameters.AddWithValue("$f",result.ResultFingerprint);o.Parameters.AddWithValue("$at",AuthDatabase.ToText(now));
            if(o.ExecuteNonQuery()!=1){t.Rollback();return Safe(false,"SEND_OPERATION_CONFLICT","");} }
        t.Commit(); return result;
    }
    /// <summary>
    /// Uses the same replay-or-conflict rule as Claim's lookup, on a new connection, and returns
    /// null when no row exists.
    /// </summary>
    private UserRegistrationProviderResult? ReadSendOperation(string operationId,string intent){
        using var c=database.Open();using var q=c.CreateCommand();q.CommandText="SELECT IntentFingerprint,ResultState,ProviderResultFingerprint FROM UserRegistrationNotificationSendOperations WHERE SendOperationId=$o";q.Parameters.AddWithValue("$o",operationId);using var r=q.ExecuteReader();if(!r.Read())return null;return string.Equals(r.GetString(0),intent,StringComparison.Ordinal)?new UserRegistrationProviderResult(r.GetString(1)=="Sent","IDEMPOTENT_REPLAY","",r.GetString(2)):Safe(false,"SEND_OPERATION_CONFLICT","");
    }
    /// <summary>
    /// Each caller passes a null transaction. Enum.Parse throws if the stored state text is not a
    /// member of UserRegistrationNotificationState.
    /// </summary>
    private static UserRegistrationNotificationView? Read(Microsoft.Data.Sqlite.SqliteConnection db,Microsoft.Data.Sqlite.SqliteTransaction? tx,Guid id){
        using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT NotificationId,UserId,RecipientEmail,Subject,Body,SnapshotFingerprint,State,AttemptCount,LastSafeErrorCode,CreatedAt,UpdatedAt FROM UserRegistrationNotificationOutbox WHERE NotificationId=$n";c.Parameters.AddWithValue("$n",id.ToString("D"));using var r=c.ExecuteReader();if(!r.Read())return null;return new UserRegistrationNotificationView(Guid.Parse(r.GetString(0)),r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),Enum.Parse<UserRegistrationNotificationState>(r.GetString(6)),r.GetInt32(7),r.GetString(8),AuthDatabase.ParseTime(r.GetString(9)),AuthDatabase.ParseTime(r.GetString(10)));
    }
    /// <summary>
    /// For example, Safe(false,"SEND_CLAIMED","") hashes the text "False\nSEND_CLAIMED\n", because
    /// the bool formats as True or False.
    /// </summary>
    private static UserRegistrationProviderResult Safe(bool accepted,string code,string reference)=>new(accepted,code,reference,Hash($"{accepted}\n{code}\n{reference}"));
    /// <summary>
    /// Produces 64 uppercase hex characters from the SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
