using System.Collections.Generic;

namespace Switchboard.App;

/// <summary>
/// Outcome of an operation; RecoveryBackupId and RecoveryFiles stay null unless a backup exists,
/// and Details may be null.
/// </summary>
public sealed record OperationResult(
    bool Succeeded,
    string Title,
    string Message,
    IReadOnlyList<string>? Details = null,
    OperationNextAction NextAction = OperationNextAction.None,
    bool HasWarning = false,
    string? RecoveryBackupId = null,
    IReadOnlyList<string>? RecoveryFiles = null);

/// <summary>What the window offers after the result: OpenChatGptDownload opens the download page.</summary>
public enum OperationNextAction { None, OpenChatGptDownload }
