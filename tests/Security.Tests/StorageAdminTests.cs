/*
 * Exercises the server-side administration stores over SQLite databases from the test base:
 * provisioning of the first admin and of employees, the registration mail outbox, AI access
 * policies, the company AI prompt, the sign-in policy, and delete with archive followed by
 * restore. Most cases share one pattern: a write carries an operation id and an expected version.
 * A retry with the same intent replays the first answer, the same operation with another intent
 * conflicts, and a stale version is refused. Handoff sessions, tenant identity mappings and a
 * stubbed central scope decide who may change what. The test clock is settable, so expiry
 * boundaries are checked at the exact instant.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LandeRia;
using LandeRia.Storage;

namespace Security.Tests;

/// <summary>S6–S11: provisioning, the registration mail outbox, AI policy and prompt, sign-in policy, delete and restore.</summary>
public sealed class StorageAdminTests : StorageTestBase
{
    /// <summary>
    /// Shared by the provisioning authority and every admin session built here. A session with any
    /// other generation is denied.
    /// </summary>
    private const string Generation = "gen-1";

    /// <summary>
    /// Wires the real SQLite authority and repository by default. A test can swap in an authority
    /// that throws or a generator that returns a fixed value.
    /// </summary>
    private ProvisionUserService Provisioner(AuthDatabase db, IProvisionUserAuthority? authority = null, ITemporaryCredentialGenerator? generator = null)
        => new(authority ?? new SqliteProvisionUserAuthority(db, Generation), new SqliteProvisionUserAtomicRepository(db),
            generator ?? new CryptographicTemporaryCredentialGenerator(), Clock.Get);

    /// <summary>
    /// The session expires one hour after the test clock's now. A session that expires exactly at
    /// now is denied (see the S6 authority case).
    /// </summary>
    private ProvisionAdminSession Session(int adminId) => new(adminId, Generation, Clock.Now.AddHours(1));

    /// <summary>
    /// Makes the first admin. This succeeds only on an empty database, which NewDb supplies.
    /// </summary>
    private (AuthDatabase Db, int Admin) AdminDb()
    {
        var db = NewDb();
        var first = new InitialAdminProvisioner(db).Provision("boss@example.com", "Boss", Pw);
        Assert.True(first.Success, first.Message);
        return (db, first.Id);
    }

    /// <summary>An admin and a provisioned employee, both mapped to the AI-mail app in one tenant.</summary>
    private sealed record Org(AuthDatabase Db, int Admin, int Staff, Guid Tenant, SqliteAuthSessionAuthority Sessions, SqliteApplicationIdentityMappingStore Mappings);

    /// <summary>
    /// The staff mapping comes from provisioning. The admin's mapping is inserted directly and must
    /// be committed inside the transaction, or later tenant checks see no admin in the tenant.
    /// </summary>
    private Org NewOrg()
    {
        var (db, admin) = AdminDb();
        var tenant = Guid.NewGuid();
        var staff = Provisioner(db).Provision(new(Session(admin), "op-staff", "staff@example.com", "Staff", UserRole.User, new(App, tenant, 1)));
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {   // the admin's own mapping, as the central server's identity provisioning would leave it
            Assert.True(SqliteApplicationIdentityMappingStore.InsertUserMapping(c, tx, "op-admin-map", "fp", App, tenant, admin, Guid.NewGuid(), 1, Clock.Now));
            tx.Commit();
        }
        return new(db, admin, staff.UserId!.Value, tenant, new SqliteAuthSessionAuthority(db, Clock.Get), new SqliteApplicationIdentityMappingStore(db));
    }

    /// <summary>
    /// Stands in for the central scope decision with a fixed answer, so tests can turn the scope
    /// off independently of sessions and mappings.
    /// </summary>
    private sealed class Scope(bool allows) : IAiPolicyManagementScopeAuthority
    { public bool Allows(ReauthorizeRequest actorSession, Guid tenantId, int targetUserId) => allows; }

    /// <summary>
    /// Makes reauthorization throw the unavailable exception. Provisioning reports this as
    /// AuthorityUnavailable and passes on the exception's message as the reason.
    /// </summary>
    private sealed class ThrowingAuthority : IProvisionUserAuthority
    { public ProvisionUserAuthorityReceipt Reauthorize(ProvisionAdminSession session) => throw new ProvisionAuthorityUnavailableException("authority-down"); }

    /// <summary>
    /// Returns the same value on every call and counts the calls, so the test can see how often the
    /// service retries a rejected temporary password.
    /// </summary>
    private sealed class FixedGenerator(string value) : ITemporaryCredentialGenerator
    { public int Calls; public string Generate() { Calls++; return value; } }

    [Fact]
    public void S6_TheFirstAdminThenAnEmployeeWithGrantsMappingQueuedMailAndAUsableTemporaryPassword()
    {
        var db = NewDb();
        // The mixed-case email is stored lowercased, and the first admin must change the password.
        var first = new InitialAdminProvisioner(db).Provision("Boss@Example.com", "Boss", Pw);
        // Refused because an admin already exists.
        Assert.False(new InitialAdminProvisioner(db).Provision("boss2@example.com", "Boss 2", Pw).Success); // only on an empty database
        var boss = new UserRepository(db).FindById(first.Id)!;
        Assert.Equal(("boss@example.com", UserRole.Admin, true), (boss.UserName, boss.Role, boss.MustChangePassword));
        var tenant = Guid.NewGuid();
        // The email and display name come in padded and mixed-case. They are stored trimmed, with
        // the email lowercased.
        var r = Provisioner(db).Provision(new(Session(first.Id), "op-1", " Staff@Example.com", " Staff One ", UserRole.User, new(App, tenant, 1)));
        Assert.Equal((ProvisionUserStatus.Created, "staff@example.com"), (r.Status, r.Email));
        // The generated temporary password is 16 characters and breaks no rule (the check returns
        // an empty list).
        Assert.Equal(16, r.TemporaryPassword!.Length);
        Assert.Empty(PasswordRule.調べる(r.TemporaryPassword, r.Email!, UserRole.User));
        var id = r.UserId!.Value;
        var staff = new UserRepository(db).FindById(id)!;
        Assert.Equal(("Staff One", true), (staff.DisplayName, staff.MustChangePassword));
        // The new employee gets three allowed app permissions.
        Assert.Equal(3, Scalar(db, $"SELECT COUNT(*) FROM AppPermissions WHERE UserId={id} AND Allowed=1"));
        Assert.True(new SqliteApplicationIdentityMappingStore(db).IsActiveUserInTenant(App, tenant, id));
        Assert.Equal(1, Scalar(db, $"SELECT COUNT(*) FROM ApplicationUserIdentityMappings WHERE CommonUserId={id} AND TypedUserId='{r.TypedUserId:D}'"));
        // Provisioning queues one registration mail in Pending state, keyed by the returned
        // notification id.
        Assert.Equal(1, Scalar(db, $"SELECT COUNT(*) FROM UserRegistrationNotificationOutbox WHERE NotificationId='{r.NotificationId:D}' AND State='Pending'"));
        // The temporary password signs in at once.
        Assert.Equal(LoginResult.Success, new StoredLoginService(db, null, Cache()).Login("staff@example.com", r.TemporaryPassword).PublicResult);
    }

    [Fact]
    public void S6_ARetryReplaysWithoutThePasswordAndAReusedOperationOrIdentityConflicts()
    {
        var (db, admin) = AdminDb();
        var service = Provisioner(db);
        var tenant = Guid.NewGuid();
        ProvisionUserResult Run(string op, string email, string name) =>
            service.Provision(new(Session(admin), op, email, name, UserRole.User, new(App, tenant, 1)));
        var created = Run("op-1", "staff@example.com", "Staff");
        // The same operation with an email and name that normalize to the first request's values
        // is the same intent. It replays the stored ids and never returns the password again.
        var replay = Run("op-1", " STAFF@example.com", "staff"); // the same intent after normalizing
        Assert.Equal(ProvisionUserStatus.Replayed, replay.Status);
        Assert.Null(replay.TemporaryPassword);
        Assert.Equal((created.UserId, created.TypedUserId, created.NotificationId), (replay.UserId, replay.TypedUserId, replay.NotificationId));
        // The same operation id with a different name conflicts, and no user id comes back.
        var reused = Run("op-1", "staff@example.com", "Other Name");
        Assert.Equal((ProvisionUserStatus.Conflict, "operation-intent-mismatch", (int?)null), (reused.Status, reused.Reason, reused.UserId));
        // A new operation for an email that already exists is refused, as is a display name that
        // differs from an existing one only in case.
        Assert.Equal("duplicate-identity-or-display", Run("op-2", "Staff@Example.com", "New Name").Reason);
        Assert.Equal("duplicate-identity-or-display", Run("op-3", "new@example.com", "STAFF").Reason);
        // Only the admin and one employee exist: no replay or refusal added a row, a mail or a
        // mapping.
        Assert.Equal(2, Scalar(db, "SELECT COUNT(*) FROM Users"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM UserRegistrationNotificationOutbox"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM ApplicationUserIdentityMappings"));
    }

    [Fact]
    public void S6_ProvisioningNeedsAFreshUnlockedAdminAuthorityAndAValidRequest()
    {
        var (db, admin) = AdminDb();
        var users = new UserRepository(db);
        var employee = AddUser(db, "user@example.com");
        ProvisionUserResult Run(ProvisionAdminSession session, string email = "staff@example.com", ApplicationIdentityProvisioning? identity = null, ProvisionUserService? service = null)
            => (service ?? Provisioner(db)).Provision(new(session, "op-" + Guid.NewGuid(), email, "Staff", UserRole.User, identity));
        // A generation mismatch, expiry at exactly now, a non-admin actor, and a locked admin are
        // each denied.
        Assert.Equal(ProvisionUserStatus.Denied, Run(Session(admin) with { Generation = "gen-0" }).Status);
        Assert.Equal(ProvisionUserStatus.Denied, Run(Session(admin) with { ExpiresAtUtc = Clock.Now }).Status);
        Assert.Equal(ProvisionUserStatus.Denied, Run(Session(employee)).Status);
        // Five failures with a lock until one minute later puts the admin into lockout.
        users.SetFailure(admin, 5, Clock.Now.AddMinutes(1));
        Assert.Equal(ProvisionUserStatus.Denied, Run(Session(admin)).Status);
        users.Unlock(admin);
        var down = Run(Session(admin), service: Provisioner(db, new ThrowingAuthority()));
        Assert.Equal((ProvisionUserStatus.AuthorityUnavailable, "authority-down"), (down.Status, down.Reason));
        Assert.Equal("invalid-request", Run(Session(admin), "not-an-email").Reason);
        // An empty tenant GUID makes the identity request invalid.
        Assert.Equal("invalid-application-identity", Run(Session(admin), identity: new(App, Guid.Empty, 1)).Reason);
        var weak = new FixedGenerator("weakpassword");
        // The generator always returns a weak password. The service asks 11 times, then gives up
        // with weak-temporary-secret.
        Assert.Equal("weak-temporary-secret", Run(Session(admin), service: Provisioner(db, generator: weak)).Reason);
        Assert.Equal(11, weak.Calls);
        // None of the refused attempts created a user; only the admin and the user added directly
        // exist.
        Assert.Equal(2, Scalar(db, "SELECT COUNT(*) FROM Users"));
    }

    // ---- S7 registration mail outbox

    private sealed class FakeProvider(Func<UserRegistrationProviderResult> answer) : IUserRegistrationNotificationProvider
    {
        /// <summary>
        /// Counts a call before checking the token, so a cancelled send still registers as one call
        /// to the provider.
        /// </summary>
        public int Calls;
        public Task<UserRegistrationProviderResult> SendAsync(SmtpSubmissionSettings settings, NetworkCredential credential,
            UserRegistrationNotificationView notification, PromotionArtifactAuthority promotion, CancellationToken cancellationToken)
        { Calls++; cancellationToken.ThrowIfCancellationRequested(); return Task.FromResult(answer()); }
    }

    /// <summary>
    /// Built with null, it hands back null, which the service reports as
    /// SMTP_CREDENTIAL_UNAVAILABLE.
    /// </summary>
    private sealed class FakeResolver(NetworkCredential? credential) : IUserRegistrationNotificationCredentialResolver
    { public NetworkCredential Resolve(string reference) => credential!; }

    /// <summary>
    /// The only outcome treated as a success. Its fingerprint comes back unchanged on a replay.
    /// </summary>
    private static readonly UserRegistrationProviderResult Accepted = new(true, "SMTP_ACCEPTED", "REF", "FP-ACCEPTED");
    /// <summary>
    /// Port 587 with the sender equal to the credential's user name. Port 25, or a login that
    /// differs from the sender, is refused as configuration.
    /// </summary>
    private static readonly SmtpSubmissionSettings Smtp = new("smtp.example.com", 587, true, "boss@example.com", "Boss", "env:SMTP");
    private static readonly NetworkCredential BossCredential = new("boss@example.com", "secret");

    /// <summary>
    /// Writes the file and records its length and SHA-256 hex digest. Appending to the file
    /// afterwards makes the send refuse it as unverified.
    /// </summary>
    private PromotionArtifactAuthority Artifact()
    {
        var path = Path.Combine(Folder, "promotion.zip");
        File.WriteAllBytes(path, "promotion artifact"u8.ToArray());
        return new("QueenEmployeeBetaPromotion_20260830", "1.0.0", new FileInfo(path).Length,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), "build-1", PromotionArtifactAuthority.RequiredManifestSha256, path);
    }

    private (AuthDatabase Db, Guid Notice, string Operation, string Password) Notice()
    {
        var (db, admin) = AdminDb();
        // Provisioning without an application identity still queues the registration mail.
        var r = Provisioner(db).Provision(new(Session(admin), "op-mail", "staff@example.com", "Staff", UserRole.User));
        return (db, r.NotificationId!.Value, "op-mail", r.TemporaryPassword!);
    }

    private UserRegistrationNotificationService Mail(AuthDatabase db, IUserRegistrationNotificationProvider provider, NetworkCredential? credential = null)
        => new(db, provider, new FakeResolver(credential ?? BossCredential), Clock.Get);

    [Fact]
    public void S7_PreviewShowsTheQueuedMailWithoutThePasswordAndTheServersAcceptanceIsRecordedOnce()
    {
        var (db, notice, op, password) = Notice();
        var mail = Mail(db, new FakeProvider(() => Accepted));
        var view = mail.Preview(notice)!;
        Assert.Equal((UserRegistrationNotificationState.Pending, "staff@example.com"), (view.State, view.RecipientEmail));
        // The preview shows the login id but never the temporary password.
        Assert.Contains("ログインID: staff@example.com", view.Body);
        Assert.DoesNotContain(password, view.Body);
        Assert.Equal(notice, mail.PreviewForUser(view.UserId)!.NotificationId);
        Assert.Equal(op, mail.ProvisionOperationId(notice));
        // Only "SMTP_ACCEPTED" under the provisioning operation id counts. Another code or another
        // operation leaves the mail Pending.
        Assert.False(mail.RecordServerAccepted(notice, op, "SMTP_QUEUED"));
        Assert.False(mail.RecordServerAccepted(notice, "op-other", "SMTP_ACCEPTED"));
        Assert.Equal(UserRegistrationNotificationState.Pending, mail.Preview(notice)!.State);
        Assert.True(mail.RecordServerAccepted(notice, op, "SMTP_ACCEPTED"));
        Assert.True(mail.RecordServerAccepted(notice, op, "SMTP_ACCEPTED")); // a repeated report still counts as success
        view = mail.Preview(notice)!;
        // Reports, including the repeated one, record a single attempt and mark the mail Sent.
        Assert.Equal((UserRegistrationNotificationState.Sent, 1), (view.State, view.AttemptCount));
    }

    [Fact]
    public async Task S7_SendAsyncSendsOnceReplaysTheSameOperationAndRefusesAChangedOrSecondOne()
    {
        var (db, notice, _, _) = Notice();
        var provider = new FakeProvider(() => Accepted);
        var mail = Mail(db, provider);
        var artifact = Artifact();
        Assert.True((await mail.SendAsync(notice, "send-1", Smtp, artifact, default)).Accepted);
        var view = mail.Preview(notice)!;
        Assert.Equal((UserRegistrationNotificationState.Sent, 1), (view.State, view.AttemptCount));
        // The same send operation with the same inputs replays the stored result, including the
        // first fingerprint.
        var replay = await mail.SendAsync(notice, "send-1", Smtp, artifact, default);
        Assert.Equal((true, "IDEMPOTENT_REPLAY", "FP-ACCEPTED"), (replay.Accepted, replay.SafeCode, replay.ResultFingerprint));
        // Reusing the send operation with changed settings conflicts. A new operation after the
        // mail is sent is refused.
        Assert.Equal("SEND_OPERATION_CONFLICT", (await mail.SendAsync(notice, "send-1", Smtp with { Host = "smtp2.example.com" }, artifact, default)).SafeCode);
        Assert.Equal("NOTIFICATION_ALREADY_SENT", (await mail.SendAsync(notice, "send-2", Smtp, artifact, default)).SafeCode);
        // The provider ran exactly once across all four calls.
        Assert.Equal(1, provider.Calls);
    }

    [Fact]
    public async Task S7_SendAsyncRefusesBadInputsRecordsFailuresAndLeavesACancelledSendInProgress()
    {
        var (db, notice, _, _) = Notice();
        var broken = new FakeProvider(() => throw new InvalidOperationException("smtp down"));
        var mail = Mail(db, broken);
        var artifact = Artifact();
        // The port is checked before the artifact, the credential or the provider.
        Assert.Equal("SMTP_CONFIGURATION_INVALID", (await mail.SendAsync(notice, "s", Smtp with { Port = 25 }, artifact, default)).SafeCode);
        File.AppendAllText(artifact.ArtifactPath, "!"); // the artifact changed after it was hashed
        Assert.Equal("PROMOTION_ARTIFACT_UNVERIFIED", (await mail.SendAsync(notice, "s", Smtp, artifact, default)).SafeCode);
        artifact = Artifact();
        Assert.Equal("SMTP_CREDENTIAL_UNAVAILABLE", (await new UserRegistrationNotificationService(db, broken, new FakeResolver(null), Clock.Get)
            .SendAsync(notice, "s", Smtp, artifact, default)).SafeCode);
        Assert.Equal("NOTIFICATION_NOT_FOUND", (await mail.SendAsync(Guid.NewGuid(), "s", Smtp, artifact, default)).SafeCode);
        // None of these refusals reached the provider or changed the state, which is still
        // Pending.
        Assert.Equal((0, UserRegistrationNotificationState.Pending), (broken.Calls, mail.Preview(notice)!.State));
        // A provider that throws marks the mail Failed and counts the attempt.
        Assert.Equal("PROVIDER_UNAVAILABLE", (await mail.SendAsync(notice, "send-1", Smtp, artifact, default)).SafeCode);
        Assert.Equal((UserRegistrationNotificationState.Failed, 1), (mail.Preview(notice)!.State, mail.Preview(notice)!.AttemptCount));
        // The real SMTP provider refuses a login that is not the sender before it connects; a failed mail may be tried again.
        var smtp = Mail(db, new SmtpUserRegistrationNotificationProvider(), new NetworkCredential("other@example.com", "secret"));
        // The rejected login still counts as a second attempt, and a Failed mail may be sent
        // again.
        Assert.Equal("SMTP_CONFIGURATION_INVALID", (await smtp.SendAsync(notice, "send-2", Smtp, artifact, default)).SafeCode);
        Assert.Equal((UserRegistrationNotificationState.Failed, 2), (mail.Preview(notice)!.State, mail.Preview(notice)!.AttemptCount));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var working = Mail(db, new FakeProvider(() => Accepted));
        // The token is already cancelled, so the provider throws after being called. The outcome
        // is unknown, and the mail stays Sending.
        Assert.Equal("SEND_OUTCOME_UNKNOWN", (await working.SendAsync(notice, "send-3", Smtp, artifact, cancelled.Token)).SafeCode);
        Assert.Equal(UserRegistrationNotificationState.Sending, mail.Preview(notice)!.State);
        // While a mail is Sending, any new send operation is refused.
        Assert.Equal("NOTIFICATION_SEND_IN_PROGRESS", (await working.SendAsync(notice, "send-4", Smtp, artifact, default)).SafeCode);
    }

    // ---- S8 AI access policy

    [Fact]
    public void S8_PolicyVersionsReplayRevocationAndExpiryDecideAiUse()
    {
        var db = NewDb();
        var actor = AddUser(db, "boss@example.com");
        var user = AddUser(db, "ann@example.com");
        var store = new SqliteAiAccessPolicyStore(db, Clock.Get);
        var tenant = Guid.NewGuid().ToString("N");
        var until = Clock.Now.AddDays(1);
        // The default feature list repeats Feature. It is stored once, as the single-feature
        // assertion shows.
        bool Set(long expected, string op, string fp, bool enabled = true, string[]? features = null, DateTime? validUntil = null) =>
            store.Set(tenant, actor, user, App, expected, enabled, validUntil ?? until, "auth-1", features ?? [Feature, Feature], op, fp);
        string Code() => store.GetEffective(tenant, user, App, Feature).Code;
        Assert.Equal("AI_POLICY_MISSING", Code());
        // A feature not accepted here, and a validUntil without UTC kind, are both refused before
        // any version is written.
        Assert.False(Set(0, "op-0", "fp-0", features: ["Ai.Other"]));
        Assert.False(Set(0, "op-0", "fp-0", validUntil: DateTime.SpecifyKind(until, DateTimeKind.Unspecified)));
        Assert.True(Set(0, "op-1", "fp-1"));
        Assert.Equal(("AI_ALLOWED", 1L), (Code(), store.GetEffective(tenant, user, App, Feature).PolicyVersion));
        Assert.Single(store.Get(tenant, user, App)!.Features);
        Assert.Equal("AI_FEATURE_DENIED", store.GetEffective(tenant, user, App, "Ai.Other").Code);
        // Expected 0 after version 1 exists is stale. The same operation and fingerprint replay
        // true, and the same operation with another fingerprint is refused.
        Assert.False(Set(0, "op-2", "fp-2")); // stale version
        Assert.True(Set(0, "op-1", "fp-1")); // a retry gets its first answer
        Assert.False(Set(0, "op-1", "fp-other")); // the operation reused for another intent
        Assert.Equal(1, store.Get(tenant, user, App)!.Version);
        // A revoke must name the current version. After the successful revoke, the version is 2.
        Assert.False(store.Revoke(tenant, actor, user, App, 2, "op-3", "fp-3"));
        Assert.True(store.Revoke(tenant, actor, user, App, 1, "op-3", "fp-3"));
        Assert.Equal("AI_REVOKED", Code());
        // Disabling and enabling each move the version on: 2 → 3 → 4.
        Assert.True(Set(2, "op-4", "fp-4", enabled: false));
        Assert.Equal("AI_POLICY_DISABLED", Code());
        Assert.True(Set(3, "op-5", "fp-5"));
        Assert.Equal("AI_ALLOWED", Code());
        // At exactly validUntil the policy counts as expired.
        Clock.Now = until;
        Assert.Equal("AI_EXPIRED", Code());
        // Four rows, one for each change that took effect (set, revoke, disable, enable). Replays
        // and refusals leave no audit row.
        Assert.Equal(4, Scalar(db, "SELECT COUNT(*) FROM AiAccessPolicyAudit"));
    }

    [Fact]
    public void S8_AnAdminManagesAStaffPolicyOnlyWithAValidHandoffForPeopleOfTheirTenantAndScope()
    {
        var o = NewOrg();
        var outsider = AddUser(o.Db, "outsider@example.com"); // no mapping in the tenant
        var store = new SqliteAiAccessPolicyStore(o.Db, Clock.Get);
        AiAccessPolicyAdministrationService Service(bool scope = true) => new(store, o.Sessions, o.Mappings, new Scope(scope));
        var admin = Handoff(o.Sessions, o.Admin);
        bool Set(ReauthorizeRequest actor, string op, long expected = 0, bool scope = true, int? target = null) =>
            Service(scope).Set(actor, o.Tenant, target ?? o.Staff, expected, true, Clock.Now.AddDays(30), "auth-1", [Feature], op, "fp-" + op);
        string Code() => store.GetEffective(o.Tenant.ToString("N"), o.Staff, App, Feature).Code;
        // Each refusal has one cause: scope off, a target without a mapping in the tenant, or a
        // non-admin actor.
        Assert.False(Set(admin, "op-1", scope: false));
        Assert.False(Set(admin, "op-2", target: outsider));
        Assert.False(Set(Handoff(o.Sessions, o.Staff), "op-3")); // not an admin
        Assert.Equal("AI_POLICY_MISSING", Code());
        Assert.True(Set(admin, "op-4"));
        Assert.Equal("AI_ALLOWED", Code());
        o.Sessions.Revoke(admin.Handle);
        // The revoked handle can no longer act. A new handoff for the same admin can.
        Assert.False(Service().Revoke(admin, o.Tenant, o.Staff, 1, "op-5", "fp-5"));
        Assert.True(Service().Revoke(Handoff(o.Sessions, o.Admin), o.Tenant, o.Staff, 1, "op-6", "fp-6"));
        Assert.Equal("AI_REVOKED", Code());
        Scalar(o.Db, $"UPDATE ApplicationUserIdentityMappings SET IsActive=0 WHERE CommonUserId={o.Admin}"); // the admin left the tenant
        // With the admin's mapping inactive, even a correct expected version (2) is refused, and
        // the policy stays revoked.
        Assert.False(Set(Handoff(o.Sessions, o.Admin), "op-7", expected: 2));
        Assert.Equal("AI_REVOKED", Code());
    }

    // ---- S9 company AI prompt

    [Fact]
    public void S9_AdminsSaveTheCompanyPromptByVersionAndMappedStaffReadIt()
    {
        var o = NewOrg();
        CompanyAiPromptAuthority Prompts(bool scope = true) => new(o.Db, o.Sessions, o.Mappings, new Scope(scope), Clock.Get);
        var admin = Handoff(o.Sessions, o.Admin);
        var staff = Handoff(o.Sessions, o.Staff);
        Assert.Equal("PROMPT_MISSING", Prompts().Read(staff, o.Tenant, App).Code);
        // The staff member may read the prompt but not save it. The admin may not save it with the
        // scope off.
        Assert.Equal("PROMPT_ADMIN_DENIED", Prompts().Save(staff, o.Tenant, App, 0, "x", "op-0").Code);
        Assert.Equal("PROMPT_ADMIN_DENIED", Prompts(scope: false).Save(admin, o.Tenant, App, 0, "x", "op-0").Code);
        Assert.Equal("PROMPT_ADMIN_DENIED", Prompts().Save(admin, o.Tenant, BrilevioAppIds.ProgressBoard, 0, "x", "op-0").Code); // handoff for another app
        // Text that is only whitespace is invalid.
        Assert.Equal("PROMPT_INVALID", Prompts().Save(admin, o.Tenant, App, 0, "   ", "op-0").Code);
        // The saved text is trimmed and gets version 1.
        var saved = Prompts().Save(admin, o.Tenant, App, 0, "  丁寧に答える  ", "op-1");
        Assert.Equal(("PROMPT_SAVED", 1L, "丁寧に答える"), (saved.Code, saved.Value!.Version, saved.Value.Text));
        // The retry sends the trimmed text under the same operation and is a replay, not a second
        // version.
        var replay = Prompts().Save(admin, o.Tenant, App, 0, "丁寧に答える", "op-1");
        Assert.Equal((true, "PROMPT_REPLAY", 1L), (replay.Replay, replay.Code, replay.Value!.Version));
        // The same operation with new text conflicts. A new operation with the stale expected
        // version 0 is refused.
        Assert.Equal("PROMPT_OPERATION_CONFLICT", Prompts().Save(admin, o.Tenant, App, 0, "別の指示", "op-1").Code);
        Assert.Equal("PROMPT_VERSION_CONFLICT", Prompts().Save(admin, o.Tenant, App, 0, "別の指示", "op-2").Code);
        // Expected version 1 matches, so version 2 is written.
        Assert.Equal(2L, Prompts().Save(admin, o.Tenant, App, 1, "別の指示", "op-3").Value!.Version);
        var read = Prompts(scope: false).Read(staff, o.Tenant, App); // reading needs no central scope
        Assert.Equal(("PROMPT_READ", "別の指示", o.Admin), (read.Code, read.Value!.Text, read.Value.UpdatedByUserId));
        // Reading in a tenant the staff member has no mapping in is denied.
        Assert.Equal("PROMPT_READ_DENIED", Prompts().Read(staff, Guid.NewGuid(), App).Code);
    }

    // ---- S10 sign-in policy administration

    [Fact]
    public void S10_SignInPolicySavesByVersionReplaysARetryAndRefusesConflictsAndBadInput()
    {
        var policies = new AuthenticationPolicyAdministration(NewDb());
        var context = new AuthenticationPolicyAdminContext(Guid.NewGuid().ToString("D"), 1, IsTenantAdmin: true, SessionValid: true);
        var initial = policies.Read(context);
        // An unsaved tenant reads defaults, with all three versions at 1.
        Assert.Equal((new AuthenticationPolicyVersions(1, 1, 1), new AuthenticationPolicyPayload(false, 5, 30)), (initial.Versions, initial.Payload));
        var payload = new AuthenticationPolicyPayload(true, 3, 15);
        var saved = policies.Save(context, new(1, 1, 1), "op-1", payload);
        // One save moves all three versions together.
        Assert.Equal((AuthenticationPolicySaveStatus.Committed, new AuthenticationPolicyVersions(2, 2, 2)), (saved.Status, saved.Snapshot.Versions));
        Assert.Equal(saved.Snapshot, policies.Read(context));
        // The same operation with the same payload and versions replays the committed snapshot.
        var retry = policies.Save(context, new(1, 1, 1), "op-1", payload);
        Assert.Equal((AuthenticationPolicySaveStatus.Replayed, new AuthenticationPolicyVersions(2, 2, 2)), (retry.Status, retry.Snapshot.Versions));
        Assert.Equal("AUTH_POLICY_OPERATION_CONFLICT", policies.Save(context, new(1, 1, 1), "op-1", payload with { LockoutMinutes = 20 }).SafeReasonCode);
        var stale = policies.Save(context, new(1, 1, 1), "op-2", payload);
        // A stale save is refused but returns the current snapshot, so the caller can see versions
        // 2, 2, 2.
        Assert.Equal(("AUTH_POLICY_VERSION_CONFLICT", new AuthenticationPolicyVersions(2, 2, 2)), (stale.SafeReasonCode, stale.Snapshot.Versions));
        Assert.Equal(AuthenticationPolicySaveStatus.ValidationFailed, policies.Save(context, new(2, 2, 2), "op-3", payload with { MaxFailedAttempts = 0 }).Status);
        Assert.Equal(AuthenticationPolicySaveStatus.Denied, policies.Save(context with { IsTenantAdmin = false }, new(2, 2, 2), "op-3", payload).Status);
        // An invalid session throws instead of returning a status.
        Assert.Throws<UnauthorizedAccessException>(() => policies.Read(context with { SessionValid = false }));
        // The refused attempts under "op-3" did not use up that operation id, so the valid save
        // under it commits version 3.
        Assert.Equal(new AuthenticationPolicyVersions(3, 3, 3), policies.Save(context, new(2, 2, 2), "op-3", payload).Snapshot.Versions);
        // Another tenant still reads its own defaults.
        Assert.Equal(new AuthenticationPolicyVersions(1, 1, 1), policies.Read(context with { TenantId = Guid.NewGuid().ToString("D") }).Versions);
    }

    // ---- S11 delete with archive, then restore

    [Fact]
    public void S11_DeletingOneUserLeavesAnotherUsersPolicyRowsAndRestoreBringsTheUserBack()
    {
        var db = NewDb();
        var ann = AddUser(db, "ann@example.com");
        var bob = AddUser(db, "bob@example.com");
        var store = new SqliteAiAccessPolicyStore(db, Clock.Get);
        var tenant = Guid.NewGuid().ToString("N"); // same tenant and app for both users
        foreach (var u in new[] { ann, bob })
            Assert.True(store.Set(tenant, u, u, App, 0, true, Clock.Now.AddDays(1), "auth-1", [Feature], "op-" + u, "fp"));
        var sessions = new SqliteAuthSessionAuthority(db, Clock.Get);
        Handoff(sessions, ann);
        Handoff(sessions, bob);
        // Saving the profile returns null here. Its title is checked again after restore.
        Assert.Null(new UserProfileRepository(db).Save(new("ann@example.com", null, "女性", null, "主任")));
        // Deletes the user and returns the path of the JSON archive the user's rows were written
        // to.
        var path = LocalUserArchive.DeleteWithArchive(db, ann, "退職", Clock.Now)!;
        Assert.Null(new UserRepository(db).FindById(ann));
        Assert.Equal("AI_POLICY_MISSING", store.GetEffective(tenant, ann, App, Feature).Code);
        Assert.Equal("AI_ALLOWED", store.GetEffective(tenant, bob, App, Feature).Code);
        // Only Bob's rows remain: one feature row, one session and one permission each.
        Assert.Equal((1L, 1L, 1L), (Scalar(db, "SELECT COUNT(*) FROM AiAccessPolicyFeatures"), Scalar(db, "SELECT COUNT(*) FROM AuthSessions"), Scalar(db, "SELECT COUNT(*) FROM AppPermissions")));
        var archived = JsonNode.Parse(File.ReadAllText(path))!["tables"]!;
        // The archive's feature table holds exactly ann's one row.
        Assert.Equal(ann, (int)Assert.Single(archived["AiAccessPolicyFeatures"]!.AsArray())!["CommonUserId"]!);
        // The lookup by user name ignores case.
        Assert.Equal(path, LocalUserArchive.LatestFor(db, "ANN@example.com"));
        // Restore brings back the user, the policy and the profile, and Bob's rows are untouched.
        Assert.True(LocalUserArchive.Restore(db, path));
        Assert.Equal("ann@example.com", new UserRepository(db).FindById(ann)!.UserName);
        Assert.Equal("AI_ALLOWED", store.GetEffective(tenant, ann, App, Feature).Code);
        Assert.Equal("AI_ALLOWED", store.GetEffective(tenant, bob, App, Feature).Code);
        Assert.Equal(2, Scalar(db, "SELECT COUNT(*) FROM AiAccessPolicyFeatures"));
        Assert.Equal("主任", new UserProfileRepository(db).Get("ann@example.com").Title);
        // After restore, no pending archive is listed for ann.
        Assert.Null(LocalUserArchive.LatestFor(db, "ann@example.com"));
        // Builds the archive's file name with the "_戻した" suffix added.
        var restored = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_戻した.json");
        Assert.False(LocalUserArchive.Restore(db, restored)); // the user is present again
    }
}
