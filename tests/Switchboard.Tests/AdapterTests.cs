/*
 * Drives the App's adapter end to end against real files in a throwaway sandbox. Each test writes
 * live auth.json and config.toml, builds an adapter over them, runs operations through preview and
 * apply, and checks both the returned result and the files on disk. Run and SavedAccount set up
 * the common path, where a saved account differs from the live files so a switch has something to
 * change. Tests that start the desktop client note the processes already running and end only new
 * ones in a finally block, so a failed assertion does not leave a client open.
 */
using Switchboard.App;
using Switchboard.Stubs;
using Xunit;

namespace Switchboard.Tests;

/// <summary>One test a job, through the adapter over the default engine as the App builds it.</summary>
public class AdapterTests
{
    /// <summary>
    /// Previews before applying because some operations, such as a switch or a model sync, apply
    /// only against a fresh preview (the tests below get 需要重新预览 otherwise). The preview's
    /// Limitation and the result's Message become the assertion messages, so a failing test shows
    /// why the engine refused.
    /// </summary>
    private static async Task<OperationResult> Run(EngineSwitchboardCoreAdapter core, SwitchboardOperation operation)
    {
        var preview = await core.PreviewAsync(operation);
        Assert.True(preview.CanApply, preview.Limitation);
        var result = await core.ApplyAsync(operation);
        Assert.True(result.Succeeded, result.Message);
        return result;
    }

    /// <summary>
    /// Single throws unless exactly one account carries the name, so an accidental second entry
    /// with that name also fails the caller.
    /// </summary>
    private static async Task<AccountSummary> Account(EngineSwitchboardCoreAdapter core, string name)
        => (await core.LoadAsync()).Accounts.Single(a => a.DisplayName == name);

    /// <summary>A saved account on the relay, then live files of another account on the official provider.</summary>
    private static async Task<(Sandbox Sandbox, EngineSwitchboardCoreAdapter Core, string AccountId)> SavedAccount()
    {
        // The caller owns the returned sandbox and adapter and must dispose both, which is why
        // they are not in using declarations here.
        var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        var core = sandbox.Adapter();
        // The account is saved from the relay files, so its snapshot holds Sandbox.Auth and the
        // relay config.
        await Run(core, new AddAccountOperation("账号"));
        // Overwriting the live files afterwards leaves the saved account not current, so a later
        // switch or restore changes both files.
        sandbox.Write("auth.json", Sandbox.OtherAuth);
        sandbox.Write("config.toml", Sandbox.OfficialConfig);
        return (sandbox, core, (await Account(core, "账号")).Id);
    }

    [Fact]
    public async Task StartupCaptureRunsOnceAndLoadAndDiagnoseReportTheLiveState()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var core = sandbox.Adapter();

        // The first start captures the live files as an account; a second call returns null, so
        // the capture does not run twice.
        Assert.True((await core.InitializeStartupAsync())!.Succeeded);
        Assert.Null(await core.InitializeStartupAsync());

        var snapshot = await core.LoadAsync();
        var account = Assert.Single(snapshot.Accounts);
        // The startup capture is listed as the current account, with the 首次使用前备份 kind label.
        Assert.Equal(("首次使用前备份", true), (account.KindLabel, account.IsCurrent));
        Assert.Equal(account.Id, snapshot.CurrentAccountId);
        Assert.Equal(sandbox.Home, snapshot.ConfigRoot);
        Assert.Contains("CODEX_HOME", snapshot.StatusDetail);
        Assert.True(snapshot.StatusNeedsAttention);
        // The token from auth.json must not appear in plain text in state.json.
        Assert.DoesNotContain("token-1", File.ReadAllText(Path.Combine(sandbox.Data, "state.json")));
        var diagnostics = await core.DiagnoseAsync();
        Assert.Contains(diagnostics.Rows, r => r.Label == "桌面进程" && r.Severity == DiagnosticSeverity.Success);
        Assert.Contains(diagnostics.Rows, r => r.Label == "安装来源" && r.Value == Sandbox.Desktop);
    }

    [Fact]
    public async Task TheDataFolderIsNotOpenedOnceItIsGone()
    {
        using var sandbox = new Sandbox();
        using var core = sandbox.Adapter();
        // The folder is deleted after the adapter is built, so the open request has to look at the
        // folder when called, not rely on it having existed at construction.
        Directory.Delete(sandbox.Data, true);

        var result = await core.OpenPrivateDataDirectoryAsync();

        Assert.Equal((false, "未打开"), (result.Succeeded, result.Title));
    }

    [Fact]
    public async Task AnAccountIsSavedRenamedRefreshedAndDeleted()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        using var core = sandbox.Adapter();
        await Run(core, new AddAccountOperation("账号"));
        var id = (await Account(core, "账号")).Id;

        await Run(core, new UpdateAccountOperation(id, "改名"));
        // New live credentials match no saved account, so CurrentAccountId turns empty until
        // Refresh copies the live auth.json into the saved account; ReadSavedFileAsync without a
        // file name then returns that auth.json content.
        sandbox.Write("auth.json", Sandbox.OtherAuth);
        Assert.Equal("", (await core.LoadAsync()).CurrentAccountId);
        await Run(core, new RefreshAccountOperation(id, null));
        Assert.Equal(id, (await core.LoadAsync()).CurrentAccountId);
        Assert.Equal(Sandbox.OtherAuth, (await core.ReadSavedFileAsync(id)).Content);

        await Run(core, new DeleteAccountOperation(id));
        Assert.Empty((await core.LoadAsync()).Accounts);
    }

    [Fact]
    public async Task ARelayIsSavedOnlyFromACustomProviderThenUpdatedRenamedAndRefreshed()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.OfficialConfig);
        using var core = sandbox.Adapter();
        // Adding a relay while config.toml names the official provider does not succeed; the same
        // add succeeds once the relay config is live.
        Assert.False((await core.ApplyAsync(new AddRelayOperation("中转"))).Succeeded);

        sandbox.Write("config.toml", Sandbox.RelayConfig);
        await Run(core, new AddRelayOperation("中转"));
        var relay = await Account(core, "中转");
        Assert.Equal(("中转站", relay.Id), (relay.KindLabel, (await core.LoadAsync()).CurrentRelayId));
        // Adding the same relay again with UpdateExisting updates the saved entry instead of
        // adding one, so a single account remains after the rename.
        await Run(core, new AddRelayOperation("同一个", AccountDuplicateChoice.UpdateExisting));
        await Run(core, new UpdateRelayOperation(relay.Id, "新名称"));
        Assert.Equal("新名称", Assert.Single((await core.LoadAsync()).Accounts).DisplayName);

        // Changing the relay host in the live file and refreshing keeps the relay current, as the
        // refresh saves the new live config into it.
        sandbox.Write("config.toml", Sandbox.RelayConfig.Replace("relay.invalid", "relay2.invalid"));
        await Run(core, new RefreshRelayOperation(relay.Id, "新名称"));
        Assert.Equal(relay.Id, (await core.LoadAsync()).CurrentRelayId);
    }

    [Fact]
    public async Task OneKeyRelayIsKeptAndItsKeyIsReplacedAgainstTheRevisionRead()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var core = sandbox.Adapter();
        // Both keys go to one relay entry, as the single account below shows; these adds succeed
        // without a preview.
        Assert.True((await core.ApplyAsync(new AddAccapiOperation("旧", "key-one"))).Succeeded);
        Assert.True((await core.ApplyAsync(new AddAccapiOperation("新", "key-two"))).Succeeded);

        var relay = Assert.Single((await core.LoadAsync()).Accounts);
        Assert.True(relay.IsAccapi);
        // The revision is read once and reused: the first update with it succeeds and changes the
        // file, so the second update with the same, now stale, revision is refused.
        var revision = (await core.ReadSavedFileAsync(relay.Id, "config.toml")).Revision;
        Assert.True((await core.ApplyAsync(new UpdateAccapiKeyOperation(relay.Id, "key-three", revision))).Succeeded);
        Assert.Contains("key-three", (await core.ReadSavedFileAsync(relay.Id, "config.toml")).Content);
        Assert.False((await core.ApplyAsync(new UpdateAccapiKeyOperation(relay.Id, "key-four", revision))).Succeeded);
    }

    [Fact]
    public async Task SavedFilesAreListedReadAndSavedOnlyWhenValid()
    {
        var (sandbox, core, id) = await SavedAccount();
        using var _ = sandbox;
        using var __ = core;

        Assert.Equal(new[] { "auth.json", "config.toml" }, await core.GetSavedFileNamesAsync(id));
        var config = await core.ReadSavedFileAsync(id, "config.toml");
        Assert.Equal(Sandbox.RelayConfig, config.Content);
        // "model = " is rejected as invalid TOML with InvalidDataException, and the next save with
        // the same revision still succeeds, so the failed save did not move the revision.
        await Assert.ThrowsAsync<InvalidDataException>(() => core.SaveSavedFileAsync(id, "model = ", config.Revision, "config.toml"));
        await core.SaveSavedFileAsync(id, Sandbox.OfficialConfig, config.Revision, "config.toml");
        Assert.Equal(Sandbox.OfficialConfig, (await core.ReadSavedFileAsync(id, "config.toml")).Content);
        // A save of the default file (auth.json, as shown earlier) with the now stale config.toml
        // revision throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.SaveSavedFileAsync(id, "{}", config.Revision));
    }

    [Fact]
    public async Task ASwitchAppliesItsPreviewOnceAndTheAccountBecomesCurrent()
    {
        var (sandbox, core, id) = await SavedAccount();
        using var _ = sandbox;
        using var __ = core;
        var operation = new SwitchAccountOperation(id);

        var preview = await core.PreviewAsync(operation);
        // The saved config is the relay one, so the preview carries a relay login reminder, and
        // every row is Changed because both live files differ from the saved ones.
        Assert.True(preview.RelayLoginReminder);
        Assert.All(preview.Rows, row => Assert.Equal(PreviewImpact.Changed, row.Impact));
        var result = await core.ApplyAsync(operation);

        Assert.Equal("文件已更新", result.Title);
        Assert.Equal(Sandbox.Auth, sandbox.Read("auth.json"));
        Assert.Contains("relay.invalid", sandbox.Read("config.toml"));
        var snapshot = await core.LoadAsync();
        Assert.Equal(id, snapshot.CurrentAccountId);
        // The apply leaves exactly one backup in the snapshot.
        Assert.Single(snapshot.Backups);
        // A preview serves one apply; applying it again returns 需要重新预览 instead of writing twice.
        Assert.Equal("需要重新预览", (await core.ApplyAsync(operation)).Title);
    }

    [Fact]
    public async Task RelayAndGuestSwitchesKeepTheLiveAuthentication()
    {
        var (sandbox, core, id) = await SavedAccount();
        using var _ = sandbox;
        using var __ = core;

        // A relay switch takes the saved config but leaves the live auth.json (OtherAuth) in place
        // and turns requires_openai_auth on; the guest switch turns it off and marks the account
        // as guest.
        await Run(core, new SwitchRelayOperation(id));
        Assert.Equal(Sandbox.OtherAuth, sandbox.Read("auth.json"));
        Assert.Contains("requires_openai_auth = true", sandbox.Read("config.toml"));

        await Run(core, new SwitchGuestOperation(id));
        Assert.Contains("requires_openai_auth = false", sandbox.Read("config.toml"));
        Assert.True((await core.LoadAsync()).Accounts.Single().IsGuest);
    }

    [Fact]
    public async Task GuestOpeningTurnsOffOfficialAuthInTheLiveConfig()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        using var core = sandbox.Adapter();

        // No auth.json is written in this sandbox, so guest opening works from config.toml alone.
        await Run(core, new OpenGuestOperation());

        Assert.Contains("requires_openai_auth = false", sandbox.Read("config.toml"));
    }

    [Fact]
    public async Task ServicesAndModelsAreKeptAndAppliedAloneOrTogether()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.OfficialConfig);
        using var core = sandbox.Adapter();
        await Run(core, new AddServiceOperation("Mine", "mine", "http://127.0.0.1:9/v1"));
        var service = Assert.Single((await core.LoadAsync()).Services);
        // The update moves the URL to /v2 and sets MINE_KEY, which the service switch later writes
        // as env_key.
        await Run(core, new UpdateServiceOperation(service.Id, "Mine", "mine", "http://127.0.0.1:9/v2", "MINE_KEY"));
        await Run(core, new AddModelOperation(service.Id, "mine-large"));
        await Run(core, new AddModelOperation(service.Id, "mine-small"));

        // A model of a service that is not yet live in config.toml cannot be applied; its preview
        // comes back titled 先应用所属服务.
        Assert.Equal("先应用所属服务", (await core.PreviewAsync(new ApplyModelOperation(service.Id, "mine-large"))).Title);
        await Run(core, new SwitchServiceOperation(service.Id));
        Assert.Contains("env_key = \"MINE_KEY\"", sandbox.Read("config.toml"));
        await Run(core, new ApplyModelOperation(service.Id, "mine-large"));
        Assert.Equal("mine-large", (await core.LoadAsync()).Services.Single().SelectedModel);

        // Resetting config.toml to the official provider lets the combined operation switch the
        // service and pick the model in one apply.
        sandbox.Write("config.toml", Sandbox.OfficialConfig);
        await Run(core, new SwitchServiceAndModelOperation(service.Id, "mine-small"));
        var current = (await core.LoadAsync()).Services.Single();
        Assert.Equal((true, "mine-small"), (current.IsCurrent, current.SelectedModel));

        await Run(core, new DeleteServiceOperation(service.Id));
        Assert.Empty((await core.LoadAsync()).Services);
    }

    [Fact]
    public async Task ASyncedCatalogIsSavedOnceAndNotAfterItsPreviewIsDiscardedOrFails()
    {
        using var sandbox = new Sandbox();
        // The served folder mirrors the URL layout: the service's base URL ends in v1, so its
        // models list is the file served/v1/models.
        var served = Directory.CreateDirectory(Path.Combine(sandbox.Root, "served", "v1")).FullName;
        File.WriteAllText(Path.Combine(served, "models"), """{"data":[{"id":"mine-large"},{"id":"mine-new"}]}""");
        using var server = new FileServer(Path.Combine(sandbox.Root, "served"), Sandbox.FreePort());
        using var core = sandbox.Adapter();
        await Run(core, new AddServiceOperation("Mine", "mine", server.BaseUrl + "v1"));
        // Gone points at a path with no file, so FileServer answers 404 for its models request.
        await Run(core, new AddServiceOperation("Gone", "gone", server.BaseUrl + "missing"));
        var services = (await core.LoadAsync()).Services;
        var mine = services.Single(s => s.Name == "Mine").Id;
        await Run(core, new AddModelOperation(mine, "mine-old"));

        var sync = new SyncModelsOperation(mine);
        var preview = await core.PreviewAsync(sync);
        // Preview rows cover the served models and the saved mine-old together; they are sorted
        // here because row order is not part of the check.
        Assert.Equal(new[] { "mine-large", "mine-new", "mine-old" }, preview.Rows.Select(r => r.Label).Order());
        await core.ApplyAsync(sync);
        // After apply the list equals the served one: mine-old is dropped, not kept.
        Assert.Equal(new[] { "mine-large", "mine-new" }, (await core.LoadAsync()).Services.Single(s => s.Id == mine).Models);
        Assert.Equal("需要重新预览", (await core.ApplyAsync(sync)).Title);

        // A discarded preview cannot be applied either, and a failed sync preview is titled 同步失败
        // with the HTTP 404 in its Limitation.
        await core.PreviewAsync(sync);
        core.DiscardPreview(sync);
        Assert.Equal("需要重新预览", (await core.ApplyAsync(sync)).Title);
        var failed = await core.PreviewAsync(new SyncModelsOperation(services.Single(s => s.Name == "Gone").Id));
        Assert.Equal("同步失败", failed.Title);
        Assert.Contains("404", failed.Limitation);
    }

    [Fact]
    public async Task ABackupIsCreatedVerifiedImportedAndRestoredDeletingAFileItRecordedAbsent()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.OfficialConfig);
        using var core = sandbox.Adapter();
        await Run(core, new CreateBackupOperation());
        var created = Assert.Single((await core.LoadAsync()).Backups);
        Assert.True((await core.VerifyBackupAsync(created.Id)).Succeeded);
        // The imported copy of the same archive is listed under a new id, so the restore below
        // uses the import, not the original.
        await Run(core, new ImportBackupOperation(Path.Combine(sandbox.Data, "backups", created.Id + ".csb")));
        var imported = (await core.LoadAsync()).Backups.Single(b => b.Id != created.Id);
        // When the backup was made, auth.json did not exist and config.toml held the official
        // config; these writes change both.
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.RelayConfig);

        var restore = new RestoreBackupOperation(imported.Id);
        // The preview has a row whose After text contains 不存在 for the file recorded as absent, and
        // applying deletes that file.
        Assert.Contains((await core.PreviewAsync(restore)).Rows, r => r.After.Contains("不存在"));
        Assert.True((await core.ApplyAsync(restore)).Succeeded);

        Assert.False(sandbox.Exists("auth.json"));
        Assert.Equal(Sandbox.OfficialConfig, sandbox.Read("config.toml"));
    }

    [Fact]
    public async Task SwitchAndOpenStartsTheClientAfterWritingOrAsksForTheInstallation()
    {
        var (sandbox, core, id) = await SavedAccount();
        using var _ = sandbox;
        using var __ = core;
        // Clients running before the test are noted so the finally block ends only those started
        // here.
        var before = Sandbox.RunningDesktops();
        string? seenBeforeOpen = null;
        try
        {
            var operation = new SwitchAccountOperation(id);
            await core.PreviewAsync(operation);
            // The callback reads auth.json at the moment the client would be opened; seeing
            // Sandbox.Auth there shows the files are written before the launch.
            var result = await core.ApplyWithLaunchFeedbackAsync(operation, () =>
            {
                seenBeforeOpen = sandbox.Read("auth.json");
                return Task.CompletedTask;
            });

            Assert.True(result.Succeeded);
            Assert.Equal(("已请求打开 Codex。", false), (result.Message, result.HasWarning));
            Assert.Equal(Sandbox.Auth, seenBeforeOpen);
        }
        finally { Sandbox.EndDesktopsExcept(before); }

        sandbox.Write("auth.json", Sandbox.OtherAuth);
        // This adapter gets a ChatGPT.exe path under the sandbox root that the test treats as not
        // installed; the apply is refused with a download action and auth.json keeps OtherAuth, so
        // nothing was written.
        using var uninstalled = sandbox.Adapter(Path.Combine(sandbox.Root, "ChatGPT.exe"));
        var again = new SwitchAccountOperation(id);
        await uninstalled.PreviewAsync(again);
        var refused = await uninstalled.ApplyWithLaunchFeedbackAsync(again, () => Task.CompletedTask);
        Assert.Equal(OperationNextAction.OpenChatGptDownload, refused.NextAction);
        Assert.Equal(Sandbox.OtherAuth, sandbox.Read("auth.json"));
    }

    [Fact]
    public async Task TheLauncherLogsInClosesTheClientEntersBothWaysRestoresAndLogsOut()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        sandbox.Write("config.toml", Sandbox.CustomConfig);
        using var core = sandbox.Adapter();
        var before = Sandbox.RunningDesktops();
        try
        {
            Assert.True((await core.PrepareLoginAsync()).Allowed);
            Assert.True((await core.SaveLauncherAsync("中转", "key-one")).Succeeded);
            var session = (await core.LoadLauncherAsync())!;
            Assert.Equal("中转", session.DisplayName);
            // A session just saved through the launcher has no restore point yet.
            Assert.False(await core.CanRestoreLauncherAsync());

            Assert.True((await core.OpenCodexAsync()).Requested);
            // Polls up to 50 times at 100 ms, about five seconds, until the launcher reports the
            // client running, since opening was only requested.
            for (var i = 0; i < 50 && !(await core.PrepareLauncherAsync(true)).DesktopRunning; i++) await Task.Delay(100);
            // Closing without consent asks for confirmation; with consent it closes the client.
            Assert.True((await core.CloseCodexAsync(session, false)).ConfirmationRequired);
            Assert.True((await core.CloseCodexAsync(session, true)).Closed);
            Assert.False((await core.PrepareLauncherAsync(true)).DesktopRunning);
        }
        finally { Sandbox.EndDesktopsExcept(before); }

        // Entering the relay with true turns official auth off in config.toml, after which
        // PrepareLauncherAsync reports it as already applied; false turns it back on.
        await Run(core, new EnterRelayOperation(true));
        Assert.True((await core.PrepareLauncherAsync(true)).AlreadyApplied);
        Assert.Contains("requires_openai_auth = false", sandbox.Read("config.toml"));
        await Run(core, new EnterRelayOperation(false));
        Assert.Contains("requires_openai_auth = true", sandbox.Read("config.toml"));

        // A restore point now exists; closing for it and applying brings back the CustomConfig and
        // auth.json written at the start.
        var restore = await core.PrepareRestoreAsync();
        Assert.True(restore.Ready && await core.CanRestoreLauncherAsync());
        Assert.True((await core.CloseCodexForRestoreAsync(restore.BackupId!, false)).Closed);
        await Run(core, new RestoreLauncherConfigurationOperation(restore.BackupId!));
        Assert.Equal(Sandbox.CustomConfig, sandbox.Read("config.toml"));
        Assert.Equal(Sandbox.Auth, sandbox.Read("auth.json"));

        await core.LogoutLauncherAsync();
        Assert.Null(await core.LoadLauncherAsync());
    }

    [Fact]
    public async Task AnOverwriteThatFailsHalfwayIsReportedWithTheBackupToRestore()
    {
        var (sandbox, core, id) = await SavedAccount();
        using var _ = sandbox;
        using var __ = core;
        // config.toml becomes a directory so its write fails after auth.json is already written;
        // the result reports a partial update and names a backup to restore, with no separate
        // recovery files.
        File.Delete(Path.Combine(sandbox.Home, "config.toml"));
        Directory.CreateDirectory(Path.Combine(sandbox.Home, "config.toml"));
        var operation = new SwitchAccountOperation(id);

        await core.PreviewAsync(operation);
        var result = await core.ApplyAsync(operation);

        Assert.Equal("部分文件已更新", result.Title);
        Assert.Equal(Sandbox.Auth, sandbox.Read("auth.json"));
        Assert.NotNull(result.RecoveryBackupId);
        Assert.Null(result.RecoveryFiles);
    }
}
