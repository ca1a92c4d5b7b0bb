using System;
using System.Collections.Generic;

namespace Switchboard.Core;

/// <summary>What a capture does when an equal profile is already saved.</summary>
public enum DuplicateAction { Create, Update, Cancel }

public sealed record StartupCaptureResult(bool Created);

/// <summary>Revision is the profile's revision, sent back with a save so a stale edit is refused.</summary>
public sealed record SavedFileContent(string FileName, string Content, string Revision);

/// <summary>Failures come back with Success false and the reason in Error.</summary>
public sealed record ModelSyncResult(bool Success, IReadOnlyList<string> ModelIds, string? Error, DateTimeOffset? ExpiresAt);

public sealed record DesktopLaunchResult(bool Requested, string Message);

/// <summary>ConfirmationRequired is set when the client runs and closing it was not allowed.</summary>
public sealed record DesktopCloseResult(bool Closed, bool ConfirmationRequired, string Message);

public sealed record LauncherLoginPreparation(bool Allowed, string Message);

/// <summary>AlreadyApplied means the live config already is the relay in that mode, so only opening is left.</summary>
public sealed record LauncherEntryPreparation(bool HasRelay, bool AlreadyApplied, bool DesktopRunning, string Message);

public sealed record LauncherRestorePreparation(bool Ready, string? BackupId, string Message);

/// <summary>Starts the desktop client; the engine uses its own process launcher when none is given.</summary>
public interface IDesktopLauncher
{
    void Launch(string executablePath);
}

/// <summary>The desktop client is not installed; the message is shown to the user.</summary>
public sealed class DesktopInstallationRequiredException : Exception
{
    public DesktopInstallationRequiredException(string message) : base(message) { }
}
