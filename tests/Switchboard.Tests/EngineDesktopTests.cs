using System.Diagnostics;
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class EngineDesktopTests
{
    private const string Live = """
        model = "o3"
        model_provider = "mine"

        [model_providers.mine]
        name = "Mine"
        base_url = "https://mine.invalid/v1"
        requires_openai_auth = true
        """;

    [Fact]
    public void OpenDesktopStartsTheClientThatCloseThenEnds()
    {
        using var sandbox = new Sandbox();
        using var engine = sandbox.Engine();
        var before = Sandbox.RunningDesktops();
        try
        {
            Assert.True(engine.OpenDesktop().Requested);
            for (var i = 0; i < 50 && engine.BuildDiagnostics().RuntimeState != DesktopRuntimeState.Running; i++) Thread.Sleep(100);
            Assert.Equal(DesktopRuntimeState.Running, engine.BuildDiagnostics().RuntimeState);

            var close = engine.CloseDesktopForRelay(null, null, CancellationToken.None, null, null, true);

            Assert.True(close.Closed);
            Assert.Equal(DesktopRuntimeState.Ready, engine.BuildDiagnostics().RuntimeState);
        }
        finally { Sandbox.EndDesktopsExcept(before); }
    }

    [Fact]
    public void SwitchAndOpenRunsTheHookAfterTheApplyAndRefusesWithoutAnInstalledClient()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Live);
        using var engine = sandbox.Engine();
        var account = engine.CaptureCurrentAccount("账号", DuplicateAction.Create)!;
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        var launched = new List<string>();
        string? seenAtHook = null;

        var result = engine.ApplySavedProfileAndOpen(engine.PreviewSavedProfile(account.Id).Id, new Launcher(launched),
            () => seenAtHook = sandbox.Read("config.toml"));

        Assert.True(result.Apply.Success && result.Launch!.Requested);
        Assert.Equal(new[] { Sandbox.Desktop }, launched);
        Assert.Contains("mine.invalid", seenAtHook);

        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var uninstalled = sandbox.Engine(Path.Combine(sandbox.Root, "ChatGPT.exe"));
        var preview = uninstalled.PreviewSavedProfile(account.Id);
        Assert.Throws<DesktopInstallationRequiredException>(() => uninstalled.ApplySavedProfileAndOpen(preview.Id, new Launcher(launched)));
        Assert.Equal(Sandbox.RelayConfig, sandbox.Read("config.toml"));
        Assert.Single(launched);
    }

    [Fact]
    public void TheLauncherLogsInEntersAsGuestOrOfficialRestoresTheOriginalAndLogsOut()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", "forced_login_method = \"chatgpt\"\n" + Live);
        using var engine = sandbox.Engine();
        Assert.True(engine.PrepareLauncherLogin().Allowed);
        Assert.False(engine.PrepareLauncherEntry(true).HasRelay);

        var relay = engine.SaveLauncherRelay("中转", "key-one");
        Assert.Equal(relay.Id, engine.GetLauncherRelayProfile()!.Id);
        Assert.False(engine.PrepareLauncherRestore().Ready);

        var guest = engine.PreviewLauncherRelay(true);
        Assert.Contains(guest.BlockReasons, r => r.Contains("官方登录"));
        sandbox.Write("config.toml", Live);
        Assert.False(engine.PrepareLauncherEntry(true).AlreadyApplied);
        Assert.True(engine.ApplyPreview(engine.PreviewLauncherRelay(true).Id).Success);
        Assert.True(engine.PrepareLauncherEntry(true).AlreadyApplied);
        Assert.Contains("key-one", sandbox.Read("config.toml"));

        Assert.True(engine.ApplyPreview(engine.PreviewLauncherRelay(false).Id).Success);
        Assert.True(engine.PrepareLauncherEntry(false).AlreadyApplied);
        Assert.Contains("requires_openai_auth = true", sandbox.Read("config.toml"));

        var restore = engine.PrepareLauncherRestore();
        Assert.True(restore.Ready);
        var preview = engine.PreviewLauncherRestore(restore.BackupId!);
        Assert.Equal("config.toml", preview.FileChanges.Single().RelativePath);
        Assert.True(engine.ApplyRestore(preview.Id).Success);
        Assert.Equal(Live, sandbox.Read("config.toml"));
        Assert.Equal(Sandbox.Auth, sandbox.Read("auth.json"));
        Assert.False(engine.PrepareLauncherRestore().Ready);

        engine.ClearLauncherRelay();
        Assert.Null(engine.GetLauncherRelayProfile());
        Assert.Empty(engine.GetSnapshot(true).Accounts);
    }

    [Fact]
    public void CloseAsksForConfirmationAndRefusesAChangedLauncherRevision()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Live);
        using var engine = sandbox.Engine();
        var relay = engine.SaveLauncherRelay("中转", "key-one");
        var desktop = sandbox.StartDesktop();

        var ask = engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, relay.SnapshotRevision, false);
        Assert.True(ask.ConfirmationRequired);
        Assert.False(desktop.HasExited);

        var stale = engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, "old-revision", true);
        Assert.False(stale.Closed || stale.ConfirmationRequired);
        Assert.False(desktop.HasExited);
        Assert.False(engine.CloseDesktopForRestore("20240101120000123-1a2b3c4d", true).Closed);

        Assert.True(engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, relay.SnapshotRevision, true).Closed);
        Assert.True(desktop.WaitForExit(5000));
    }

    private sealed class Launcher(List<string> launched) : IDesktopLauncher
    {
        public void Launch(string executablePath) => launched.Add(executablePath);
    }
}
