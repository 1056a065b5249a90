using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Shield.Core.Models;
using Shield.Core.Services;
using ShieldServer;

// Many tests share the machine's data folder, the netsh state and fixed ports: run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shield.Tests;

/// <summary>Empties the data folder before and after each test that touches it.</summary>
public abstract class DataFolderTest : IDisposable
{
    protected static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Shield");

    /// <summary>A netsh stand-in state file and registry root of this test's own.</summary>
    protected readonly string Scratch = Directory.CreateTempSubdirectory("shield-test-").FullName;

    protected DataFolderTest()
    {
        Clean();
        Environment.SetEnvironmentVariable("SHIELD_NETSH_STATE", NetshState);
        Environment.SetEnvironmentVariable("SHIELD_REGISTRY_ROOT", Path.Combine(Scratch, "registry"));
        var netsh = Path.Combine(RepoRoot, "stubs", "netsh");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(netsh)) Environment.SetEnvironmentVariable("PATH", netsh + Path.PathSeparator + path);
    }

    protected string NetshState => Path.Combine(Scratch, "netsh.json");

    public virtual void Dispose()
    {
        Clean();
        Directory.Delete(Scratch, recursive: true);
        GC.SuppressFinalize(this);
    }

    private static void Clean()
    {
        if (Directory.Exists(DataFolder))
            foreach (var file in Directory.GetFiles(DataFolder)) File.Delete(file);
    }

    protected static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Shield.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    protected static string DataFile(string name) => Path.Combine(DataFolder, name);

    /// <summary>Writes the netsh stand-in's adapters: name → (ipv4 on DHCP, static servers, DHCP servers).</summary>
    protected void WriteAdapters(params (string Name, bool Dhcp, string[] Static, string[] FromDhcp)[] adapters)
    {
        var state = new JsonObject();
        foreach (var a in adapters)
            state[a.Name] = new JsonObject
            {
                ["ipv4"] = new JsonObject
                {
                    ["dhcp"] = a.Dhcp,
                    ["static"] = new JsonArray([.. a.Static.Select(s => JsonValue.Create(s))]),
                    ["dhcpServers"] = new JsonArray([.. a.FromDhcp.Select(s => JsonValue.Create(s))]),
                },
            };
        File.WriteAllText(NetshState, state.ToJsonString());
    }

    /// <summary>IPv4 of each adapter as the netsh stand-in holds it: "dhcp" or the static list.</summary>
    protected Dictionary<string, string> Adapters() =>
        JsonNode.Parse(File.ReadAllText(NetshState))!.AsObject().ToDictionary(
            a => a.Key,
            a => (bool?)a.Value!["ipv4"]!["dhcp"] == true ? "dhcp" : string.Join(",", a.Value!["ipv4"]!["static"]!.AsArray()));

    /// <summary>Records a registry enrollment the way the installer does.</summary>
    protected void WriteEnrollment(string server)
    {
        var key = Path.Combine(Scratch, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Shield");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "ApiBaseUrl"), server);
        File.WriteAllText(Path.Combine(key, "DeviceId"), Guid.NewGuid().ToString());
    }

    /// <summary>Runs the built uninstaller as the installer does; its log is on stderr.</summary>
    protected static async Task<(int Exit, string Log)> RunUninstaller(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Shield.Uninstaller.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var log = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, log);
    }

    /// <summary>The backend stand-in on free loopback ports, with the seed shipped beside it.</summary>
    protected static Task<StubServer> StartServer(Action<Seed>? change = null, string? pem = null)
    {
        var seed = Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        change?.Invoke(seed);
        return StubServer.StartAsync(seed, 0, 0, 0, pem ?? Path.Combine(Path.GetTempPath(), $"shield-test-{Guid.NewGuid():N}.pem"));
    }

    /// <summary>A device enrolled with the stand-in: its token is stored in the real TokenStore.</summary>
    protected static async Task<TokenStore> Enroll(StubServer server, string code = "111111")
    {
        var tokens = new TokenStore(NullLogger<TokenStore>.Instance);
        var enrolled = await Api(server, tokens).EnrollAsync(code);
        tokens.SetDeviceToken(enrolled.DeviceToken, enrolled.DeviceId, enrolled.DohHostname, enrolled.ChildName);
        return tokens;
    }

    protected static ApiClient Api(StubServer server, ITokenStore tokens, HttpMessageHandler? handler = null) =>
        new(handler is null ? new HttpClient() : new HttpClient(handler), tokens,
            Microsoft.Extensions.Options.Options.Create(new ShieldApiOptions { ApiBaseUrl = server.ApiBaseUrl }),
            NullLogger<ApiClient>.Instance);
}
