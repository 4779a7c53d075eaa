/*
 * Passes a copy of the logged-in user from this process to a single child process that it starts.
 * Launch hashes the executable and opens a current-user named pipe whose name joins this process
 * id with a random request id. It then starts the child with both ids on its command line and
 * leaves ServeOnceAsync running in the background. The child calls TryReceive with its own args.
 * The server sends one JSON Snapshot only after checking the connecting process's id, path and
 * hash. The receiver then checks the issuer, target app, age and its own hash before rebuilding
 * the user.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>別プロセスへ渡す認証済みユーザの複製を、同時に起動した対象アプリだけへ1回渡すOS IPC。</summary>
public static class CrossProcessLoginHandoff
{
    public const string ParentArg = "--landeria-parent-pid", RequestArg = "--landeria-request";
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    public static Process Launch(string executable, StoredUser user, string targetApp, TimeSpan? ttl = null)
    {
        var path = Path.GetFullPath(executable);
        // The whole file is read and hashed here so that the same bytes can be compared again when
        // the child connects.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        var parent = Environment.ProcessId;
        var request = Guid.NewGuid().ToString("N");
        // The pipe is created before the child starts, so it already exists when the child tries
        // to connect; it allows only one server instance.
        NamedPipeServerStream server = new(PipeName(parent, request), PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        ProcessStartInfo start = new(path) { UseShellExecute = false };
        start.ArgumentList.Add(ParentArg); start.ArgumentList.Add(parent.ToString());
        start.ArgumentList.Add(RequestArg); start.ArgumentList.Add(request);
        Process child;
        // If the start fails the pipe is disposed here, because no serving task will own it.
        try { child = Process.Start(start) ?? throw new InvalidOperationException("取引先管理を起動できませんでした。"); }
        catch { server.Dispose(); throw; }
        // The task is not awaited, so Launch returns at once, and the task alone disposes the pipe
        // when it ends.
        _ = ServeOnceAsync(server, child.Id, path, hash, user, targetApp, ttl ?? TimeSpan.FromSeconds(15));
        return child;
    }

    static async Task ServeOnceAsync(NamedPipeServerStream server, int childPid, string childPath, string childHash,
        StoredUser user, string targetApp, TimeSpan ttl)
    {
        using (server)
        using (var timeout = new CancellationTokenSource(ttl))
        {
            try
            {
                // The ttl token limits both the wait for a client and the later write; on expiry
                // the exception is swallowed below.
                await server.WaitForConnectionAsync(timeout.Token);
                // The operating system reports which process opened the pipe. Any process other
                // than the launched child ends the exchange without anything being sent.
                if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out var clientPid)
                    || (int)clientPid != childPid) return;
                using var child = Process.GetProcessById(childPid);
                // A missing module name turns into an empty path, which makes GetFullPath throw,
                // so nothing is sent.
                var currentPath = Path.GetFullPath(child.MainModule?.FileName ?? "");
                if (!string.Equals(currentPath, childPath, StringComparison.OrdinalIgnoreCase)) return;
                if (!CryptographicOperations.FixedTimeEquals(
                        SHA256.HashData(File.ReadAllBytes(currentPath)),
                        Convert.FromHexString(childHash))) return;  // 起動時に記録した実行ファイルと中身が同一か再確認
                var snapshot = new Snapshot(user.Id, user.UserName, user.DisplayName, user.Role,
                    Environment.ProcessId, targetApp, DateTime.UtcNow, childHash);
                await JsonSerializer.SerializeAsync(server, snapshot, cancellationToken: timeout.Token);
                await server.FlushAsync(timeout.Token);                   // 実体確認後だけ1回送る
            }
            catch { /* 依頼無し・実体不一致・失敗では資格情報を返さない */ }
        }
    }

    public static StoredUser? TryReceive(string[] args, string expectedApp, TimeSpan? ttl = null)
    {
        // All three checks must pass. A missing, empty or non-numeric value means no handoff was
        // requested.
        if (!TryArg(args, ParentArg, out var rawPid) || !int.TryParse(rawPid, out var parent)
            || !TryArg(args, RequestArg, out var request)) return null;
        try
        {
            using var parentProcess = Process.GetProcessById(parent);
            // GetProcessById throws for a parent that is gone, and a parent that has already
            // exited returns null here, so the pipe wait is skipped.
            if (parentProcess.HasExited) return null;
            using var pipe = new NamedPipeClientStream(".", PipeName(parent, request), PipeDirection.In,
                PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Identification);
            // Connect throws on timeout, and the catch turns that into null.
            pipe.Connect((int)(ttl ?? TimeSpan.FromSeconds(15)).TotalMilliseconds);
            var snapshot = JsonSerializer.Deserialize<Snapshot>(pipe);
            // The snapshot must name this parent, match the expected app exactly and be no older
            // than ttl, which defaults to 15 seconds on both sides.
            if (snapshot is null || snapshot.IssuerPid != parent || !string.Equals(snapshot.TargetApp, expectedApp, StringComparison.Ordinal)
                || DateTime.UtcNow - snapshot.IssuedAtUtc > (ttl ?? TimeSpan.FromSeconds(15))) return null;
            var exePath = Environment.ProcessPath ?? "";
            // The receiver hashes its own executable and compares it with the hash recorded at
            // launch.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(exePath)),
                    Convert.FromHexString(snapshot.TargetBinarySha256))) return null;
            // Only identity fields travel in the snapshot; IsEnabled is set to true here rather
            // than received.
            return new StoredUser { Id = snapshot.UserId, UserName = snapshot.UserName, DisplayName = snapshot.DisplayName,
                Role = snapshot.Role, IsEnabled = true };
        }
        catch { return null; }
    }

    static string PipeName(int parentPid, string request) => $"landeria-{parentPid}-{request}";
    static bool TryArg(string[] args, string name, out string value)
    {
        // Only the first occurrence of the name counts. A name in last position, or one followed
        // by an empty string, yields false.
        var i = Array.IndexOf(args, name);
        value = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        return value.Length > 0;
    }

    public sealed record Snapshot(int UserId, string UserName, string DisplayName, UserRole Role, int IssuerPid,
        string TargetApp, DateTime IssuedAtUtc, string TargetBinarySha256);
}
