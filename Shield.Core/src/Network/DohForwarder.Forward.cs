/*
 * Answers one DNS query taken from a received datagram and sends the reply back to its sender.
 * Names of the DoH host or the API host go through BootstrapAsync; every other name is posted as
 * raw DNS wire bytes to the DoH host's /dns-query endpoint with the device's bearer token. The
 * reply is sent back through the shared socket, which is read under _gate. Every failure ends in a
 * rate-limited warning and no reply, and no exception leaves the method.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Shield.Core.Network;

public sealed partial class DohForwarder
{
    /// <summary>
    /// One instance serves as both Content-Type and Accept, because the query and the answer are
    /// both DNS wire-format messages passed through without parsing.
    /// </summary>
    private static readonly MediaTypeWithQualityHeaderValue DnsMessage = new("application/dns-message");

    /// <summary>
    /// Answers one query: bootstrap names (the DoH and API hosts) through the bootstrap servers,
    /// everything else through the DoH upstream with the device token. Runs fire-and-forget, so it
    /// never throws; a query it cannot answer gets no answer.
    /// </summary>
    private async Task ForwardOneAsync(UdpReceiveResult datagram, CancellationToken ct)
    {
        try
        {
            var query = datagram.Buffer;
            // The host is read once, so the bootstrap check and the request URL see the same value
            // even if the token store changes it meanwhile.
            var dohHost = _tokens.DohHostname;
            byte[]? answer;
            // These names skip the DoH path because a request to dohHost can only be made once
            // dohHost itself has been resolved.
            if (IsBootstrapName(ParseQName(query), dohHost, _apiHost))
            {
                answer = await BootstrapAsync(query, ct).ConfigureAwait(false);
            }
            else
            {
                var token = _tokens.AccessToken;
                // With no token or no host nothing is sent, so the querying client gets no reply
                // and runs into its own timeout.
                if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(dohHost))
                {
                    WarnRateLimited("not enrolled, query dropped");
                    return;
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{Normalize(dohHost)}/dns-query")
                {
                    Content = new ByteArrayContent(query),
                };
                request.Content.Headers.ContentType = DnsMessage;
                request.Headers.Accept.Add(DnsMessage);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                // An error status is not relayed as a DNS answer; the client gets silence, just as
                // for a dropped query.
                if (!response.IsSuccessStatusCode)
                {
                    WarnRateLimited($"DoH upstream answered {(int)response.StatusCode}");
                    return;
                }
                answer = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }

            // Only the bootstrap branch can leave this null, because ReadAsByteArrayAsync always
            // returns an array.
            if (answer is null)
            {
                WarnRateLimited("no bootstrap server answered");
                return;
            }
            UdpClient? socket;
            // The socket is copied under the lock, and a null socket means the answer is dropped.
            lock (_gate) { socket = _socket; }
            if (socket is not null)
            {
                await socket.SendAsync(answer, datagram.RemoteEndPoint, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException thrown when ct was not cancelled, such
            // as an HttpClient timeout.
            WarnRateLimited($"forwarding failed: {ex.Message}");
        }
    }
}
