/*
 * Lets a tenant administrator read and change a tenant's authentication policy, stored in SQLite:
 * the MFA requirement, the failed-attempt limit and the lockout length. Read rejects unauthorized
 * callers by throwing, while Save reports denial, invalid input and conflicts through a status
 * receipt. A save runs in one transaction: it checks the operation id for a retry, compares the
 * stored version triple with the caller's expected one, upserts the policy under the same version
 * guard, then records the operation and an audit row. Callers pass back the versions they last
 * read, so one Read result feeds the next Save.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
namespace LandeRia.Storage;

public sealed record AuthenticationPolicySnapshot(
    string TenantId,
    AuthenticationPolicyVersions Versions,
    AuthenticationPolicyPayload Payload,
    DateTime UpdatedAtUtc);
public sealed record AuthenticationPolicyAdminContext(
    string TenantId,
    int ActorUserId,
    bool IsTenantAdmin,
    bool SessionValid);
public sealed record AuthenticationPolicySaveReceipt(
    AuthenticationPolicySaveStatus Status,
    AuthenticationPolicySnapshot Snapshot,
    string SafeReasonCode);

public sealed class AuthenticationPolicyAdministration
{
    private AuthDatabase database;
    public AuthenticationPolicyAdministration(AuthDatabase database) => this.database = database;

    public AuthenticationPolicySnapshot Read(AuthenticationPolicyAdminContext context)
    {
        Authorize(context);
        using var connection = database.Open();
        // With no stored row this returns defaults: versions (1,1,1), MFA off, 5 attempts, 30
        // minutes, and DateTime.MinValue as the update time; a first save for that tenant must
        // therefore expect (1,1,1).
        return Read(connection, context.TenantId)
            ?? new(context.TenantId, new(1, 1, 1), new(false, 5, 30), DateTime.MinValue);
    }

    public AuthenticationPolicySaveReceipt Save(
        AuthenticationPolicyAdminContext context,
        AuthenticationPolicyVersions expected,
        string operationId,
        AuthenticationPolicyPayload payload)
    {
        // Unlike Read, denial is returned as a status rather than thrown, and tenant validity is
        // only checked in the input rules below.
        if (!context.SessionValid || !context.IsTenantAdmin)
            return new(AuthenticationPolicySaveStatus.Denied, null, "AUTH_POLICY_DENIED");

        // Limits are 1–100 failed attempts and 1–10080 lockout minutes (seven days), and all three
        // expected versions must be positive.
        if (!ValidTenant(context.TenantId) || context.ActorUserId <= 0 || string.IsNullOrWhiteSpace(operationId) ||
            expected.Auth <= 0 || expected.Mfa <= 0 || expected.Lockout <= 0 ||
            payload.MaxFailedAttempts is < 1 or > 100 || payload.LockoutMinutes is < 1 or > 10080)
            return new(AuthenticationPolicySaveStatus.ValidationFailed, null, "AUTH_POLICY_INVALID");

        // The hash covers the expected versions as well as the payload, so reusing an operation id
        // with other settings or other base versions counts as a conflict.
        var hash = Fingerprint(context.TenantId, expected, payload);
        using var db = database.Open();
        // Each early return below leaves the transaction uncommitted, so disposing it rolls the
        // transaction back.
        using var tx = db.BeginTransaction();
        var existing = ReadOperation(db, tx, operationId);
        if (existing is not null)
        {
            // The same operation id with the same hash is taken as a retry and gets the currently
            // stored policy back without writing again.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(existing.Value.Hash), Encoding.ASCII.GetBytes(hash)))
                return new(AuthenticationPolicySaveStatus.Conflict, null, "AUTH_POLICY_OPERATION_CONFLICT");
            var replay = Read(db, context.TenantId, tx);
            tx.Commit();
            return new(AuthenticationPolicySaveStatus.Replayed, replay, "AUTH_POLICY_REPLAYED");
        }

        var current = Read(db, context.TenantId, tx);
        // A tenant with no row counts as being at (1,1,1), which matches Read's defaults.
        if ((current?.Versions ?? new AuthenticationPolicyVersions(1, 1, 1)) != expected)
            return new(AuthenticationPolicySaveStatus.Conflict, current, "AUTH_POLICY_VERSION_CONFLICT");
        // Every save raises all three versions by one even if only one setting changed; for
        // example, expected (3,2,4) becomes (4,3,5).
        var next = new AuthenticationPolicyVersions(expected.Auth + 1, expected.Mfa + 1, expected.Lockout + 1);
        var timestamp = database.Clock().ToUniversalTime();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            // The upsert doubles as a compare-and-swap: a new tenant gets a fresh row, while an
            // existing row is updated only if its versions still equal the expected ones,
            // otherwise zero rows change.
            cmd.CommandText = """
                INSERT INTO AuthenticationPolicies VALUES($t,$a,$m,$l,$r,$f,$d,$at)
                ON CONFLICT(TenantId) DO UPDATE SET AuthPolicyVersion=$a,MfaPolicyVersion=$m,
                LockoutPolicyVersion=$l,MfaRequired=$r,MaxFailedAttempts=$f,LockoutMinutes=$d,UpdatedAtUtc=$at
                WHERE AuthPolicyVersion=$ea AND MfaPolicyVersion=$em AND LockoutPolicyVersion=$el;
                """;
            Add(cmd, "$t", context.TenantId);
            Add(cmd, "$a", next.Auth);
            Add(cmd, "$m", next.Mfa);
            Add(cmd, "$l", next.Lockout);
            Add(cmd, "$r", payload.MfaRequired ? 1 : 0);
            Add(cmd, "$f", payload.MaxFailedAttempts);
            Add(cmd, "$d", payload.LockoutMinutes);
            Add(cmd, "$at", timestamp.ToString("O"));
            Add(cmd, "$ea", expected.Auth);
            Add(cmd, "$em", expected.Mfa);
            Add(cmd, "$el", expected.Lockout);
            // Catches a writer that changed the versions between the read above and this
            // statement.
            if (cmd.ExecuteNonQuery() != 1)
                return new(AuthenticationPolicySaveStatus.Conflict, current, "AUTH_POLICY_CAS_CONFLICT");
        }
        Execute(db, tx, "INSERT INTO AuthenticationPolicyOperations VALUES($o,$t,$h,'COMMITTED',$a,$m,$l,$at)",
            ("$o", operationId), ("$t", context.TenantId), ("$h", hash), ("$a", next.Auth), ("$m", next.Mfa), ("$l", next.Lockout), ("$at", timestamp.ToString("O")));
        // The audit row keeps only the auth version before and after, plus the actor and the hash.
        Execute(db, tx, "INSERT INTO AuthenticationPolicyAudit VALUES($o,$t,$u,$old,$new,$h,$at)",
            ("$o", operationId), ("$t", context.TenantId), ("$u", context.ActorUserId), ("$old", expected.Auth), ("$new", next.Auth), ("$h", hash), ("$at", timestamp.ToString("O")));
        tx.Commit();
        return new(AuthenticationPolicySaveStatus.Committed, new(context.TenantId, next, payload, timestamp), "AUTH_POLICY_COMMITTED");
    }

    private static void Authorize(AuthenticationPolicyAdminContext context)
    {
        if (!context.SessionValid || !context.IsTenantAdmin || !ValidTenant(context.TenantId))
            throw new UnauthorizedAccessException("AUTH_POLICY_DENIED");
    }

    /// <summary>
    /// Tenant ids must parse as a non-empty GUID.
    /// </summary>
    private static bool ValidTenant(string value) => Guid.TryParse(value, out var tenant) && tenant != Guid.Empty;

    /// <summary>
    /// Hex-encoded SHA-256 of the pipe-joined tenant, version and payload fields.
    /// </summary>
    private static string Fingerprint(string tenant, AuthenticationPolicyVersions v, AuthenticationPolicyPayload p)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{tenant}|{v.Auth}|{v.Mfa}|{v.Lockout}|{p.MfaRequired}|{p.MaxFailedAttempts}|{p.LockoutMinutes}")));

    private static AuthenticationPolicySnapshot? Read(SqliteConnection db, string tenant, SqliteTransaction? tx = null)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT AuthPolicyVersion,MfaPolicyVersion,LockoutPolicyVersion,MfaRequired,MaxFailedAttempts,LockoutMinutes,UpdatedAtUtc FROM AuthenticationPolicies WHERE TenantId=$t";
        Add(cmd, "$t", tenant);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;
        // UpdatedAtUtc is the round-trip "O" string written by Save, parsed back and converted to
        // UTC.
        return new(tenant, new(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)),
            new(reader.GetInt64(3) != 0, reader.GetInt32(4), reader.GetInt32(5)), DateTime.Parse(reader.GetString(6)).ToUniversalTime());
    }

    private static (string Hash, string Tenant)? ReadOperation(SqliteConnection db, SqliteTransaction tx, string id)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT PayloadHash,TenantId FROM AuthenticationPolicyOperations WHERE OperationId=$o";
        Add(cmd, "$o", id);
        using var reader = cmd.ExecuteReader();
        // Returns null when the operation id has no record.
        return reader.Read() ? (reader.GetString(0), reader.GetString(1)) : null;
    }

    private static void Execute(SqliteConnection db, SqliteTransaction tx, string sql, params (string Name, object? Value)[] values)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in values)
            Add(cmd, name, value);
        cmd.ExecuteNonQuery();
    }

    private static void Add(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value);
}
