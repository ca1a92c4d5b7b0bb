using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class EngineProfileTests
{
    private const string OtherAuth = """{"tokens":{"account_id":"acct-2"}}""";

    [Fact]
    public void CreateDefaultTakesTheHomeAndClientFromTheEnvironmentAndWarnsOfCodexHome()
    {
        using var sandbox = new Sandbox();
        Environment.SetEnvironmentVariable("CODEX_HOME", sandbox.Home);
        Environment.SetEnvironmentVariable("SWITCHBOARD_DESKTOP", Sandbox.Desktop);
        try
        {
            using var engine = SwitchboardEngine.CreateDefault();
            var diagnostics = engine.BuildDiagnostics();

            Assert.Equal(sandbox.Home, diagnostics.ConfigRoot);
            Assert.Equal(Sandbox.Desktop, diagnostics.InstallationSource);
            Assert.Contains(diagnostics.Warnings, w => w.Contains("CODEX_HOME"));
            Assert.EndsWith("CodexSwitchboard", engine.PrivateDataDirectory);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CODEX_HOME", null);
            Environment.SetEnvironmentVariable("SWITCHBOARD_DESKTOP", null);
        }
    }

    [Fact]
    public void DiagnosticsReportInstallationFilesAndTheRunningClient()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", "profile = \"work\"\n");
        using var engine = sandbox.Engine();

        var ready = engine.BuildDiagnostics();
        Assert.True(ready.InstallationConfirmed && ready.AuthenticationSupported && ready.ConfigurationSupported);
        Assert.Equal(DesktopRuntimeState.Ready, ready.RuntimeState);
        Assert.Contains(ready.Warnings, w => w.Contains("profile"));

        sandbox.StartDesktop();
        Assert.Equal(DesktopRuntimeState.Running, engine.BuildDiagnostics().RuntimeState);

        sandbox.Write("config.toml", "[broken");
        using var missing = sandbox.Engine(Path.Combine(sandbox.Root, "ChatGPT.exe"));
        var absent = missing.BuildDiagnostics();
        Assert.True(absent.InstallationMissing);
        Assert.False(absent.ConfigurationSupported);
        Assert.Contains("config.toml 格式无效。", absent.Errors);
    }

    [Fact]
    public void StartupCaptureSavesTheLiveFilesOnceAndTheSnapshotFindsThem()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var engine = sandbox.Engine();

        Assert.True(engine.EnsureStartupCapture().Created);
        Assert.False(engine.EnsureStartupCapture().Created);

        using var reopened = sandbox.Engine();
        var snapshot = reopened.GetSnapshot(true);
        var profile = Assert.Single(snapshot.Accounts);
        Assert.Equal("startup-capture", profile.SnapshotOrigin);
        Assert.True(SwitchboardEngine.IsCompleteProfile(profile));
        Assert.Equal(profile.Id, snapshot.CurrentAccountId);
        Assert.Null(snapshot.UnavailableBackups);
        Assert.DoesNotContain("token-1", File.ReadAllText(Path.Combine(sandbox.Data, "state.json")));
    }

    [Fact]
    public void CaptureOfAnEqualAccountFollowsTheDuplicateAction()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        using var engine = sandbox.Engine();
        var first = engine.CaptureCurrentAccount("一号", DuplicateAction.Create)!;

        Assert.Null(engine.CaptureCurrentAccount("取消", DuplicateAction.Cancel));
        var updated = engine.CaptureCurrentAccount("更新", DuplicateAction.Update)!;
        Assert.Equal(first.Id, updated.Id);
        Assert.NotEqual(first.SnapshotRevision, updated.SnapshotRevision);
        Assert.NotEqual(first.Id, engine.CaptureCurrentAccount("二号", DuplicateAction.Create)!.Id);
        Assert.Equal(new[] { "更新", "二号" }, engine.GetSnapshot(true).Accounts.Select(a => a.DisplayName));
        Assert.Throws<ArgumentException>(() => engine.CaptureCurrentAccount(" ", DuplicateAction.Create));
    }

    [Fact]
    public void ARelayNeedsACustomProviderAndItsProfileCanBeRefreshedRenamedAndDeleted()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", "model = \"o3\"\n");
        using var engine = sandbox.Engine();
        Assert.Throws<InvalidDataException>(() => engine.CaptureCurrentConfigurationAccount("中转", DuplicateAction.Create));

        sandbox.Write("config.toml", Sandbox.RelayConfig);
        var relay = engine.CaptureCurrentConfigurationAccount("中转", DuplicateAction.Create)!;
        Assert.Equal(relay.Id, engine.GetSnapshot(true).CurrentRelayId);

        sandbox.Write("config.toml", Sandbox.RelayConfig.Replace("relay.invalid", "relay2.invalid"));
        Assert.Null(engine.GetSnapshot(true).CurrentRelayId);
        engine.UpdateConfigurationAccountFromCurrent(relay.Id, null);
        Assert.Equal(relay.Id, engine.GetSnapshot(true).CurrentRelayId);
        Assert.Contains("relay2.invalid", engine.ReadSavedFile(relay.Id, "config.toml").Content);

        engine.RenameAccount(relay.Id, "新名称");
        Assert.Equal("新名称", engine.GetSnapshot(true).Accounts.Single().DisplayName);
        engine.DeleteAccount(relay.Id);
        Assert.Empty(engine.GetSnapshot(true).Accounts);
    }

    [Fact]
    public void AnAccountRefreshTakesTheLiveFilesAndKeepsItsId()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        using var engine = sandbox.Engine();
        var account = engine.CaptureCurrentAccount("账号", DuplicateAction.Create)!;
        sandbox.Write("auth.json", OtherAuth);
        Assert.Null(engine.GetSnapshot(true).CurrentAccountId);

        engine.UpdateAccountFromCurrent(account.Id, "改名");

        var snapshot = engine.GetSnapshot(true);
        Assert.Equal(account.Id, snapshot.CurrentAccountId);
        Assert.Equal("改名", snapshot.Accounts.Single().DisplayName);
    }

    [Fact]
    public void OnlyOneKeyRelayIsKeptAndAStaleKeyChangeIsRefused()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var engine = sandbox.Engine();
        engine.SaveAccapiAccount("旧", "key-one");
        var saved = engine.SaveAccapiAccount("新", "key-two");

        var profile = Assert.Single(engine.GetSnapshot(true).Accounts);
        Assert.True(engine.IsSavedAccapi(profile));
        var revision = engine.ReadSavedFile(saved.Id, "config.toml").Revision;
        engine.UpdateAccapiKey(saved.Id, "key-three", revision);
        Assert.Contains("key-three", engine.ReadSavedFile(saved.Id, "config.toml").Content);
        Assert.Throws<InvalidOperationException>(() => engine.UpdateAccapiKey(saved.Id, "key-four", revision));
    }

    [Fact]
    public void SavedFilesAreReadValidatedAndSavedAgainstTheirRevision()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var engine = sandbox.Engine();
        var account = engine.CaptureCurrentAccount("账号", DuplicateAction.Create)!;

        Assert.Equal(new[] { "auth.json", "config.toml" }, engine.GetSavedFileNames(account.Id));
        var auth = engine.ReadSavedFile(account.Id);
        Assert.Equal(("auth.json", Sandbox.Auth), (auth.FileName, auth.Content));

        Assert.Throws<InvalidDataException>(() => engine.SaveSavedFile(account.Id, "model = ", auth.Revision, "config.toml"));
        engine.SaveSavedFile(account.Id, "model = \"o3\"\n", auth.Revision, "config.toml");
        var config = engine.ReadSavedFile(account.Id, "config.toml");
        Assert.Equal("model = \"o3\"\n", config.Content);
        Assert.NotEqual(auth.Revision, config.Revision);
        Assert.Throws<InvalidOperationException>(() => engine.SaveSavedFile(account.Id, "{}", auth.Revision));
    }
}
