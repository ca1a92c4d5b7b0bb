/*
 * Checks the App's updater against a local FileServer feed: finding a newer release, downloading
 * and verifying its installer, treating an unset feed as up to date, failing on an unreachable
 * one, and reporting the result of a started installer to a later instance.
 */
using System.Security.Cryptography;
using Switchboard.App;
using Switchboard.Stubs;
using Xunit;

namespace Switchboard.Tests;

public class ApplicationUpdateTests
{
    [Fact]
    public async Task ANewerReleaseIsFoundAndOnlyAMatchingInstallerIsKept()
    {
        using var sandbox = new Sandbox();
        var served = Directory.CreateDirectory(Path.Combine(sandbox.Root, "served")).FullName;
        using var server = new FileServer(served, Sandbox.FreePort());
        var installer = RandomNumberGenerator.GetBytes(64);
        File.WriteAllBytes(Path.Combine(served, "setup.msi"), installer);
        // The feed gives the installer URL and its SHA-256 as hex, which DownloadAsync compares
        // with the bytes it fetches; $$$ lets single braces stay literal JSON.
        File.WriteAllText(Path.Combine(served, "feed.json"),
            $$$"""{"desktop":{"version":"1.2.0","installer":"{{{server.BaseUrl}}}setup.msi","sha256":"{{{Convert.ToHexString(SHA256.HashData(installer))}}}"}}""");
        Environment.SetEnvironmentVariable("SWITCHBOARD_UPDATE_FEED", server.BaseUrl + "feed.json");
        using var update = new ApplicationUpdate(UpdateEdition.Desktop, "1.0.0");

        var check = await update.CheckAsync(CancellationToken.None);

        Assert.False(check.Failed);
        Assert.Equal("1.2.0", check.Release!.Version);
        Assert.Equal(installer, File.ReadAllBytes(await update.DownloadAsync(check.Release, CancellationToken.None)));
        // A release whose hash does not match the downloaded bytes throws InvalidDataException
        // instead of returning a path.
        await Assert.ThrowsAsync<InvalidDataException>(() => update.DownloadAsync(check.Release with { Sha256 = "00" }, CancellationToken.None));
        // An instance already at the feed's version gets neither a release nor a failure.
        using var current = new ApplicationUpdate(UpdateEdition.Desktop, "1.2.0");
        Assert.Equal(new UpdateCheckResult(false, null), await current.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task NoFeedCountsAsCurrentAndAnUnreachableFeedFails()
    {
        using var sandbox = new Sandbox();
        using var unset = new ApplicationUpdate(UpdateEdition.Desktop, "1.0.0");
        Assert.Equal(new UpdateCheckResult(false, null), await unset.CheckAsync(CancellationToken.None));

        // The test expects no listener on this port, so the check fails rather than reporting up
        // to date.
        Environment.SetEnvironmentVariable("SWITCHBOARD_UPDATE_FEED", $"http://127.0.0.1:{Sandbox.FreePort()}/feed.json");
        using var unreachable = new ApplicationUpdate(UpdateEdition.Desktop, "1.0.0");
        Assert.True((await unreachable.CheckAsync(CancellationToken.None)).Failed);
    }

    [Fact]
    public void TheOutcomeOfAStartedInstallerIsToldOnce()
    {
        using var sandbox = new Sandbox();
        var release = new UpdateRelease("1.2.0", "", "");
        using (var update = new ApplicationUpdate(UpdateEdition.Desktop, "1.0.0"))
            update.StartInstaller(release, "/bin/true");

        // The started installer is remembered across instances: a later one at 1.2.0 reports the
        // update once, and one still at 1.0.0 after another start reports 未完成.
        using var updated = new ApplicationUpdate(UpdateEdition.Desktop, "1.2.0");
        Assert.Equal("已更新到 v1.2.0。", updated.ConsumeOutcome());
        Assert.Null(updated.ConsumeOutcome());

        updated.StartInstaller(release, "/bin/true");
        using var unchanged = new ApplicationUpdate(UpdateEdition.Desktop, "1.0.0");
        Assert.Contains("未完成", unchanged.ConsumeOutcome());
    }
}
