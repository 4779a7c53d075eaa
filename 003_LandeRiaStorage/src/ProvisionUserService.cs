/*
 * Provisions a user for an admin session. It reauthorizes the session, then trims and validates
 * the request, draws a temporary password that PasswordRule.調べる accepts, and hashes the request
 * into a fingerprint. Everything then goes to the repository in a single Commit call. The clock is
 * read once per call, so the expiry checks, the notification snapshot and the committed record all
 * share that one timestamp. The repository's status decides which fields come back to the caller.
 */
using LandeRia;
using System;
using System.Security.Cryptography;
using System.Text;
namespace LandeRia.Storage;

public sealed class ProvisionUserService
{
    private readonly IProvisionUserAuthority authority;
    private readonly IProvisionUserAtomicRepository repository;
    private readonly ITemporaryCredentialGenerator credentialGenerator;
    private readonly Func<DateTime> clock;
    public ProvisionUserService(
        IProvisionUserAuthority authority,
        IProvisionUserAtomicRepository repository,
        ITemporaryCredentialGenerator credentialGenerator,
        Func<DateTime>? clock = null)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.credentialGenerator = credentialGenerator ?? throw new ArgumentNullException(nameof(credentialGenerator));
        // With no clock injected, UTC wall time is used, and every expiry check compares against
        // it.
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    public ProvisionUserResult Provision(ProvisionUserRequest request)
    {
        var now = clock();
        ProvisionUserAuthorityReceipt receipt;
        // Any failure to reauthorize is reported as AuthorityUnavailable, not Denied; only the known
        // unavailable exception passes its message through, other exceptions expose just their
        // type name.
        try { receipt = authority.Reauthorize(request.Session); }
        catch (ProvisionAuthorityUnavailableException ex) { return new(ProvisionUserStatus.AuthorityUnavailable, Reason: ex.Message); }
        catch (Exception ex) { return new(ProvisionUserStatus.AuthorityUnavailable, Reason: ex.GetType().Name); }
        // A receipt that comes back without throwing can still be refused here, for example when
        // it has expired or belongs to another user.
        if (!IsAuthorized(request.Session, receipt, now))
            return new(ProvisionUserStatus.Denied, Reason: "admin-authority-denied");

        var operationId = (request.OperationId ?? "").Trim();
        var email = UserIdentityRule.NormalizeEmail(request.Email ?? "");
        var displayName = (request.DisplayName ?? "").Trim();
        // Lengths are checked after trimming, so "  ab  " counts as 2. Only User and Admin pass
        // the role check, which also rejects any other value cast into the enum.
        if (operationId.Length is < 1 or > 128 || !UserIdentityRule.IsValidEmail(email)
            || displayName.Length is < 1 or > 200 || request.Role is not (UserRole.User or UserRole.Admin))
            return new(ProvisionUserStatus.Invalid, Reason: "invalid-request");
        var password = credentialGenerator.Generate();
        // A nonzero count from PasswordRule.調べる means the candidate is rejected. The loop allows
        // one initial draw plus at most 10 redraws, which is 11 candidates in all.
        for (var attempt = 0;
            attempt < 10
                && PasswordRule.調べる(password, email, request.Role).Count > 0;
            attempt++)
            password = credentialGenerator.Generate();
        // This repeats the check because the loop can stop at its attempt limit while the last
        // candidate still fails.
        if (PasswordRule.調べる(password, email, request.Role).Count > 0)
            return new(
                ProvisionUserStatus.Invalid,
                Reason: "weak-temporary-secret");
        var applicationIdentity = request.ApplicationIdentity;
        // An application identity is optional. When one is given, it needs a non-blank AppId, a
        // TenantId other than Guid.Empty, and a MappingGeneration of at least 1.
        if (applicationIdentity is not null
            && (string.IsNullOrWhiteSpace(applicationIdentity.AppId)
                || applicationIdentity.TenantId == Guid.Empty
                || applicationIdentity.MappingGeneration <= 0))
            return new(ProvisionUserStatus.Invalid,
                Reason: "invalid-application-identity");
        var applicationIdentityComponent = applicationIdentity is null
            ? "none"
            : $"{applicationIdentity.AppId}\n" +
              $"{applicationIdentity.TenantId:D}\n" +
              $"{applicationIdentity.MappingGeneration}";
        // The fingerprint uses the upper-cased display name, so "Ann" and "ANN" produce the same
        // fingerprint.
        var requestFingerprint = Fingerprint(
            $"{receipt.UserId}\n{email}\n{displayName.ToUpperInvariant()}\n{request.Role}\n" +
            $"{applicationIdentityComponent}");
        var snapshot = UserRegistrationNotificationSnapshot.Create(operationId, email, displayName, now);
        var committed = repository.Commit(new(operationId, requestFingerprint, receipt.UserId, email,
            displayName, request.Role, password, now, applicationIdentity, snapshot));
        // Only Created returns the generated password. Replayed returns null instead, and any
        // other status passes on the repository's reason.
        return committed.Status switch
        {
            ProvisionUserStatus.Created => new(committed.Status, committed.UserId, email, password, "", committed.TypedUserId, committed.NotificationId),
            ProvisionUserStatus.Replayed => new(committed.Status, committed.UserId, email, null, "", committed.TypedUserId, committed.NotificationId),
            _ => new(committed.Status, committed.UserId, email, null, committed.Reason, committed.TypedUserId, committed.NotificationId)
        };
    }

    public bool IsAuthorizedNow(ProvisionAdminSession session)
    {
        // Any exception, including authority unavailability, is reported here as not authorized.
        try { return IsAuthorized(session, authority.Reauthorize(session), clock()); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Both the receipt and the session must be unexpired, and the generation strings must match
    /// exactly under ordinal comparison.
    /// </summary>
    private static bool IsAuthorized(ProvisionAdminSession session, ProvisionUserAuthorityReceipt receipt, DateTime now) =>
        session.UserId > 0
        && receipt.UserId == session.UserId
        && !string.IsNullOrWhiteSpace(session.Generation)
        && string.Equals(receipt.Generation, session.Generation, StringComparison.Ordinal)
        && receipt.IsActive && receipt.CanProvisionUsers && receipt.Role == UserRole.Admin
        && receipt.ExpiresAtUtc > now && session.ExpiresAtUtc > now
        && !string.IsNullOrWhiteSpace(receipt.AuthorityFingerprint);

    /// <summary>
    /// The result is 64 upper-case hex characters, which encode the 32-byte SHA-256 digest of the
    /// UTF-8 text.
    /// </summary>
    private static string Fingerprint(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
