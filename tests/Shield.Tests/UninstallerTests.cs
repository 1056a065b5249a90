/*
 * Runs the built uninstaller as a child process through RunUninstaller and checks its exit code,
 * its stderr log and what it leaves in the data folder, the adapter state file and the registry
 * root under the test's scratch directory. With no arguments it restores DNS and empties the data
 * folder. "installer-stop" writes a marker. "check" exits 1 in these tests only for a device whose
 * token the server accepts and no code is given; every other case gives 0 and leaves the marker.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Models;
using Shield.Core.Services;

namespace Shield.Tests;

/// <summary>The uninstaller's three jobs, run as a process the way the installer runs it.</summary>
public class UninstallerTests : DataFolderTest
{
    [Fact]
    public async Task Cleanup_restores_the_snapshot_stops_the_tray_and_clears_every_store()
    {
        // Both adapters currently point at loopback, while the snapshot says Ethernet was
        // automatic and Wi-Fi had two static servers.
        WriteAdapters(("Ethernet", false, ["127.0.0.1"], ["192.168.1.1"]), ("Wi-Fi", false, ["127.0.0.1"], []));
        new DnsSnapshotStore(NullLogger<DnsSnapshotStore>.Instance).Save(
        [
            new AdapterDnsState("Ethernet", "", [], [], WasAutomatic: true),
            new AdapterDnsState("Wi-Fi", "", ["9.9.9.9", "1.1.1.1"], [], WasAutomatic: false),
        ]);
        new TokenStore(NullLogger<TokenStore>.Instance).SetDeviceToken("t", Guid.NewGuid(), "doh.test", "Sam");
        new PolicyStore(NullLogger<PolicyStore>.Instance).Set(new Policy());
        new RecentEventsStore(NullLogger<RecentEventsStore>.Instance).Record("DNS_BLOCKED");
        // Both marker files are written so the clean-up has to remove them along with the store
        // files.
        InstallerStopMarker.Set(NullLogger.Instance);
        File.WriteAllText(DataFile("stop.marker"), "");
        // A process named Shield.Tray: a copy of sleep under that name.
        var tray = Path.Combine(Scratch, "Shield.Tray");
        // A copy of sleep under the name Shield.Tray is found by a lookup by process name, and
        // sleeping 60 seconds keeps it alive for the whole run.
        File.Copy("/bin/sleep", tray);
        using var trayProcess = Process.Start(tray, "60");

        var (exit, log) = await RunUninstaller();

        Assert.Equal(0, exit);
        Assert.Contains("terminated 1 Shield.Tray", log);
        Assert.True(trayProcess.HasExited);
        // The result follows the saved snapshot, so Wi-Fi regains its two servers instead of only
        // losing loopback.
        Assert.Equal(new Dictionary<string, string> { ["Ethernet"] = "dhcp", ["Wi-Fi"] = "9.9.9.9,1.1.1.1" }, Adapters());
        Assert.Empty(Directory.GetFiles(DataFolder));
    }

    [Fact]
    public async Task Cleanup_without_a_snapshot_recovers_only_loopback_adapters()
    {
        // Ethernet holds only loopback while Wi-Fi has a real server and no snapshot exists, so
        // loopback recovery has to decide each adapter alone.
        WriteAdapters(("Ethernet", false, ["127.0.0.1"], ["192.168.1.1"]), ("Wi-Fi", false, ["9.9.9.9"], []));

        var (exit, _) = await RunUninstaller();

        Assert.Equal(0, exit);
        // Ethernet falls back to DHCP, and Wi-Fi, which had no loopback, is left exactly as it
        // was.
        Assert.Equal(new Dictionary<string, string> { ["Ethernet"] = "dhcp", ["Wi-Fi"] = "9.9.9.9" }, Adapters());
    }

    [Fact]
    public async Task Installer_stop_sets_the_marker()
    {
        Assert.Equal(0, (await RunUninstaller("installer-stop")).Exit);
        Assert.True(File.Exists(DataFile("installer-stop.marker")));
    }

    [Fact]
    public async Task Check_without_enrollment_or_token_is_first_run_setup()
    {
        // With no enrollment in the registry, check counts as first-run setup: exit 0 and the
        // marker is written.
        Assert.Equal(0, (await RunUninstaller("check")).Exit);
        Assert.True(File.Exists(DataFile("installer-stop.marker")));

        File.Delete(DataFile("installer-stop.marker"));
        // The registry now names a server, but the token store is empty.
        WriteEnrollment("http://127.0.0.1:9/api/v1");
        var (exit, log) = await RunUninstaller("check");
        Assert.Equal(0, exit);
        Assert.Contains("holds no token", log);
        Assert.True(File.Exists(DataFile("installer-stop.marker")));
    }

    [Fact]
    public async Task Check_against_the_backend_answers_from_authentication_and_liveness()
    {
        // The seed is changed so the server reports the device as not live once the override code
        // is accepted.
        var server = await StartServer(seed => seed.Policy["deviceLive"] = false);
        var tokens = await Enroll(server);
        // The uninstaller reads the server address from the registry root, so it must match the
        // server just started.
        WriteEnrollment(server.ApiBaseUrl);
        try
        {
            // Authenticated with no code: a normal uninstall.
            Assert.Equal(1, (await RunUninstaller("check")).Exit);
            // A correct override code falls through to liveness, and the server has no endpoint left.
            Assert.Equal(0, (await RunUninstaller("check", "654321")).Exit);
            // A token the server refuses can't prove a live enrollment.
            tokens.UpdateDeviceToken("revoked");
            var (exit, log) = await RunUninstaller("check");
            Assert.Equal(0, exit);
            Assert.Contains("Refused { StatusCode = 401 }", log);
        }
        finally
        {
            await server.DisposeAsync();
        }
        // An unreachable server never yields a normal uninstall.
        Assert.Equal(0, (await RunUninstaller("check")).Exit);
    }
}
