// Plain stand-in for the Shield backend (device API, DoH resolver) and for the plain DNS resolvers
// the DoH forwarder bootstraps through. Loopback only; state comes from a seed file.
// Usage: ShieldServer [--seed seed.json] [--api 5080] [--doh 5443] [--dns 5353] [--pem path]
using ShieldServer;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var seed = Seed.Load(Arg("--seed", Path.Combine(AppContext.BaseDirectory, "seed.json")));
await using var server = await StubServer.StartAsync(
    seed,
    int.Parse(Arg("--api", "5080")),
    int.Parse(Arg("--doh", "5443")),
    int.Parse(Arg("--dns", "5353")),
    Arg("--pem", Path.Combine(Path.GetTempPath(), "shield-stub-cert.pem")));

Console.WriteLine($"API      {server.ApiBaseUrl}");
Console.WriteLine($"DoH      https://{server.DohHostname}/dns-query");
Console.WriteLine($"UDP DNS  127.0.0.1:{server.DnsPort}");
Console.WriteLine($"PEM      {server.PemPath}  (clients: SSL_CERT_FILE={server.PemPath})");
Console.WriteLine("Ctrl+C stops.");
await server.WaitForShutdownAsync();
