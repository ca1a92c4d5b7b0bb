using System;
using System.Collections.Generic;
using System.Linq;

namespace Switchboard.Core;

/// <summary>
/// Account switch and/or model override change request.
/// </summary>
public sealed record ChangeRequest(
    string? AccountId = null,
    string? ServiceId = null,
    string? ModelId = null,
    bool IncludeAuthentication = true,
    bool IncludeService = true,
    bool IncludeModel = true,
    bool IncludeAccountConfiguration = false);

/// <summary>
/// Restore from a backup entry.
/// </summary>
public sealed record RestoreRequest(
    string BackupId,
    IReadOnlyList<string>? RelativePaths = null);

/// <summary>
/// Preview of an operation: whether it can be applied, why not, and the file changes
/// it would make, with the optional change or restore request it was built from.
/// </summary>
public sealed record PreviewResult(
    string Id,
    PreviewOperation Operation,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    bool CanApply,
    IReadOnlyList<string> BlockReasons,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<FileChange> FileChanges,
    string? BackupId = null,
    ChangeRequest? Change = null,
    RestoreRequest? Restore = null,
    bool RelayLoginReminder = false)
{
    /// <summary>
    /// Recomputed from the current clock on every read, so a preview that passes this check can
    /// expire before it is applied. The comparison is inclusive: at exactly ExpiresAt the preview
    /// already counts as expired. DateTimeOffset compares the UTC instant, so an ExpiresAt stored
    /// with any offset gives the same result. This value has no backing field, so it plays no part
    /// in record equality or in copies made with `with`.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;
}

public enum PreviewOperation { Change, Restore }

/// <summary>Result of applying an approved preview.</summary>
public sealed record ApplyResult(
    bool Success,
    string? BackupId,
    IReadOnlyList<FileResult> Files,
    IReadOnlyList<string> Errors)
{
    /// <summary>True when some writes succeeded and some failed - callers must distinguish this.</summary>
    public bool PartialFailure =>
        Files.Any(x => !x.Success) && Files.Any(x => x.Success);
}

/// <summary>Per-file apply result.</summary>
public sealed record FileResult(
    string RelativePath,
    bool Success,
    string Action,
    string? Error = null);
