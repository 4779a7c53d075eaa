/*
 * Lets a child application recover the parent's signed-in session from the one-time pipe handoff
 * and later check that it is still valid. Resolve reads the parent pid and request id from the
 * command line, connects to the parent's pipe and reads one envelope. It accepts the envelope only
 * after checking the issuer, target app, contract version, age and its own binary hash. It also
 * requires a reauthorization against the local auth database and, when one was sent, a usable
 * central session. Any failed check or exception gives null. ResolvedLogin.IsStillAuthorized
 * repeats the parent check and the reauthorization each time it is called.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using LandeRia.Storage;

namespace LandeRia.Wpf;

public sealed record ResolvedLogin(StoredUser User, IssuedAuthSession Session, SqliteAuthSessionAuthority Authority, int ParentPid, CentralSessionContext? CentralSession = null)
{
    /// <summary>
    /// Gives false when the parent process has exited or cannot be looked up. It also gives false
    /// when reauthorization is allowed but the user's role differs from the role captured at
    /// resolve time.
    /// </summary>
    public bool IsStillAuthorized(string appId)
    {
        try
        {
            using var parent = Process.GetProcessById(ParentPid);
            if (parent.HasExited)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        var result = Authority.Reauthorize(new ReauthorizeRequest(Session.Handle, Session.UserId, Session.Generation, appId));
        return result is { Allowed: true } && result.User?.Role == User.Role;
    }
}

public static class HandoffLoginResolver
{
    public static ResolvedLogin? Resolve(
        string[] args,
        string expectedAppId,
        string authFolder,
        TimeSpan? ttl = null)
    {
        // Both flags need non-empty values and the pid must parse as an int; otherwise no
        // connection is attempted.
        if (!Arg(args, AuthenticatedAppLauncher.ParentArg, out var rawPid) || !int.TryParse(rawPid, out var parentPid)
            || !Arg(args, AuthenticatedAppLauncher.RequestArg, out var request))
        {
            return null;
        }

        try
        {
            using var parent = Process.GetProcessById(parentPid);
            if (parent.HasExited)
            {
                return null;
            }

            // At the Identification level the parent can learn this client's identity but cannot
            // act as it.
            using var client = new NamedPipeClientStream(".", AuthenticatedAppLauncher.PipeName(parentPid, request), PipeDirection.In, PipeOptions.None, TokenImpersonationLevel.Identification);
            // Connect waits at most ttl (60 seconds by default) and throws on timeout, which the
            // catch turns into null.
            client.Connect((int)(ttl ?? AuthenticatedAppLauncher.HandoffWait).TotalMilliseconds);
            var envelope = JsonSerializer.Deserialize<HandoffEnvelope>(client);
            // With the default ttl, an envelope issued 61 seconds ago fails the age check even if
            // everything else matches.
            if (envelope is null
                || envelope.IssuerPid != parentPid
                || envelope.TargetAppId != expectedAppId
                || envelope.ContractVersion < 2
                || DateTime.UtcNow - envelope.IssuedAtUtc > (ttl ?? AuthenticatedAppLauncher.HandoffWait))
            {
                return null;
            }

            // The child hashes its own binary the same way the parent did, so an envelope sent to
            // a different build is rejected.
            var actualHash = AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath ?? "");
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.TargetBinarySha256), Convert.FromHexString(actualHash)))
            {
                return null;
            }

            var database = new AuthDatabase(authFolder, "landeria.db");
            database.Initialize();
            var authority = new SqliteAuthSessionAuthority(database);
            // The envelope's handle, user and generation are checked against the local auth
            // database, not trusted as sent.
            var result = authority.Reauthorize(new ReauthorizeRequest(envelope.Handle, envelope.UserId, envelope.Generation, expectedAppId));
            if (!result.Allowed || result.User is null)
            {
                return null;
            }
            // セントラルセッションが渡されたら、いま使える状態かも検証する。
            if (envelope.CentralSession is { } central && !central.IsUsable(DateTimeOffset.UtcNow))
            {
                return null;
            }
            // The session expiry comes from the reauthorization result, not from the envelope.
            return new ResolvedLogin(result.User, new IssuedAuthSession(envelope.Handle, envelope.UserId, envelope.Generation, result.ExpiresAtUtc!.Value), authority, parentPid, envelope.CentralSession);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The element right after the first occurrence of the flag is taken. A missing flag, a flag in
    /// last position, or an empty value gives false with value = "".
    /// </summary>
    private static bool Arg(string[] args, string name, out string value)
    {
        var index = Array.IndexOf(args, name);
        value = index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        return value.Length > 0;
    }
}
