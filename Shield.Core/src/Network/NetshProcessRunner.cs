using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Shield.Core.Network;

/// <summary>
/// Spawns a child process with an exact argument string and a hard timeout.
/// Used by <see cref="NetshDnsRewriter"/> for <c>netsh.exe</c> invocations.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetshProcessRunner : IProcessRunner
{
    // 10s is comfortably above netsh's normal worst case. When the deadline
    // elapses the child is killed so we don't leak a stuck netsh.exe holding
    // a handle on the adapter.
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger<NetshProcessRunner> _log;

    public NetshProcessRunner(ILogger<NetshProcessRunner> log)
    {
        _log = log;
    }

    /// <summary>
    /// Arguments go to the process as one raw string, so callers must quote values themselves.
    /// Returns -1 if the process fails to start or times out. Cancellation by the caller surfaces
    /// as OperationCanceledException.
    /// </summary>
    public async Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        using var proc = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Null Data marks the end of a stream, so it is not appended.
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) stdout.AppendLine(e.Data); };
        proc.ErrorDataReceived  += (_, e) => { if (e.Data is not null) stderr.AppendLine(e.Data); };

        if (!proc.Start())
        {
            return new ProcessResult(-1, string.Empty, "failed to start");
        }
        // Output is drained asynchronously so a full pipe buffer can't block the child while we
        // wait for it to exit.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Unconditional upper bound on the wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or the 10 s deadline; the catch
        // below tells the two apart.
        timeoutCts.CancelAfter(DefaultTimeout);

        try
        {
            await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            return new ProcessResult(proc.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout path: kill the child so it can't keep the resource it
            // may be holding (e.g. a netsh.exe pinning a network adapter)
            // live forever. Log so operators can see which calls time out.
            TryKill(proc);
            _log.LogWarning(
                "Process timed out after {Timeout}s: {File} {Args}",
                DefaultTimeout.TotalSeconds, fileName, arguments);
            // Output captured before the kill is still returned, alongside exit code -1.
            return new ProcessResult(-1, stdout.ToString(), stderr.ToString());
        }
        catch (OperationCanceledException)
        {
            // Caller cancelled: the child is killed too, so no stuck netsh keeps the adapter.
            TryKill(proc);
            throw;
        }
    }

    private static void TryKill(Process proc)
    {
        try
        {
            if (!proc.HasExited)
            {
                // Kill the whole tree so a helper the child spawned doesn't
                // keep holding the resource.
                proc.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The process already exited, or we lost permission to kill it;
            // in either case there's nothing more to do.
        }
    }
}
