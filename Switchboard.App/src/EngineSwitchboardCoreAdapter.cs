/*
 * Adapts a SwitchboardEngine for the user interface: each call is forwarded to the engine, mostly
 * on a thread-pool task, and engine results are mapped into UI records with ready-to-show Chinese
 * text. File-changing operations run in two phases: a preview asks the engine for a preview id
 * (or, for model syncs, reads the catalog) and remembers it against the operation, and a later
 * apply takes that entry out and hands it back to the engine. Both pending tables are guarded by
 * one lock and capped in size. Dispose discards every remembered engine preview and then disposes
 * the engine.
 */
using Switchboard.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Switchboard.App;

/// <summary>把核心门面暴露给 UI。</summary>
public sealed class EngineSwitchboardCoreAdapter : ISwitchboardCore
    , IPreviewLifecycle
    , IStartupCapture
    , IRelayLauncherCore
    , IDisposable
{
    /// <summary>
    /// Owned by this adapter: Dispose disposes it after discarding pending previews.
    /// </summary>
    private readonly SwitchboardEngine _engine;
    /// <summary>
    /// Optional; passed as-is to the engine's open and apply-and-open calls, so it may be null
    /// there.
    /// </summary>
    private readonly IDesktopLauncher? _desktopLauncher;
    /// <summary>
    /// Maps each previewed operation to the engine preview id it produced; an entry is removed when
    /// applied, replaced, evicted or discarded, so one preview can be applied at most once.
    /// </summary>
    private readonly Dictionary<SwitchboardOperation, string> _pendingPreviews = [];
    /// <summary>
    /// Holds fetched model catalogs between preview and apply, since the engine returns the sync
    /// result directly instead of a preview id; capped by count and by total UTF-8 bytes of model
    /// IDs.
    /// </summary>
    private readonly Dictionary<SwitchboardOperation, ModelSyncResult> _pendingModelSyncs = [];
    /// <summary>
    /// Single lock for both pending tables; engine discard calls are also made while holding it.
    /// </summary>
    private readonly object _previewGate = new();

    /// <summary>
    /// Takes ownership of the engine, which Dispose will dispose.
    /// </summary>
    public EngineSwitchboardCoreAdapter(SwitchboardEngine engine, IDesktopLauncher? desktopLauncher = null)
    {
        _engine = engine;
        _desktopLauncher = desktopLauncher;
    }

    /// <summary>读取保存的档案文件；Task.Run 防止文件 IO 阻塞界面。</summary>
    public Task<SavedFileContent> ReadSavedFileAsync(string accountId, string? fileName = null) =>
        Task.Run(() => _engine.ReadSavedFile(accountId, fileName));

    /// <summary>保存手动编辑内容。</summary>
    public Task SaveSavedFileAsync(
        string accountId,
        string content,
        string expectedRevision,
        string? fileName = null) => Task.Run(() =>
            _engine.SaveSavedFile(accountId, content, expectedRevision, fileName));

    /// <summary>
    /// No cancellation token here: the engine call starts unconditionally on the thread pool.
    /// </summary>
    public Task<IReadOnlyList<string>> GetSavedFileNamesAsync(string accountId) =>
        Task.Run(() => _engine.GetSavedFileNames(accountId));

    /// <summary>
    /// A cancellation token given to Task.Run only stops the work if it is cancelled before the
    /// task starts; once running, the engine call completes. The session revision falls back from
    /// SnapshotRevision to ConfigurationFingerprint to an empty string, and the result is null when
    /// the engine has no launcher relay profile.
    /// </summary>
    public Task<LauncherSession?> LoadLauncherAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.GetLauncherRelayProfile() is { } relay
            ? new LauncherSession(relay.Id, relay.DisplayName, relay.SnapshotRevision ?? relay.ConfigurationFingerprint ?? "")
            : null, cancellationToken);

    /// <summary>
    /// Returns the engine's login preparation unchanged; no mapping is done in this layer.
    /// </summary>
    public Task<LauncherLoginPreparation> PrepareLoginAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.PrepareLauncherLogin(), cancellationToken);

    /// <summary>
    /// Engine exceptions are turned into a failed result carrying the exception message, so the
    /// returned task completes normally on a save error.
    /// </summary>
    public Task<OperationResult> SaveLauncherAsync(string name, string apiKey, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                _engine.SaveLauncherRelay(name, apiKey);
                return new OperationResult(true, "登录已保存", "请选择进入方式。");
            }
            catch (Exception exception) { return new OperationResult(false, "登录保存失败", exception.Message); }
        }, cancellationToken);

    /// <summary>
    /// Clears the stored launcher relay; no result object is returned, so failures surface as a
    /// faulted task.
    /// </summary>
    public Task LogoutLauncherAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.ClearLauncherRelay(), cancellationToken);

    /// <summary>
    /// Runs the same engine preparation as PrepareRestoreAsync but keeps only its Ready flag.
    /// </summary>
    public Task<bool> CanRestoreLauncherAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.PrepareLauncherRestore().Ready, cancellationToken);

    public Task<LauncherRestorePreparation> PrepareRestoreAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.PrepareLauncherRestore(), cancellationToken);

    /// <summary>
    /// The token reaches both Task.Run and the engine call, so the close itself may also observe
    /// cancellation.
    /// </summary>
    public Task<DesktopCloseResult> CloseCodexForRestoreAsync(
        string expectedBackupId,
        bool allowRunningClose,
        CancellationToken cancellationToken = default) => Task.Run(() =>
            _engine.CloseDesktopForRestore(expectedBackupId, allowRunningClose, cancellationToken: cancellationToken),
            cancellationToken);

    /// <summary>打开方式只在核心中推导。</summary>
    public Task<LauncherEntryPreparation> PrepareLauncherAsync(bool guestMode, CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.PrepareLauncherEntry(guestMode), cancellationToken);

    /// <summary>
    /// Passes the session id and revision captured when the launcher was loaded, together with the
    /// caller's permission to close a running desktop; the first two arguments are passed as null.
    /// </summary>
    public Task<DesktopCloseResult> CloseCodexAsync(
        LauncherSession expected,
        bool allowRunningClose,
        CancellationToken cancellationToken = default) => Task.Run(() =>
            _engine.CloseDesktopForRelay(
                null,
                null,
                cancellationToken,
                expected.Id,
                expected.Revision,
                allowRunningClose),
            cancellationToken);

    /// <summary>
    /// Maps a fresh engine snapshot through MapSnapshot; the false argument differs from the true
    /// used by the preview and apply paths.
    /// </summary>
    public Task<SwitchboardSnapshot> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => MapSnapshot(_engine.GetSnapshot(false)), cancellationToken);

    /// <summary>
    /// Returns null when the engine reports that no capture was created, so the UI receives a
    /// result only for a first-time capture or a failure.
    /// </summary>
    public Task<OperationResult?> InitializeStartupAsync() => Task.Run(() =>
    {
        try
        {
            // An exception during capture becomes a failed result rather than a faulted task.
            return _engine.EnsureStartupCapture().Created
                ? new OperationResult(true, "首次使用前备份已保存", "当前 Auth 和 Config 已加密保存到账号列表。")
                : null;
        }
        catch (Exception exception)
        {
            return new OperationResult(false, "首次使用前备份未完成", exception.Message);
        }
    });

    /// <summary>
    /// Model syncs are handled inline because the engine call is already asynchronous; every other
    /// operation goes to PreviewInternal on the thread pool.
    /// </summary>
    public async Task<OperationPreview> PreviewAsync(SwitchboardOperation operation, CancellationToken cancellationToken = default)
    {
        if (operation is SyncModelsOperation sync)
        {
            var result = await _engine.SyncModelsAsync(sync.ServiceId, cancellationToken);
            // A failed read leaves any pending catalog for this operation untouched and shows the
            // engine error, or a default message when it has none.
            if (!result.Success)
            {
                return new OperationPreview(false, "同步失败", result.Error ?? "模型目录读取失败。",
                    Array.Empty<PreviewRow>(), result.Error);
            }

            // Ordinal sets make the comparison exact and case-sensitive. Example: saved IDs {a, b}
            // and fetched IDs {b, c} give a row "c 新增" (Changed) and a row "a 从目录移除" (Warning).
            var existing = _engine.GetSnapshot(true).Models.Where(model => model.ServiceId == sync.ServiceId)
                .Select(model => model.ModelId).ToHashSet(StringComparer.Ordinal);
            var discovered = result.ModelIds.ToHashSet(StringComparer.Ordinal);
            var rows = new List<PreviewRow>();
            foreach (var id in discovered.Except(existing))
            {
                rows.Add(new PreviewRow(id, "未收录", "新增", PreviewImpact.Changed));
            }

            foreach (var id in existing.Except(discovered))
            {
                rows.Add(new PreviewRow(id, "已收录", "从目录移除", PreviewImpact.Warning));
            }

            // Identical catalogs produce one neutral row instead of an empty table, showing both
            // counts.
            if (rows.Count == 0)
            {
                rows.Add(new PreviewRow("目录", $"{existing.Count} 项", $"{discovered.Count} 项（未变化）",
                    PreviewImpact.Neutral));
            }

            // The current-model row appears only when the current model belongs to the service
            // being synced; it warns when that model ID is missing from the fetched catalog.
            var state = _engine.GetSnapshot(true);
            var current = state.Models.FirstOrDefault(model =>
                model.Id == state.CurrentModelId && model.ServiceId == sync.ServiceId);
            if (current is not null)
            {
                rows.Add(new PreviewRow("当前模型", current.ModelId,
                    discovered.Contains(current.ModelId) ? "仍在目录中" : "已从目录移除，请手动处理",
                    discovered.Contains(current.ModelId) ? PreviewImpact.Neutral : PreviewImpact.Warning));
            }

            lock (_previewGate)
            {
                // Entries with a passed ExpiresAt are dropped first; an entry with a null
                // ExpiresAt never expires by time and leaves only by apply, discard or eviction.
                foreach (var key in _pendingModelSyncs
                    .Where(x => x.Value.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
                    .Select(x => x.Key).ToArray())
                {
                    _pendingModelSyncs.Remove(key);
                }
                _pendingModelSyncs.Remove(operation);
                // 8L * 1024 * 1024 is 8,388,608 bytes, counted as the UTF-8 length of model ID
                // strings only.
                const int maxPending = 20;
                const long maxPendingBytes = 8L * 1024 * 1024;
                // The maxPendingBytes check runs after this operation's old entry is removed, so a
                // catalog too large to hold leaves no stale pending result behind and the saved
                // catalog stays as it was.
                if (result.ModelIds.Sum(id => (long)Encoding.UTF8.GetByteCount(id)) > maxPendingBytes)
                {
                    return new OperationPreview(false, "目录超出容量限制", "请缩小目录后重新同步。",
                        Array.Empty<PreviewRow>(), "原目录保留。");
                }
                // Evicts the first enumerated key until there are at most 19 entries and the bytes
                // fit. Example: 8,000,000 pending bytes plus a 500,000-byte result is 8,500,000,
                // which is over the limit, so entries go until the total fits. The check above
                // guarantees the loop ends at the latest when the table is empty.
                while (_pendingModelSyncs.Count >= maxPending ||
                    _pendingModelSyncs.Values.Sum(value => value.ModelIds.Sum(id => (long)Encoding.UTF8.GetByteCount(id))) +
                        result.ModelIds.Sum(id => (long)Encoding.UTF8.GetByteCount(id)) > maxPendingBytes)
                {
                    _pendingModelSyncs.Remove(_pendingModelSyncs.Keys.First());
                }
                // Storing under the operation key lets ApplyInternal find exactly this fetched
                // result later.
                _pendingModelSyncs[operation] = result;
            }
            return new OperationPreview(true, "同步模型目录", $"读取到 {discovered.Count} 个精确模型 ID；确认后保存目录。",
                rows, "只保存精确 ID；未知能力资料不会写入 Codex 模型目录。");
        }
        // PreviewInternal never throws, because it turns exceptions into a failed preview.
        return await Task.Run(() => PreviewInternal(operation), cancellationToken);
    }

    /// <summary>
    /// Each branch asks the engine for a preview, remembers the preview id for the operation, and
    /// maps the result to UI text; branch order matters because the first matching type wins.
    /// </summary>
    private Task<OperationPreview> PreviewInternal(SwitchboardOperation operation)
    {
        try
        {
            if (operation is RestoreLauncherConfigurationOperation original)
            {
                var preview = _engine.PreviewLauncherRestore(original.BackupId);
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(preview, "还原原配置", "恢复应用中转前的完整 Config，保留当前 Auth 和中转站登录。"));
            }
            if (operation is EnterRelayOperation entry)
            {
                var preview = _engine.PreviewLauncherRelay(entry.GuestMode);
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(preview, "应用中转配置", "保留当前 Auth，使用已登录的中转站。"));
            }
            if (operation is OpenGuestOperation)
            {
                var preview = _engine.PreviewGuestDesktop();
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(preview, "以游客方式进入", "使用当前配置打开 Codex，保留当前 Auth。"));
            }
            // The three switch types share one path and differ only in which engine preview call
            // they use and which summary they show.
            if (operation is SwitchRelayOperation or SwitchAccountOperation or SwitchGuestOperation)
            {
                var id = operation switch { SwitchGuestOperation x => x.AccountId, SwitchRelayOperation x => x.AccountId, SwitchAccountOperation x => x.AccountId, _ => throw new InvalidOperationException() };
                var preview = operation is SwitchGuestOperation ? _engine.PreviewGuestProfile(id)
                    : operation is SwitchRelayOperation ? _engine.PreviewRelayProfile(id)
                    : _engine.PreviewSavedProfile(id);
                // First throws when the account is not in the snapshot; the catch below reports
                // that as a preview failure.
                var title = _engine.GetSnapshot(true).Accounts.First(a => a.Id == id).DisplayName;
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(
                    preview,
                    $"确认切换到「{title}」",
                    operation is SwitchGuestOperation
                        ? "保留当前 Auth，关闭官方认证要求，切换成功后打开 Codex。"
                        : operation is SwitchRelayOperation
                        ? "保留当前登录文件，仅切换中转站连接配置。"
                        : "切换账号认证，仅更新最新配置中的账号连接字段；保留当前模型、插件和其他软件设置。"));
            }
            if (operation is RestoreBackupOperation restore)
            {
                var preview = _engine.PreviewRestore(restore.BackupId, restore.RelativePaths, restore.RequireUnchanged);
                var mapped = MapPreview(preview, "恢复备份", "关闭官方桌面端后，直接逐个覆盖所选受管文件。");
                RememberPreview(operation, preview.Id);
                return Task.FromResult(mapped);
            }
            // Taken once and shared by the service, model and simple-preview branches below.
            var snapshot = _engine.GetSnapshot(true);
            if (operation is SwitchServiceAndModelOperation combination)
            {
                var service = snapshot.Services.FirstOrDefault(x => x.Id == combination.ServiceId);
                var model = snapshot.Models.FirstOrDefault(x => x.ServiceId == combination.ServiceId && x.ModelId == combination.ModelId);
                // Both the service and a catalog entry with the exact model ID under that service
                // must exist before the engine is asked for a preview.
                if (service is null || model is null)
                {
                    return Task.FromResult(new OperationPreview(false, "请选择目标服务与模型", "请先同步或填写目标服务的精确模型 ID，再明确选择。", Array.Empty<PreviewRow>()));
                }
                // Passes the catalog entry's Id, not the raw model ID string.
                var preview = _engine.Preview(new ChangeRequest(null, service.Id, model.Id, false, true, true, false));
                RememberPreview(operation, preview.Id);
                var mapped = MapPreview(preview, "应用服务与模型", "服务及明确选择的模型将一起写入 config.toml；账号认证保持不变。");
                var old = snapshot.Services.FirstOrDefault(x => x.Id == snapshot.CurrentServiceId);
                var oldModel = snapshot.Models.FirstOrDefault(x => x.Id == snapshot.CurrentModelId);
                // The engine's per-file rows are kept, and service, model and authentication rows
                // are appended; old values fall back to "当前配置" when the current service or model
                // is not found.
                return Task.FromResult(mapped with
                {
                    Rows = mapped.Rows.Concat(new[]
                    {
                        new PreviewRow("服务", old?.Name ?? "当前配置", $"{service.Name} · {service.Provider}", PreviewImpact.Changed),
                        new PreviewRow("模型", oldModel?.ModelId ?? "当前配置", model.ModelId, PreviewImpact.Changed),
                        new PreviewRow("账号认证", "保留", "保留；不读取正文", PreviewImpact.Neutral)
                    }).ToArray()
                });
            }
            if (operation is SwitchServiceOperation serviceOperation)
            {
                // Same request shape as the combined branch, but with no model and the sixth
                // argument false.
                var preview = _engine.Preview(new ChangeRequest(null, serviceOperation.ServiceId, null, false, true, false, false));
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(preview, "应用服务配置", "只更新所选服务字段，账号认证与当前模型保持不变。"));
            }
            if (operation is ApplyModelOperation applyModel)
            {
                var model = snapshot.Models.FirstOrDefault(m => m.ServiceId == applyModel.ServiceId && m.ModelId == applyModel.ModelId);
                if (model is null)
                {
                    return Task.FromResult(new OperationPreview(false, "模型不可用", "请先同步模型目录。", Array.Empty<PreviewRow>()));
                }
                // A model can only be applied on its own when its service is already current;
                // otherwise the UI is told to apply the service first.
                if (snapshot.CurrentServiceId != applyModel.ServiceId)
                {
                    return Task.FromResult(new OperationPreview(false, "先应用所属服务",
                        "模型与当前服务不一致，请先单独应用所属服务。", Array.Empty<PreviewRow>()));
                }
                var preview = _engine.Preview(new ChangeRequest(null, null, model.Id, false, false, true, false));
                RememberPreview(operation, preview.Id);
                return Task.FromResult(MapPreview(preview, "应用模型选择", "只修改受支持的模型字段，账号与服务保持不变。"));
            }
            // These operations get a single descriptive row without calling the engine, so no
            // preview id is remembered; ApplyInternal runs them without TakePreview.
            var outcome = operation switch
            {
                AddRelayOperation add => SimplePreview("保存当前档案", "加密保存当前完整 Auth / Config，不修改原文件。",
                    new PreviewRow("名称", "—", add.DisplayName)),
                AddAccountOperation add => SimplePreview("保存当前账号为新账号", "保存当前账号为新账号，不修改 Codex 当前文件。",
                    new PreviewRow("名称", "—", add.DisplayName)),
                RefreshAccountOperation refresh => SimplePreview("更新当前档案", "保存当前完整 Auth / Config 到指定账号，保留档案 ID。",
                    new PreviewRow("账号", refresh.DisplayName, "保存 Auth / Config"),
                    snapshot.Diagnostics.AuthenticationSupported && snapshot.Diagnostics.ConfigurationSupported
                        ? null : "官方文件来源尚未确认。"),
                UpdateRelayOperation relay => SimplePreview("编辑中转站名称", "只修改显示名称。",
                    new PreviewRow("名称", "现有", relay.DisplayName)),
                UpdateAccountOperation account => SimplePreview("编辑账号名称", "只编辑工具内的显示名称，不修改认证或服务绑定。",
                    new PreviewRow("名称", snapshot.Accounts.FirstOrDefault(a => a.Id == account.AccountId)?.DisplayName ?? "未知", account.DisplayName)),
                RefreshRelayOperation refresh => SimplePreview("更新当前档案", "将当前完整 Auth / Config 保存到此中转站。",
                    new PreviewRow("账号", snapshot.Accounts.FirstOrDefault(a => a.Id == refresh.AccountId)?.DisplayName ?? "未知", "保存 Auth / Config"),
                    snapshot.Diagnostics.AuthenticationSupported && snapshot.Diagnostics.ConfigurationSupported
                        ? null : "当前官方文件来源尚未确认。"),
                DeleteAccountOperation delete => SimplePreview("删除账号档案", "只删除工具保存的档案，不执行官方退出登录。",
                    new PreviewRow("档案", delete.AccountId, "移除", PreviewImpact.Warning)),
                AddServiceOperation service => SimplePreview("新增服务", "保存服务字段，不把保存成功当作连接成功。",
                    new PreviewRow("地址", "—", service.Endpoint)),
                UpdateServiceOperation service => SimplePreview("编辑服务", "只更新服务字段，模型选择独立保存。",
                    new PreviewRow("地址", "现有", service.Endpoint)),
                DeleteServiceOperation service => SimplePreview("删除服务", "只删除工具保存的服务档案，不改官方客户端文件。",
                    new PreviewRow("服务", service.ServiceId, "移除", PreviewImpact.Warning)),
                SyncModelsOperation => SimplePreview("同步模型目录", "只读取服务提供的精确模型 ID，不发送生成请求。", new PreviewRow("目录", "上次成功", "读取并预览")),
                ApplyModelOperation model => SimplePreview("应用模型选择", "只保存精确模型 ID，保留其他配置。", new PreviewRow("模型", "现有", model.ModelId)),
                AddModelOperation model => SimplePreview("保存精确模型 ID", "只保存手工填写的模型 ID，不虚构能力或发送生成请求。", new PreviewRow("模型", "—", model.ModelId)),
                CreateBackupOperation => SimplePreview("创建备份", "创建当前受管文件的加密备份。",
                    new PreviewRow("文件", "当前", "auth.json 与 config.toml"),
                    !snapshot.Diagnostics.ConfigurationSupported ? "官方安装身份或配置路径尚未确认。"
                        : snapshot.Diagnostics.RuntimeState != DesktopRuntimeState.Ready ? "请正常退出官方桌面端并确认进程状态。" : null),
                ImportBackupOperation import => SimplePreview("导入备份", "读取并校验备份清单，不执行文件覆盖。",
                    new PreviewRow("来源", "—", Path.GetFileName(import.FilePath))),
                _ => new OperationPreview(false, "无法预览", "未知操作。", Array.Empty<PreviewRow>(), "核心未识别此操作")
            };
            // Wrapped with Task.FromResult because all the work here is synchronous.
            return Task.FromResult(outcome);
        }
        catch (Exception exception)
        {
            // The exception message is used both as summary and as limitation, and the non-null
            // limitation marks the preview as not applicable.
            return Task.FromResult(new OperationPreview(false, "无法预览", exception.Message, Array.Empty<PreviewRow>(), exception.Message));
        }
    }

    /// <summary>
    /// Token behaviour matches the other Task.Run wrappers: cancellation only prevents a start.
    /// </summary>
    public Task<OperationResult> ApplyAsync(SwitchboardOperation operation, CancellationToken cancellationToken = default) =>
        Task.Run(() => ApplyInternal(operation), cancellationToken);

    /// <summary>启动结果并入应用结果一起返回。</summary>
    public Task<OperationResult> ApplyWithLaunchFeedbackAsync(
        SwitchboardOperation operation,
        Func<Task>? beforeOpen,
        CancellationToken cancellationToken = default)
    {
        // Passing beforeOpen makes switch operations use the engine's combined apply-and-open
        // path.
        return Task.Run(() => ApplyInternal(operation, beforeOpen), cancellationToken);
    }

    /// <summary>
    /// Forwards the optional launcher to the engine's open call.
    /// </summary>
    public Task<DesktopLaunchResult> OpenCodexAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _engine.OpenDesktop(_desktopLauncher), cancellationToken);

    /// <summary>
    /// Failures of any kind come back as an OperationResult; the only exception given its own
    /// result is a missing desktop installation.
    /// </summary>
    private OperationResult ApplyInternal(SwitchboardOperation operation, Func<Task>? beforeOpen = null)
    {
        try
        {
            // ACC API saves and key updates run immediately without a preview.
            if (operation is AddAccapiOperation addAccapi)
            {
                _engine.SaveAccapiAccount(addAccapi.DisplayName, addAccapi.ApiKey);
                return new OperationResult(true, "中转站已保存", $"已保存「{addAccapi.DisplayName.Trim()}」；ACC API 只保留一项。切换后才应用。");
            }
            if (operation is UpdateAccapiKeyOperation changeAccapi)
            {
                // The expected revision is passed through to the engine alongside the account id
                // and new key.
                _engine.UpdateAccapiKey(changeAccapi.AccountId, changeAccapi.ApiKey, changeAccapi.ExpectedRevision);
                return new OperationResult(true, "中转站已更新", "API Key 已更新，切换后才应用。");
            }
            if (operation is SwitchAccountOperation or SwitchRelayOperation or SwitchGuestOperation)
            {
                // Taking the preview removes it, so a second apply of the same operation reports
                // that a new preview is needed.
                if (!TakePreview(operation, out var previewId))
                {
                    return new OperationResult(false, "需要重新预览", "核心预览已过期，请重新执行操作。");
                }
                if (beforeOpen is null)
                {
                    // Without a callback the switch is applied without opening the desktop.
                    return MapApply(_engine.ApplyPreview(previewId));
                }
                // The callback is blocked on synchronously; this already runs on a thread-pool
                // task, so the wait ties up a pool thread rather than the UI thread.
                var combined = _engine.ApplySavedProfileAndOpen(previewId, _desktopLauncher,
                    beforeOpen is null ? null : () => beforeOpen().GetAwaiter().GetResult());
                var applyResult = MapApply(combined.Apply);
                // When the engine reports a launch, its message replaces the apply summary, and a
                // warning is set if the launch was not requested.
                return combined.Launch is null ? applyResult : applyResult with
                {
                    Message = combined.Launch.Message,
                    HasWarning = !combined.Launch.Requested
                };
            }
            // These operations also need a remembered preview; the restore kinds go through
            // ApplyRestore and the rest through ApplyPreview.
            if (operation is OpenGuestOperation or EnterRelayOperation or SwitchServiceOperation or SwitchServiceAndModelOperation or ApplyModelOperation or RestoreBackupOperation or RestoreLauncherConfigurationOperation)
            {
                if (!TakePreview(operation, out var previewId))
                {
                    return new OperationResult(false, "需要重新预览", "核心预览已过期，请重新执行操作。");
                }
                return MapApply(
                    operation is RestoreBackupOperation or RestoreLauncherConfigurationOperation
                    ? _engine.ApplyRestore(previewId)
                    : _engine.ApplyPreview(previewId));
            }
            // The remaining operations act directly on saved data, without a preview id.
            switch (operation)
            {
                case AddRelayOperation add:
                    // Unrecognised duplicate choices fall through to creating a new account.
                    _engine.CaptureCurrentConfigurationAccount(
                        add.DisplayName,
                        add.DuplicateChoice switch
                        {
                            AccountDuplicateChoice.UpdateExisting => DuplicateAction.Update,
                            AccountDuplicateChoice.Cancel => DuplicateAction.Cancel,
                            _ => DuplicateAction.Create
                        });
                    return new OperationResult(true, "中转站已保存", $"已新增「{add.DisplayName.Trim()}」。");
                case AddAccountOperation add:
                    _engine.CaptureCurrentAccount(add.DisplayName, DuplicateAction.Create);
                    return new OperationResult(true, "账号已保存", $"已保存「{add.DisplayName.Trim()}」。");
                case RefreshAccountOperation refresh:
                    _engine.UpdateAccountFromCurrent(refresh.AccountId, refresh.DisplayName);
                    return new OperationResult(true, "档案已更新", "当前完整 Auth / Config 已保存到原账号档案。");
                case UpdateRelayOperation relay:
                    _engine.RenameAccount(relay.AccountId, relay.DisplayName);
                    return new OperationResult(true, "名称已更新", "只修改中转站显示名称。");
                case UpdateAccountOperation account:
                    _engine.RenameAccount(account.AccountId, account.DisplayName);
                    return new OperationResult(true, "名称已更新", "只更新工具内显示名称，认证与服务绑定保持不变。");
                case RefreshRelayOperation refresh:
                    _engine.UpdateConfigurationAccountFromCurrent(refresh.AccountId, refresh.DisplayName);
                    return new OperationResult(true, "档案已更新", "当前完整 Auth / Config 已保存到原中转站档案。");
                case DeleteAccountOperation delete:
                    _engine.DeleteAccount(delete.AccountId);
                    return new OperationResult(true, "保存副本已删除", "已删除保存副本；Codex 当前文件和已有备份保留。");
                case AddServiceOperation service:
                    // A new service gets a fresh 32-character hex id ("N" format) and empty extra
                    // fields.
                    _engine.SaveService(new ServiceProfile(Guid.NewGuid().ToString("N"), service.Name, service.Provider,
                        service.Endpoint, service.CredentialReference, new Dictionary<string, string>(), DateTimeOffset.UtcNow));
                    return new OperationResult(true, "服务已保存", "服务地址已保存，尚未证明连接成功。");
                case UpdateServiceOperation service:
                {
                    // Extra fields of the existing service are carried over; an unknown id saves
                    // with empty fields.
                    var existing = _engine.GetSnapshot(true).Services.FirstOrDefault(s => s.Id == service.ServiceId);
                    _engine.SaveService(new ServiceProfile(service.ServiceId, service.Name, service.Provider, service.Endpoint,
                        service.CredentialReference, existing?.Fields ?? new Dictionary<string, string>(), DateTimeOffset.UtcNow));
                    return new OperationResult(true, "服务已更新", "服务字段已更新。");
                }
                case SyncModelsOperation sync:
                {
                    ModelSyncResult? prepared;
                    lock (_previewGate)
                    {
                        // Removing under the lock makes the fetched catalog usable once; a
                        // discarded or evicted entry means a new sync is required.
                        _pendingModelSyncs.Remove(operation, out prepared);
                    }
                    if (prepared is null)
                    {
                        return new OperationResult(false, "需要重新预览", "读取结果已过期，请重新同步。");
                    }
                    // Saves the catalog read during preview; the service is not queried again
                    // here.
                    _engine.SaveModelCatalog(sync.ServiceId, prepared);
                    return new OperationResult(true, "目录已保存", $"保存了 {prepared.ModelIds.Count} 个精确模型 ID，未发送生成请求。");
                }
                case CreateBackupOperation:
                {
                    var backup = _engine.CreateBackup();
                    return new OperationResult(true, "备份已创建", $"备份 {backup.Id} 已创建并加密保存。");
                }
                case AddModelOperation model:
                    // Manual model entries get a new id and the "manual exact ID" source label.
                    _engine.SaveModel(new ModelProfile(Guid.NewGuid().ToString("N"), model.ServiceId, model.ModelId,
                        new Dictionary<string, string>(), "manual exact ID", DateTimeOffset.UtcNow));
                    return new OperationResult(true, "模型 ID 已保存", "模型已加入目录；需要单独应用选择。未发送生成请求。");
                case DeleteServiceOperation service:
                    _engine.DeleteService(service.ServiceId);
                    return new OperationResult(true, "服务已删除", "工具内服务和所属模型档案已删除。官方文件未修改。");
                case ImportBackupOperation import:
                {
                    var backup = _engine.ImportBackup(import.FilePath);
                    return new OperationResult(true, "备份已导入", $"备份 {backup.Id} 已导入；尚未执行恢复。");
                }
                default:
                    return new OperationResult(false, "未执行", "核心未识别此操作。");
            }
        }
        catch (DesktopInstallationRequiredException exception)
        {
            // This catch must come before the general one; it sends the UI to the download action.
            return new OperationResult(false, "安装 ChatGPT", exception.Message, null, OperationNextAction.OpenChatGptDownload);
        }
        catch (Exception exception)
        {
            return new OperationResult(false, "操作失败", exception.Message);
        }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread and returns an already-completed task.
    /// </summary>
    public Task<DiagnosticSnapshot> DiagnoseAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = _engine.BuildDiagnostics();
        // Runtime row: Running shows "仍在运行", Unknown shows that writes are blocked, and any other
        // state shows "已停止"; only Ready is marked Success. The authentication row is always a
        // warning.
        var rows = new[]
        {
            new DiagnosticRow("运行模式", "官方桌面端模式", DiagnosticSeverity.Neutral),
            new DiagnosticRow("桌面进程", snapshot.RuntimeState == DesktopRuntimeState.Running ? "仍在运行" : snapshot.RuntimeState == DesktopRuntimeState.Unknown ? "无法确认；禁止写入" : "已停止", snapshot.RuntimeState == DesktopRuntimeState.Ready ? DiagnosticSeverity.Success : DiagnosticSeverity.Warning),
            new DiagnosticRow("目标路径", snapshot.ConfigRoot, DiagnosticSeverity.Neutral),
            new DiagnosticRow("配置支持", snapshot.ConfigurationSupported ? "安装身份及文档字段已检测；实机生效待验收" : "安装身份或配置路径未确认", snapshot.ConfigurationSupported ? DiagnosticSeverity.Neutral : DiagnosticSeverity.Warning),
            new DiagnosticRow("认证支持", snapshot.AuthenticationSupported ? "文件快照可用；登录生效待验证" : "官方认证文件尚未确认", DiagnosticSeverity.Warning),
            new DiagnosticRow("安装来源", snapshot.InstallationSource, DiagnosticSeverity.Neutral)
        };
        // Overall status is "可用" only when the diagnostics report no errors; warnings alone do not
        // change it.
        return Task.FromResult(new DiagnosticSnapshot(snapshot.DesktopVersion, snapshot.AdapterVersion, snapshot.ConfigRoot,
            "auth.json 文件快照", snapshot.ConfigurationSupported
                ? "配置支持；实际生效待验证" : "配置写入关闭", "待实际读取",
            snapshot.Errors.Count == 0 ? "可用" : "有错误", rows, snapshot.Warnings, snapshot.Errors));
    }

    /// <summary>
    /// Synchronous like DiagnoseAsync; a missing directory is reported instead of being created.
    /// </summary>
    public Task<OperationResult> OpenPrivateDataDirectoryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            string path = _engine.PrivateDataDirectory;
            if (!Directory.Exists(path))
            {
                return Task.FromResult(new OperationResult(false, "未打开", "目标目录不存在。"));
            }
            // UseShellExecute hands the folder path to the shell, which opens it with the default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            return Task.FromResult(new OperationResult(true, "目录已打开", "已在资源管理器中打开受支持的目标目录。"));
        }
        catch (Exception exception)
        {
            return Task.FromResult(new OperationResult(false, "无法打开目录", exception.Message));
        }
    }

    /// <summary>
    /// Reports the engine's verification result as success or failure; an exception from the engine
    /// faults the task.
    /// </summary>
    public Task<OperationResult> VerifyBackupAsync(string backupId, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var valid = _engine.VerifyBackup(backupId);
            return new OperationResult(valid, valid ? "备份校验通过" : "备份校验失败",
                valid ? "内容校验、解密与来源兼容性检查通过。" : "备份无法解密、损坏或与当前适配器不兼容，不能恢复。");
        }, cancellationToken);

    /// <summary>
    /// Builds the UI snapshot: accounts, services and backups are mapped one by one, and the
    /// diagnostic flags are merged into one status line and one unresolved flag.
    /// </summary>
    private SwitchboardSnapshot MapSnapshot(CoreSnapshot snapshot)
    {
        // Newest accounts first. Last-used uses the current culture for formatting, and created-at
        // uses the invariant culture, with a default value shown as "未记录".
        var accounts = snapshot.Accounts.OrderByDescending(a => a.CreatedAt).Select(a =>
        {
            var completeProfile = SwitchboardEngine.IsCompleteProfile(a);
            // The kind label is checked in order: the startup-capture origin first, then the
            // relay-config kind, otherwise an ordinary account. The guest flag is set only on the
            // current profile.
            return new AccountSummary(
                a.Id,
                a.DisplayName,
                completeProfile ? "Auth / Config 双文件档案" : "旧单文件档案",
                a.AdapterVersion,
                $"{a.LastUsedAt.ToLocalTime():yyyy-MM-dd HH:mm}",
                snapshot.CurrentProfileId == a.Id,
                completeProfile,
                completeProfile ? "本地文件状态；官方登录或连接需另行核对。" : "旧单文件可查看和编辑，重新新增完整档案后才能切换。",
                a.SnapshotOrigin == "startup-capture" ? "首次使用前备份" : a.SnapshotKind == "relay-config" ? "中转站" : "账号",
                a.CreatedAt == default ? "未记录" : a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                _engine.IsSavedAccapi(a),
                snapshot.CurrentProfileId == a.Id && snapshot.CurrentGuestMode);
        }).ToArray();
        var services = snapshot.Services.Select(s =>
        {
            // For the current service the text is the current model if it belongs to that service,
            // "尚未应用模型" when there is no current model, otherwise "当前模型已从目录移除".
            var model = snapshot.Models.FirstOrDefault(m => m.Id == snapshot.CurrentModelId && m.ServiceId == s.Id);
            var current = s.Id == snapshot.CurrentServiceId;
            var modelText = model?.ModelId ?? (snapshot.CurrentModelId == null ? "尚未应用模型" : "当前模型已从目录移除");
            if (!current)
            {
                // Non-current services instead show the first catalog model for that service.
                modelText = snapshot.Models.FirstOrDefault(m => m.ServiceId == s.Id)?.ModelId ?? "尚未选择模型";
            }
            var available = snapshot.Models.Where(m => m.ServiceId == s.Id).Select(m => m.ModelId).Distinct().ToArray();
            return new ServiceSummary(s.Id, s.Name, s.Provider, s.BaseUrl, modelText, available, current,
                current ? "已应用的模型：" + modelText + "；模型请求未验证" : "档案已保存；连接未验证", s.CredentialReference);
        }).ToArray();
        var backups = snapshot.Backups.Select(b => new BackupSummary(b.Id, b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            b.DesktopVersion, b.AdapterVersion, $"{b.Files.Count} 个文件", "清单可读，内容校验在恢复前复核", true)).ToArray();
        string installation = snapshot.Diagnostics.ConfigurationSupported ? "账号与中转站文件模式" : "文件来源待确认";
        // Starts from the diagnostic errors; each failing check adds one message, and matching
        // warnings are appended after them.
        var statusIssues = new List<string>(snapshot.Diagnostics.Errors);
        if (!snapshot.Diagnostics.ConfigurationSupported)
        {
            statusIssues.Add("切换暂不可用：官方安装或配置来源尚未确认。请先在本机官方 Codex 登录并准备配置。");
        }
        if (!snapshot.Diagnostics.AuthenticationSupported)
        {
            statusIssues.Add("普通账号切换需要有效的 auth.json；中转站会单独检查登录并提示功能限制。");
        }
        if (snapshot.Diagnostics.RuntimeState == DesktopRuntimeState.Unknown)
        {
            statusIssues.Add("切换暂不可用：无法确认 Codex 是否已退出。");
        }
        if (snapshot.Diagnostics.RuntimeState == DesktopRuntimeState.Running)
        {
            statusIssues.Add("切换前请正常退出 Codex；新增和查看仍可使用。");
        }
        // The ordinal match is case-sensitive, so only warnings containing exactly "CODEX_HOME" or
        // "profile" reach the status line.
        foreach (var warning in snapshot.Diagnostics.Warnings.Where(w =>
            w.Contains("CODEX_HOME", StringComparison.Ordinal) || w.Contains("profile", StringComparison.Ordinal)))
        {
            statusIssues.Add(warning);
        }
        // Duplicates are removed before joining, so a warning that equals an error appears once.
        string status = statusIssues.Count == 0
            ? "准备就绪"
            : string.Join("；", statusIssues.Distinct(StringComparer.Ordinal));
        // A Running desktop adds a status message but does not count as unresolved; Unknown does.
        bool unresolved = snapshot.Diagnostics.Errors.Count > 0 ||
            !snapshot.Diagnostics.ConfigurationSupported ||
            !snapshot.Diagnostics.AuthenticationSupported ||
            snapshot.Diagnostics.RuntimeState == DesktopRuntimeState.Unknown ||
            snapshot.Diagnostics.Warnings.Any(w => w.Contains("CODEX_HOME", StringComparison.Ordinal) || w.Contains("profile", StringComparison.Ordinal));
        // Null when the installation is confirmed; otherwise a missing install gets the install
        // prompt, and any other problem gets the engine's error or a fallback message.
        InstallationIssue? installationIssue = snapshot.Diagnostics.InstallationConfirmed ? null
            : new InstallationIssue(
                snapshot.Diagnostics.InstallationMissing
                    ? "请先安装 ChatGPT。安装后重新打开切换台。"
                    : snapshot.Diagnostics.InstallationError ?? "官方安装身份无法确认，请检查安装后重新打开切换台。",
                snapshot.Diagnostics.InstallationMissing);
        // Missing current account or relay ids become empty strings.
        return new SwitchboardSnapshot(snapshot.CurrentAccountId ?? "", snapshot.CurrentRelayId ?? "", accounts, services,
            backups, installation, status, snapshot.Diagnostics.ConfigRoot, installationIssue, unresolved);
    }

    /// <summary>
    /// A preview is applicable exactly when no limitation text is given.
    /// </summary>
    private static OperationPreview SimplePreview(string title, string summary, PreviewRow row, string? limitation = null) =>
        new(limitation is null, title, summary, new[] { row }, limitation);

    private void RememberPreview(SwitchboardOperation operation, string id)
    {
        // 界面草稿可被重试或编辑覆盖；核心只缓存每个操作身份的一份最新预览。
        lock (_previewGate)
        {
            // Replacing an entry discards the engine's older preview so it does not stay alive in
            // the engine.
            if (_pendingPreviews.Remove(operation, out var oldId))
            {
                _engine.DiscardPreview(oldId);
            }
            // At 20 entries the first enumerated key is evicted, and its engine preview is
            // discarded before it is removed.
            if (_pendingPreviews.Count >= 20)
            {
                var oldest = _pendingPreviews.Keys.First();
                _engine.DiscardPreview(_pendingPreviews[oldest]);
                _pendingPreviews.Remove(oldest);
            }
            _pendingPreviews[operation] = id;
        }
    }

    /// <summary>
    /// Clears both tables for the operation, so a later apply needs a new preview or sync.
    /// </summary>
    public void DiscardPreview(SwitchboardOperation operation)
    {
        lock (_previewGate)
        {
            if (_pendingPreviews.Remove(operation, out var id))
            {
                _engine.DiscardPreview(id);
            }
            _pendingModelSyncs.Remove(operation);
        }
    }

    /// <summary>
    /// Previews are discarded while the engine is still alive; cached catalogs hold no engine state
    /// and are just cleared.
    /// </summary>
    public void Dispose()
    {
        lock (_previewGate)
        {
            foreach (var id in _pendingPreviews.Values)
            {
                _engine.DiscardPreview(id);
            }
            _pendingPreviews.Clear();
            _pendingModelSyncs.Clear();
        }
        _engine.Dispose();
    }

    /// <summary>
    /// The removal is the claim step: two concurrent applies of one operation cannot both get the
    /// id.
    /// </summary>
    private bool TakePreview(SwitchboardOperation operation, out string id)
    {
        lock (_previewGate)
        {
            if (_pendingPreviews.Remove(operation, out id))
            {
                return true;
            }
        }
        // Assigns the out value on the failure path too; callers use id only when true is
        // returned.
        id = "";
        return false;
    }

    /// <summary>
    /// Builds one detail line per file, followed by engine errors, with duplicates removed.
    /// Example: Success false, PartialFailure false, and two files attempted gives the title
    /// "覆盖失败", and the backup id is passed as the seventh argument.
    /// </summary>
    private static OperationResult MapApply(ApplyResult result)
    {
        // 每个文件都有逐项状态；部分失败必须报告，且不暗示回滚已经完成。
        var details = result.Files.Select(file => file.Success ? $"{file.RelativePath}：{file.Action}" : $"{file.RelativePath}：{file.Error}")
            .Concat(result.Errors)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (result.BackupId is not null)
        {
            details.Add($"覆盖前备份：{result.BackupId}；备份已保留。");
        }
        // "Attempted" means the engine reported at least one file status, successful or not.
        bool filesWereAttempted = result.Files.Count > 0;
        string title = result.Success ? "文件已更新"
            : result.PartialFailure ? "部分文件已更新"
            : filesWereAttempted ? "覆盖失败" : "未开始文件覆盖";
        string summary = result.Success
            ? "受管文件已按预览应用；请在官方桌面端核对配置是否实际生效。"
            : filesWereAttempted
                ? "覆盖失败，文件可能已部分改变。请核对各文件状态并使用覆盖前备份恢复。"
                : "未开始覆盖，请查看具体原因后重新预览。";
        // The backup id goes into the seventh argument only for failures after files were
        // attempted; the last argument lists config.toml only when every reported file is
        // config.toml.
        return new OperationResult(result.Success, title, summary, details,
            OperationNextAction.None,
            false,
            !result.Success && filesWereAttempted ? result.BackupId : null,
            result.Files.Count > 0
                && result.Files.All(file => file.RelativePath == "config.toml")
                ? new[] { "config.toml" } : null);
    }

    /// <summary>
    /// Builds one row per file change and chooses wording for restore or apply; impact is Added for
    /// WouldCreate, Neutral for NoChange, and Changed for every other state.
    /// </summary>
    private static OperationPreview MapPreview(PreviewResult preview, string title, string summary)
    {
        // 体验文字在 App 层完成；认证/配置替换判断只使用核心变更模型。
        bool restoring = preview.Operation == PreviewOperation.Restore;
        var rows = preview.FileChanges.Select(change => new PreviewRow(
            change.RelativePath,
            restoring
                ? "当前文件"
                : change.Kind == ManagedFileKind.Authentication
                    ? "当前认证"
                    : "最新配置",
            restoring
                ? change.RelativePath + (change.State == FileChangeState.Missing
                    ? "：还原为备份中记录的不存在状态"
                    : "：完整还原本次备份中的文件")
                : change.Kind == ManagedFileKind.Authentication
                    ? "保存的 Auth"
                    : "仅同步目标提供方",
            change.State == FileChangeState.WouldCreate ? PreviewImpact.Added
                : change.State == FileChangeState.NoChange ? PreviewImpact.Neutral
                : PreviewImpact.Changed)).ToArray();
        // Block reasons take precedence: warnings are shown only when nothing blocks the preview.
        string? limitation = preview.BlockReasons.Count > 0
            ? string.Join("；", preview.BlockReasons)
            : preview.Warnings.Count > 0 ? string.Join("；", preview.Warnings) : null;
        return new OperationPreview(preview.CanApply, title, summary, rows, limitation,
            preview.RelayLoginReminder);
    }

    /// <summary>
    /// Same byte measure as the pending-catalog limit in PreviewAsync: the sum of UTF-8 lengths of
    /// the model IDs, as a long so large catalogs do not overflow.
    /// </summary>
    internal static long EstimateUtf8ModelIdBytes(ModelSyncResult value) =>
        value.ModelIds.Sum(id => (long)Encoding.UTF8.GetByteCount(id));
}
