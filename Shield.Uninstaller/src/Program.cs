using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Shield.Core.Network;
using Shield.Core.Services;

namespace Shield.Uninstaller;

/// <summary>
/// Headless helper that unwinds Shield's system state on uninstall.
///
/// On a normal uninstall it stops the tray, restores the captured DNS configuration
/// (falling back to a recovery baseline when there's no snapshot to restore), and clears
/// every on-disk store (snapshot, auth token, client policy, recent-events, markers).
///
/// <c>check</c> reports whether this machine holds a live enrollment, and
/// <c>installer-stop</c> only sets the installer-stop marker.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Every message goes to the Windows event log under the "ShieldChild" source. There is no
        // console output, since the helper runs headless.
        using var loggerFactory = LoggerFactory.Create(builder =>
            builder.AddEventLog(new EventLogSettings { SourceName = "ShieldChild" }));
        var log = loggerFactory.CreateLogger("Shield.Uninstaller");

        // `check`: the answer comes back through the exit code.
        // Exit 0 = first-run setup, 1 = normal uninstall.
        if (args.Length > 0 && args[0] == "check")
            return await CheckAsync(loggerFactory, log, args.Length > 1 ? args[1] : null)
                .ConfigureAwait(false);

        // `installer-stop`: set the installer-stop marker and nothing else.
        if (args.Length > 0 && args[0] == "installer-stop")
        {
            try
            {
                InstallerStopMarker.Set(log);
                log.LogInformation("Shield.Uninstaller: installer-stop marker set");
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Shield.Uninstaller: could not set the installer-stop marker");
            }
            // Always exits 0, even when the marker could not be set. The failure shows only in the
            // event log.
            return 0;
        }

        log.LogInformation("Shield.Uninstaller: starting cleanup");

        StopTray(log);
        await RestoreDnsAsync(loggerFactory, log).ConfigureAwait(false);
        // Runs after RestoreDnsAsync on purpose, because that step loads the DNS snapshot this one
        // deletes. Clearing first would leave only the loopback recovery path.
        ClearStores(loggerFactory, log);

        log.LogInformation("Shield.Uninstaller: cleanup finished");
        return 0;
    }

    /// <summary>
    /// Answers whether this machine holds a live enrollment: 0 for first-run setup,
    /// 1 for a normal uninstall.
    /// </summary>
    private static async Task<int> CheckAsync(
        ILoggerFactory loggerFactory, ILogger log, string? code)
    {
        // No enrollment anywhere in the registry: not deployed, nothing to ask.
        if (!DeviceInfoProvider.TryReadEnrollment(out var server, out _))
        {
            log.LogInformation(
                "Shield.Uninstaller: nothing is enrolled on this machine, first-run setup assumed");
            // Also sets the installer-stop marker on this path. The same happens when no token is
            // found below.
            InstallerStopMarker.TrySet(loggerFactory);
            return 0;
        }

        // A registry enrollment alone is not enough. Without a stored token there is nothing to
        // authenticate with, so the answer is 0.
        var token = new TokenStore(loggerFactory.CreateLogger<TokenStore>()).Load();
        if (token is null)
        {
            log.LogInformation(
                "Shield.Uninstaller: enrolled in the registry but holds no token, first-run setup assumed");
            InstallerStopMarker.TrySet(loggerFactory);
            return 0;
        }

        using var http = new HttpClient();
        var api = new ApiClient(http, loggerFactory.CreateLogger<ApiClient>())
        {
            BaseUrl = new Uri(server),
        };

        // This one-hour limit covers only CheckStopAsync. The later GetPolicyAsync call is given
        // no cancellation token.
        using var request = new CancellationTokenSource(TimeSpan.FromHours(1));
        var stop = await api.CheckStopAsync(
            token.DeviceToken, server, password: null, serverPublicKey: null, request.Token,
            code: code).ConfigureAwait(false);

        if (stop is not null)
        {
            log.LogInformation(
                "Shield.Uninstaller: authenticated against {Server}, enrollment is live",
                server);

            // Without a code, authenticating is enough to answer 1. With a code, a successful stop
            // check still falls through to the liveness read below, which decides the answer.
            if (code is null)
                return 1;
        }
        else
            log.LogInformation("Shield.Uninstaller: no master code to present, reading liveness");

        var outcome = await api.GetPolicyAsync(token.DeviceToken, server).ConfigureAwait(false);
        // Any outcome other than Applied maps to 0 (first-run setup), so an unreachable or
        // refusing server never yields a normal-uninstall answer.
        if (outcome is not PolicyResult.Applied(var policy))
        {
            log.LogInformation(
                "Shield.Uninstaller: liveness check could not tell ({Outcome}), first-run setup assumed",
                outcome);
            return 0;
        }

        if (!policy.DeviceLive)
        {
            log.LogInformation(
                "Shield.Uninstaller: the server has no endpoint for this device, first-run setup assumed");
            return 0;
        }

        if (stop is null)
            log.LogInformation("Shield.Uninstaller: enrollment is live");
        return 1;
    }

    /// <summary>
    /// Reads <c>appsettings.json</c> the way the service's own <c>ApiOptions</c> does.
    /// The uninstaller has no DI; defaults stand in when the file or key is absent.
    /// </summary>
    private static ShieldApiOptions ReadApiOptions()
    {
        var options = new ShieldApiOptions();
        try
        {
            using var doc = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            if (doc.RootElement.TryGetProperty("Shield", out var shield) &&
                shield.TryGetProperty("ApiBaseUrl", out var url))
            {
                var configured = url.GetString();
                // A missing, null or empty ApiBaseUrl keeps the default from ShieldApiOptions.
                if (configured is { Length: > 0 })
                    options.ApiBaseUrl = configured;
            }
        }
        catch
        {
            // best effort: keep the default
        }
        return options;
    }

    /// <summary>
    /// Terminates every running Shield.Tray instance.
    /// </summary>
    private static void StopTray(ILogger log)
    {
        try
        {
            var processes = Process.GetProcessesByName("Shield.Tray");
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    // Waits at most 5000 ms per process. A kill or wait failure is logged, and the
                    // loop moves on to the next instance.
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Shield.Uninstaller: could not stop Shield.Tray pid {Pid}", process.Id);
                }
                finally
                {
                    process.Dispose();
                }
            }
            // The count is the number of processes found, not the number actually stopped.
            log.LogInformation("Shield.Uninstaller: terminated {Count} Shield.Tray process(es)", processes.Length);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Shield.Uninstaller: failed to enumerate Shield.Tray processes");
        }
    }

    /// <summary>
    /// Restores the captured DNS configuration, or recovers one when there's no
    /// snapshot but DNS still points at Shield's loopback resolver.
    /// </summary>
    private static async Task RestoreDnsAsync(ILoggerFactory loggerFactory, ILogger log)
    {
        try
        {
            var snapshotStore = new DnsSnapshotStore(loggerFactory.CreateLogger<DnsSnapshotStore>());
            var snapshot = snapshotStore.Load();

            var runner = new NetshProcessRunner(loggerFactory.CreateLogger<NetshProcessRunner>());
            var rewriter = new NetshDnsRewriter(runner, loggerFactory.CreateLogger<NetshDnsRewriter>());
            // One 30-second budget is shared by the capture and the restore that follow.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            if (snapshot is null)
            {
                // No snapshot — check whether DNS still points at our loopback.
                var current = await rewriter.CaptureCurrentAsync(cts.Token).ConfigureAwait(false);
                // Without a snapshot, DNS is rewritten only when it still points at the loopback
                // resolver. Otherwise the current settings are left untouched.
                if (!DnsBaseline.SeesLoopback(current))
                {
                    log.LogInformation(
                        "Shield.Uninstaller: no DNS snapshot and DNS does not point at Shield -- nothing to restore");
                    return;
                }

                // DNS points at OUR loopback but we have no snapshot.
                // Build a recovery baseline (see DnsBaseline.Recover).
                snapshot = DnsBaseline.Recover(current);
                log.LogWarning(
                    "Shield.Uninstaller: no DNS snapshot but DNS points at Shield's " +
                    "loopback -- restoring a recovery baseline (DHCP where unknown)");
            }

            // Reached with either the stored snapshot or the recovered baseline. Any failure here
            // or earlier is logged, and cleanup still continues in Main.
            await rewriter.RestoreAsync(snapshot, cts.Token).ConfigureAwait(false);
            log.LogInformation(
                "Shield.Uninstaller: DNS configuration restored for {Count} adapter(s)",
                snapshot.Count);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Shield.Uninstaller: failed to restore DNS configuration");
        }
    }

    /// <summary>
    /// Wipes every on-disk store — snapshot, token, policy cache,
    /// recent-events mirror, and both markers.
    /// </summary>
    private static void ClearStores(ILoggerFactory loggerFactory, ILogger log)
    {
        // The order here is independent. Every clear runs whatever the earlier ones did.
        TryClear("DnsSnapshotStore", () => new DnsSnapshotStore(loggerFactory.CreateLogger<DnsSnapshotStore>()).Clear(), log);
        TryClear("TokenStore", () => new TokenStore(loggerFactory.CreateLogger<TokenStore>()).Clear(), log);
        TryClear("PolicyStore", () => new PolicyStore(loggerFactory.CreateLogger<PolicyStore>()).Clear(), log);
        TryClear("RecentEventsStore", () => new RecentEventsStore(loggerFactory.CreateLogger<RecentEventsStore>()).Clear(), log);
        TryClear("StopMarker", () => StopMarker.Clear(log), log);
        TryClear("InstallerStopMarker", () => InstallerStopMarker.Clear(log), log);
    }

    private static void TryClear(string storeName, Action clear, ILogger log)
    {
        // Each store is cleared in isolation, so one failure is logged and does not stop the
        // remaining clears.
        try { clear(); }
        catch (Exception ex) { log.LogError(ex, "Shield.Uninstaller: failed to clear {Store}", storeName); }
    }
}
