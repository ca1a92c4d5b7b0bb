/*
 * Each test builds an engine over a sandbox and checks one group of branches: diagnostics of
 * installation, files and running client, the duplicate choices when capturing an account, apply
 * refusals, and closing the client for the launcher.
 */
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

/// <summary>The engine's refusals and branches that the adapter tests do not reach.</summary>
public class EngineTests
{
    [Fact]
    public void DiagnosticsReportInstallationFilesAndTheRunningClient()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        // A profile line is accepted but brings a warning in diagnostics.
        sandbox.Write("config.toml", "profile = \"work\"\n");
        using var engine = sandbox.Engine();

        var ready = engine.BuildDiagnostics();
        Assert.True(ready.InstallationConfirmed && ready.AuthenticationSupported && ready.ConfigurationSupported);
        Assert.Equal(DesktopRuntimeState.Ready, ready.RuntimeState);
        Assert.Contains(ready.Warnings, w => w.Contains("profile"));

        sandbox.StartDesktop();
        Assert.Equal(DesktopRuntimeState.Running, engine.BuildDiagnostics().RuntimeState);

        // Broken TOML and an installation path the test expects to be missing show up as
        // unsupported configuration, a missing installation and the 格式无效 error.
        sandbox.Write("config.toml", "[broken");
        using var missing = sandbox.Engine(Path.Combine(sandbox.Root, "ChatGPT.exe"));
        var absent = missing.BuildDiagnostics();
        Assert.True(absent.InstallationMissing);
        Assert.False(absent.ConfigurationSupported);
        Assert.Contains("config.toml 格式无效。", absent.Errors);
    }

    [Fact]
    public void CaptureOfAnEqualAccountFollowsTheDuplicateAction()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        using var engine = sandbox.Engine();
        var first = engine.CaptureCurrentAccount("一号", DuplicateAction.Create)!;

        // For an account equal to a saved one, Cancel returns null, Update keeps the id while
        // changing the name and snapshot revision, and Create adds a second entry anyway.
        Assert.Null(engine.CaptureCurrentAccount("取消", DuplicateAction.Cancel));
        var updated = engine.CaptureCurrentAccount("更新", DuplicateAction.Update)!;
        Assert.Equal(first.Id, updated.Id);
        Assert.NotEqual(first.SnapshotRevision, updated.SnapshotRevision);
        Assert.NotEqual(first.Id, engine.CaptureCurrentAccount("二号", DuplicateAction.Create)!.Id);
        // The first account carries the name from the update, so the list reads 更新 then 二号.
        Assert.Equal(new[] { "更新", "二号" }, engine.GetSnapshot(true).Accounts.Select(a => a.DisplayName));
        // A blank name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => engine.CaptureCurrentAccount(" ", DuplicateAction.Create));
    }

    [Fact]
    public void ApplyIsRefusedAfterAChangeWhileTheClientRunsAndForADiscardedPreview()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var engine = sandbox.Engine();
        var account = engine.CaptureCurrentAccount("账号", DuplicateAction.Create)!;
        sandbox.Write("auth.json", Sandbox.OtherAuth);
        sandbox.Write("config.toml", Sandbox.OfficialConfig);

        var changed = engine.PreviewSavedProfile(account.Id);
        // Changing the live config after the preview makes apply fail with an 已改变 error.
        sandbox.Write("config.toml", "model = \"o4\"\n");
        Assert.Contains("已改变", engine.ApplyPreview(changed.Id).Errors.Single());

        var discarded = engine.PreviewSavedProfile(account.Id);
        engine.DiscardPreview(discarded.Id);
        Assert.False(engine.ApplyPreview(discarded.Id).Success);

        var running = engine.PreviewSavedProfile(account.Id);
        // Starting the client after the preview makes apply fail with 仍在运行 and a new preview not
        // applicable; none of these refusals wrote config.toml or made a backup.
        sandbox.StartDesktop();
        Assert.Contains("仍在运行", engine.ApplyPreview(running.Id).Errors.Single());
        Assert.False(engine.PreviewSavedProfile(account.Id).CanApply);
        Assert.Equal("model = \"o4\"\n", sandbox.Read("config.toml"));
        Assert.Empty(engine.GetSnapshot(false).Backups);
    }

    [Fact]
    public void CloseAsksForConfirmationAndRefusesAChangedLauncherRevision()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.CustomConfig);
        using var engine = sandbox.Engine();
        engine.SaveLauncherRelay("中转", "key-one");
        var relay = engine.GetLauncherRelayProfile()!;
        var desktop = sandbox.StartDesktop();

        // Without confirmation the call only asks, and the client keeps running.
        var ask = engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, relay.SnapshotRevision, false);
        Assert.True(ask.ConfirmationRequired);
        Assert.False(desktop.HasExited);

        // A revision other than the saved one is refused even with confirmation: the result is
        // neither closed nor a request to confirm.
        var stale = engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, "old-revision", true);
        Assert.False(stale.Closed || stale.ConfirmationRequired);
        Assert.False(desktop.HasExited);
        // Closing for a restore with an id of no backup made in this test does not close the
        // client.
        Assert.False(engine.CloseDesktopForRestore("20240101120000123-1a2b3c4d", true).Closed);

        // The current revision with confirmation closes the client, which exits within five
        // seconds.
        Assert.True(engine.CloseDesktopForRelay(null, null, CancellationToken.None, relay.Id, relay.SnapshotRevision, true).Closed);
        Assert.True(desktop.WaitForExit(5000));
    }
}
