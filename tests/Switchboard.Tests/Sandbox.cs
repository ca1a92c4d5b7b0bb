using System.Diagnostics;
using System.Text;
using Switchboard.App;
using Switchboard.Core;
using Xunit;

// The desktop stand-in is one process name for the whole machine, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Switchboard.Tests;

/// <summary>
/// A client home and a private data folder under the temporary folder. XDG_DATA_HOME points there
/// too, so the DPAPI stand-in's key and the App's own data never reach the real home.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public const string Auth = """{"OPENAI_API_KEY":null,"tokens":{"account_id":"acct-1","access_token":"token-1"}}""";
    public const string RelayConfig = """
        model = "gpt-5"
        model_provider = "relay"

        [model_providers.relay]
        name = "Relay"
        base_url = "https://relay.invalid/v1"
        wire_api = "responses"
        requires_openai_auth = true
        """;
    public const string OtherAuth = """{"tokens":{"account_id":"acct-2"}}""";
    public const string OfficialConfig = "model = \"o3\"\n";
    public const string CustomConfig = """
        model = "o3"
        model_provider = "mine"

        [model_providers.mine]
        name = "Mine"
        base_url = "https://mine.invalid/v1"
        requires_openai_auth = true
        """;

    private readonly List<Process> _started = new();

    public Sandbox()
    {
        Root = Directory.CreateTempSubdirectory("switchboard-").FullName;
        Home = Path.Combine(Root, "home");
        Data = Path.Combine(Root, "xdg", "CodexSwitchboard");
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
    }

    public string Root { get; }
    public string Home { get; }
    public string Data { get; }

    /// <summary>The desktop stand-in, found by walking up from the test output to the checkout.</summary>
    public static string Desktop { get; } = FindDesktop();

    private static string FindDesktop()
    {
        var relative = Path.Combine("stubs", "desktop", "ChatGPT");
        for (var folder = AppContext.BaseDirectory; folder is not null; folder = Path.GetDirectoryName(folder))
            if (File.Exists(Path.Combine(folder, relative))) return Path.Combine(folder, relative);
        throw new FileNotFoundException(relative);
    }

    public SwitchboardEngine Engine(string? desktop = null) => new(Home, Data, desktop ?? Desktop);

    /// <summary>The adapter over the default engine, as App.OnStartup builds it.</summary>
    public EngineSwitchboardCoreAdapter Adapter(string? desktop = null)
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", Home);
        Environment.SetEnvironmentVariable("SWITCHBOARD_DESKTOP", desktop ?? Desktop);
        return new EngineSwitchboardCoreAdapter(SwitchboardEngine.CreateDefault());
    }

    public void Write(string name, string text) => File.WriteAllText(Path.Combine(Home, name), text);

    public string Read(string name) => File.ReadAllText(Path.Combine(Home, name));

    public bool Exists(string name) => File.Exists(Path.Combine(Home, name));

    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    public static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    /// <summary>Starts the desktop stand-in and waits until its process name can be seen.</summary>
    public Process StartDesktop()
    {
        var process = Process.Start(new ProcessStartInfo(Desktop) { UseShellExecute = false })!;
        _started.Add(process);
        for (var i = 0; i < 50 && Process.GetProcessesByName("ChatGPT").All(p => p.Id != process.Id); i++) Thread.Sleep(100);
        return process;
    }

    /// <summary>Ends stand-ins that appeared since the given ids were taken, as a launch started them.</summary>
    public static void EndDesktopsExcept(IReadOnlySet<int> before)
    {
        foreach (var process in Process.GetProcessesByName("ChatGPT").Where(p => !before.Contains(p.Id)))
            process.Kill(true);
    }

    public static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static IReadOnlySet<int> RunningDesktops() => Process.GetProcessesByName("ChatGPT").Select(p => p.Id).ToHashSet();

    public void Dispose()
    {
        foreach (var process in _started.Where(p => !p.HasExited)) process.Kill(true);
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Environment.SetEnvironmentVariable("SWITCHBOARD_DESKTOP", null);
        Environment.SetEnvironmentVariable("SWITCHBOARD_UPDATE_FEED", null);
        Directory.Delete(Root, true);
    }
}
