/*
 * Starts a child application after checking that its binary matches the expected SHA-256, then
 * hands it the signed-in session once over a named pipe. Launch verifies the hash and opens a pipe
 * server named from this process id and a fresh request id. It passes both ids to the child as
 * arguments, starts the child, and leaves Serve running in the background. Serve waits for one
 * connection and accepts it only when the connecting process is that child running the same
 * verified file; it then writes a single JSON HandoffEnvelope. LaunchWithoutHandoff does the same
 * hash check and start but opens no pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>親アプリ内部用: 起動 target のハッシュ照合、一回限りのハンドオフ送信。</summary>
public static class AuthenticatedAppLauncher
{
    /// <summary>
    /// The child finds the parent pid and the request id in the argument right after each of these
    /// flags.
    /// </summary>
    public const string ParentArg = "--landeria-parent-pid";
    public const string RequestArg = "--landeria-request";
    public const string PcDiagnosticUserVariable = "IXVOFEN_PC_DIAG_USER";
    // IXVOFEN のログイン者を子アプリへ渡す一回限りのパイプ (HandoffLoginResolver と名前を共有)。
    public static readonly TimeSpan HandoffWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Reports the process id of the client connected to a pipe handle; Serve uses it to check who
    /// connected.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    public static void HideConsoleIfServer(ProcessStartInfo psi, AppLaunchTarget target)
    {
        // Only this one app id starts without a console window; all other targets keep the default
        // window settings.
        if (!string.Equals(target.AppId, "brilevio.customer-mail-ai", StringComparison.Ordinal))
        {
            return;
        }

        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
    }

    /// <summary>
    /// 親アプリ内部用: 認証済みセッションを渡して子アプリを起動し、プロセスを返す。
    /// ハッシュ照合失敗や子のプロセス起動失敗は例外。
    /// 子プロセスがログイン者を受け取るのは、親のパイプへ ParentArg が指す親 PID から接続できた
    /// 単一プロセスの、一回限りのハンドオフだけ (LANDERIA_SESSION_TOKEN の環境渡しは行わない)。
    /// 子アプリは自分が対象アプリではないことを厳密に判定できなければならない。
    /// </summary>
    public static Process Launch(
        AppLaunchTarget target,
        IssuedAuthSession session,
        CentralSessionContext? centralSession = null,
        TimeSpan? ttl = null,
        IReadOnlyDictionary<string, string>? extraEnvironment = null)
    {
        var path = Path.GetFullPath(target.ExecutablePath);
        var actual = BinaryHash(path);
        // The bytes are compared in fixed time. Convert.FromHexString throws FormatException when
        // target.Sha256 is not valid hex, and that exception leaves Launch.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(target.Sha256), Convert.FromHexString(actual)))
        {
            throw new InvalidOperationException("binary-hash-mismatch");
        }

        var parentPid = Environment.ProcessId;
        var requestId = Guid.NewGuid().ToString("N");
        // Only one server instance is allowed, so only one client can connect. CurrentUserOnly
        // restricts it to the same user account, and Asynchronous is needed for the awaited calls
        // in Serve.
        var server = new NamedPipeServerStream(PipeName(parentPid, requestId), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
        };
        HideConsoleIfServer(psi, target);
        psi.ArgumentList.Add(ParentArg);
        psi.ArgumentList.Add(parentPid.ToString());
        psi.ArgumentList.Add(RequestArg);
        psi.ArgumentList.Add(requestId);
        if (extraEnvironment is not null)
        {
            foreach (var (name, value) in extraEnvironment)
            {
                psi.Environment[name] = value;
            }
        }

        Process child;
        try
        {
            child = Process.Start(psi) ?? throw new InvalidOperationException("child-start-failed");
        }
        catch
        {
            // Serve would otherwise own and dispose the pipe, but it never runs when the start
            // fails, so the pipe is disposed here.
            server.Dispose();
            throw;
        }

        // 案内 (ガイド) は「アプリを開けたら完了」を OnboardingFlow 経由で通知する。
        // 子アプリの生存確認までは要らない (開けた事実だけが完了条件)。
        OnboardingFlow.MarkAppOpened(target.AppId);
        // Serve is not awaited. Launch returns the child at once while the handoff waits up to ttl
        // (60 seconds by default), and Serve disposes the pipe when it finishes.
        _ = Serve(server, child.Id, path, actual, target, session, centralSession, ttl ?? HandoffWait);
        return child;
    }

    private static async Task Serve(NamedPipeServerStream server, int childPid, string path, string hash,
        AppLaunchTarget target, IssuedAuthSession session, CentralSessionContext? centralSession, TimeSpan ttl)
    {
        using (server)
        using (var timeout = new CancellationTokenSource(ttl))
        {
            try
            {
                await server.WaitForConnectionAsync(timeout.Token);
                // A client whose process id is not the child's gets nothing. Returning disposes
                // the single-instance pipe, so the handoff is never sent.
                if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out var clientPid)
                    || (int)clientPid != childPid)
                {
                    return;
                }

                using var child = Process.GetProcessById(childPid);
                var childPath = child.MainModule?.FileName ?? "";
                var resolved = Path.GetFullPath(childPath);
                // The connecting process must run the exact path hashed at launch, compared
                // without regard to case, and that file must still give the same hash. This
                // catches a binary replaced after the first check.
                if (!string.Equals(resolved, path, StringComparison.OrdinalIgnoreCase)
                    || BinaryHash(resolved) != hash)
                {
                    return;
                }

                // Grants are attached only when the central session has an entry under this app's
                // code; otherwise that field is null.
                var envelope = new HandoffEnvelope(session.Handle, session.UserId, session.Generation, Environment.ProcessId, target.AppId,
                    DateTime.UtcNow, hash, target.MinimumContractVersion, centralSession,
                    centralSession?.GrantedPermissions is { } granted && granted.TryGetValue(DesktopLoginContract.AppCodeOf(target.AppId), out var grants)
                        ? grants
                        : null);
                // The envelope is written as one JSON document and flushed within the same timeout
                // as the wait.
                await JsonSerializer.SerializeAsync(server, envelope, cancellationToken: timeout.Token);
                await server.FlushAsync(timeout.Token);
            }
            catch
            {
                // 対象外の子、待機期限、書込失敗は起動契約を変えない。
            }
        }
    }

    /// <summary>親アプリ内部用: ハンドオフなしで起動し、プロセスを返す。ハッシュ照合は通常起動と同じ。
    /// LANDERIA_SESSION_TOKEN は渡さない。</summary>
    public static Process LaunchWithoutHandoff(AppLaunchTarget target, IReadOnlyDictionary<string, string>? extraEnvironment = null)
    {
        var path = Path.GetFullPath(target.ExecutablePath);
        var actual = BinaryHash(path);
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(target.Sha256), Convert.FromHexString(actual)))
        {
            throw new InvalidOperationException("binary-hash-mismatch");
        }

        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
        };
        if (extraEnvironment is not null)
        {
            foreach (var (name, value) in extraEnvironment)
            {
                psi.Environment[name] = value;
            }
        }

        return Process.Start(psi) ?? throw new InvalidOperationException("child-start-failed");
    }

    /// <summary>
    /// Both sides build the name the same way; for example pid 4120 and request abc give
    /// landeria-v2-4120-abc.
    /// </summary>
    internal static string PipeName(int pid, string request) => $"landeria-v2-{pid}-{request}";

    public static string BinaryHash(string executable)
    {
        // When a .dll with the same base name sits beside the executable, the .dll is hashed
        // instead; for example app.exe is checked by hashing app.dll if that file exists. The
        // result is upper-case hex, so the string comparison in Serve matches this method's own
        // output.
        var entry = Path.ChangeExtension(executable, ".dll");
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(File.Exists(entry) ? entry : executable)));
    }
}
