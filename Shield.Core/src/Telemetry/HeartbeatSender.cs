/*
 * Sends one heartbeat for an enrolled device: SendAsync builds a request from the assembly version
 * and the first active network interface, posts it through the API client, and stores any DoH
 * hostname the server returns in the token store. A 401 or 403 clears the stored tokens, while
 * other API failures are logged and rethrown to the caller.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Shield.Core.Models;
using Shield.Core.Services;

namespace Shield.Core.Telemetry;

/// <summary>Concrete heartbeat sender.</summary>
[SupportedOSPlatform("windows")]
public sealed class HeartbeatSender : IHeartbeatSender
{
    private readonly IApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly ILogger<HeartbeatSender> _log;
    private readonly string _appVersion;

    public HeartbeatSender(IApiClient api, ITokenStore tokens, ILogger<HeartbeatSender> log)
    {
        _api = api;
        _tokens = tokens;
        _log = log;
        // Falls back to "0.1.0" when the assembly carries no version.
        _appVersion = typeof(HeartbeatSender).Assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    public async Task<HeartbeatResponse?> SendAsync(CancellationToken ct = default)
    {
        if (!_tokens.IsEnrolled)
        {
            _log.LogDebug("HeartbeatSender: skipped — not enrolled");
            return null;
        }

        var req = new HeartbeatRequest
        {
            AppVersion = _appVersion,
            BatteryPct = null,
            NetworkType = DescribeNetwork(),
        };

        try
        {
            // Exceptions other than ApiException pass straight to the caller without being logged
            // here.
            var resp = await _api.HeartbeatAsync(req, ct).ConfigureAwait(false);
            // A null or whitespace hostname keeps the value already stored.
            if (!string.IsNullOrWhiteSpace(resp.DohHostname))
            {
                _tokens.UpdateDohHostname(resp.DohHostname);
            }
            _log.LogDebug("Heartbeat OK dohHostname={Doh}", resp.DohHostname ?? "(unchanged)");
            return resp;
        }
        catch (ApiException ex) when (ex.StatusCode is 401 or 403)
        {
            _log.LogWarning("Heartbeat auth failed ({Status}) — device must be re-paired", ex.StatusCode);
            // Clearing the tokens and returning null means an auth rejection never reaches the
            // caller as an exception.
            _tokens.Clear();
            return null;
        }
        catch (ApiException ex)
        {
            _log.LogWarning(ex, "Heartbeat failed status={Status} trace={Trace}", ex.StatusCode, ex.TraceId);
            throw;
        }
    }

    private static string DescribeNetwork()
    {
        try
        {
            // Takes the first interface that is up and is neither loopback nor tunnel, so when
            // Wi-Fi and Ethernet are both up, enumeration order decides which is reported.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .FirstOrDefault();
            // With no qualifying interface, active is null and the result is "offline".
            return active?.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "ethernet",
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                null => "offline",
                _ => "other",
            };
        }
        catch
        {
            // Any exception during enumeration is reported as "unknown" rather than failing the
            // heartbeat.
            return "unknown";
        }
    }
}
