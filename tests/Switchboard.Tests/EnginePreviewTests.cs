using System.Net;
using System.Net.Sockets;
using Switchboard.Core;
using Switchboard.Stubs;
using Xunit;

namespace Switchboard.Tests;

public class EnginePreviewTests
{
    private const string OfficialConfig = "model = \"o3\"\n";
    private const string OtherAuth = """{"tokens":{"account_id":"acct-2"}}""";

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A saved account on the relay, then live files of another account on the official provider.</summary>
    private static (Sandbox Sandbox, SwitchboardEngine Engine, AccountProfile Account) SavedAccount()
    {
        var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        var engine = sandbox.Engine();
        var account = engine.CaptureCurrentAccount("账号", DuplicateAction.Create)!;
        sandbox.Write("auth.json", OtherAuth);
        sandbox.Write("config.toml", OfficialConfig);
        return (sandbox, engine, account);
    }

    [Fact]
    public void SwitchingToASavedAccountBacksUpThenWritesBothFiles()
    {
        var (sandbox, engine, account) = SavedAccount();
        using var _ = sandbox;
        using var __ = engine;

        var preview = engine.PreviewSavedProfile(account.Id);
        Assert.True(preview.CanApply);
        Assert.True(preview.RelayLoginReminder);
        Assert.All(preview.FileChanges, change => Assert.Equal(FileChangeState.WouldUpdate, change.State));

        var result = engine.ApplyPreview(preview.Id);

        Assert.True(result.Success);
        Assert.Equal(Sandbox.Auth, sandbox.Read("auth.json"));
        Assert.Contains("model_provider = \"relay\"", sandbox.Read("config.toml"));
        Assert.StartsWith(OfficialConfig, sandbox.Read("config.toml"));
        var snapshot = engine.GetSnapshot(false);
        Assert.Equal(account.Id, snapshot.CurrentAccountId);
        Assert.Equal(result.BackupId, Assert.Single(snapshot.Backups).Id);
        Assert.True(snapshot.Accounts.Single().LastUsedAt > account.LastUsedAt);
        Assert.False(engine.ApplyPreview(preview.Id).Success);
    }

    [Fact]
    public void RelayAndGuestSwitchesKeepTheLiveAuthentication()
    {
        var (sandbox, engine, account) = SavedAccount();
        using var _ = sandbox;
        using var __ = engine;

        Assert.True(engine.ApplyPreview(engine.PreviewRelayProfile(account.Id).Id).Success);
        Assert.Equal(OtherAuth, sandbox.Read("auth.json"));
        Assert.Contains("requires_openai_auth = true", sandbox.Read("config.toml"));

        var guest = engine.PreviewGuestProfile(account.Id);
        Assert.False(guest.RelayLoginReminder);
        Assert.True(engine.ApplyPreview(guest.Id).Success);
        Assert.Contains("requires_openai_auth = false", sandbox.Read("config.toml"));
        Assert.True(engine.GetSnapshot(true).CurrentGuestMode);
    }

    [Fact]
    public void GuestDesktopTurnsOffOfficialAuthAndIsBlockedOnTheOfficialProvider()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var engine = sandbox.Engine();

        Assert.True(engine.ApplyPreview(engine.PreviewGuestDesktop().Id).Success);
        Assert.Contains("requires_openai_auth = false", sandbox.Read("config.toml"));

        sandbox.Write("config.toml", OfficialConfig);
        var blocked = engine.PreviewGuestDesktop();
        Assert.False(blocked.CanApply);
        Assert.Contains(blocked.BlockReasons, r => r.Contains("官方提供方"));
    }

    [Fact]
    public void ServicesAndModelsApplyAloneOrTogetherAndAreDetected()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", OfficialConfig);
        using var engine = sandbox.Engine();
        var service = new ServiceProfile("s1", "Mine", "mine", "http://127.0.0.1:9/v1", null, new Dictionary<string, string>(), DateTimeOffset.UtcNow);
        engine.SaveService(service);
        engine.SaveModel(new ModelProfile("m1", "s1", "mine-large", new Dictionary<string, string>(), "manual", DateTimeOffset.UtcNow));
        engine.SaveModel(new ModelProfile("m2", "s1", "mine-small", new Dictionary<string, string>(), "manual", DateTimeOffset.UtcNow));

        Assert.True(engine.ApplyPreview(engine.Preview(new ChangeRequest(null, "s1", null, false, true, false)).Id).Success);
        Assert.Equal(("s1", (string?)null), (engine.GetSnapshot(true).CurrentServiceId, engine.GetSnapshot(true).CurrentModelId));
        Assert.True(engine.ApplyPreview(engine.Preview(new ChangeRequest(null, null, "m1", false, false, true)).Id).Success);
        Assert.Equal("m1", engine.GetSnapshot(true).CurrentModelId);

        sandbox.Write("config.toml", OfficialConfig);
        Assert.True(engine.ApplyPreview(engine.Preview(new ChangeRequest(null, "s1", "m2", false)).Id).Success);
        var snapshot = engine.GetSnapshot(true);
        Assert.Equal(("s1", "m2"), (snapshot.CurrentServiceId!, snapshot.CurrentModelId!));

        engine.DeleteService("s1");
        Assert.Empty(engine.GetSnapshot(true).Models);
    }

    [Fact]
    public async Task ASyncedCatalogIsSavedKeepingTheIdsThatStayAndAFailedSyncIsAResult()
    {
        using var sandbox = new Sandbox();
        var served = Directory.CreateDirectory(Path.Combine(sandbox.Root, "served", "v1")).FullName;
        File.WriteAllText(Path.Combine(served, "models"), """{"data":[{"id":"mine-large"},{"id":"mine-new"}]}""");
        using var server = new FileServer(Path.Combine(sandbox.Root, "served"), FreePort());
        using var engine = sandbox.Engine();
        engine.SaveService(new ServiceProfile("s1", "Mine", "mine", server.BaseUrl + "v1", null, new Dictionary<string, string>(), DateTimeOffset.UtcNow));
        engine.SaveService(new ServiceProfile("s2", "Gone", "gone", server.BaseUrl + "missing", null, new Dictionary<string, string>(), DateTimeOffset.UtcNow));
        engine.SaveModel(new ModelProfile("m1", "s1", "mine-large", new Dictionary<string, string>(), "manual", DateTimeOffset.UtcNow));
        engine.SaveModel(new ModelProfile("m2", "s1", "mine-old", new Dictionary<string, string>(), "manual", DateTimeOffset.UtcNow));

        var result = await engine.SyncModelsAsync("s1");
        Assert.True(result.Success);
        engine.SaveModelCatalog("s1", result);

        var models = engine.GetSnapshot(true).Models;
        Assert.Equal(new[] { "mine-large", "mine-new" }, models.Select(m => m.ModelId));
        Assert.Equal("m1", models[0].Id);
        var failed = await engine.SyncModelsAsync("s2");
        Assert.False(failed.Success);
        Assert.Contains("404", failed.Error);
    }

    [Fact]
    public void ABackupIsVerifiedImportedAndRestoredDeletingAFileItRecordedAbsent()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", OfficialConfig);
        using var engine = sandbox.Engine();
        var backup = engine.CreateBackup();
        Assert.True(engine.VerifyBackup(backup.Id));
        var imported = engine.ImportBackup(backup.ArchivePath);
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);

        var preview = engine.PreviewRestore(imported.Id, null, false);
        Assert.Equal(PreviewOperation.Restore, preview.Operation);
        Assert.Equal(FileChangeState.Missing, preview.FileChanges.Single(c => c.RelativePath == "auth.json").State);
        Assert.False(engine.ApplyPreview(preview.Id).Success);
        Assert.True(engine.ApplyRestore(preview.Id).Success);

        Assert.False(sandbox.Exists("auth.json"));
        Assert.Equal(OfficialConfig, sandbox.Read("config.toml"));
        Assert.False(engine.VerifyBackup("20240101120000123-1a2b3c4d"));
    }

    [Fact]
    public void ApplyIsRefusedAfterAChangeWhileTheClientRunsAndForADiscardedPreview()
    {
        var (sandbox, engine, account) = SavedAccount();
        using var _ = sandbox;
        using var __ = engine;

        var changed = engine.PreviewSavedProfile(account.Id);
        sandbox.Write("config.toml", "model = \"o4\"\n");
        Assert.Contains("已改变", engine.ApplyPreview(changed.Id).Errors.Single());

        var discarded = engine.PreviewSavedProfile(account.Id);
        engine.DiscardPreview(discarded.Id);
        Assert.False(engine.ApplyPreview(discarded.Id).Success);

        var running = engine.PreviewSavedProfile(account.Id);
        sandbox.StartDesktop();
        Assert.Contains("仍在运行", engine.ApplyPreview(running.Id).Errors.Single());
        Assert.False(engine.PreviewSavedProfile(account.Id).CanApply);
        Assert.Equal("model = \"o4\"\n", sandbox.Read("config.toml"));
        Assert.Empty(engine.GetSnapshot(false).Backups);
    }
}
