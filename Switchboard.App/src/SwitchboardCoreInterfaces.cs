using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Switchboard.Core;

namespace Switchboard.App;

/// <summary>The core as the window and its dialogs use it.</summary>
public interface ISwitchboardCore
{
    Task<SwitchboardSnapshot> LoadAsync(CancellationToken cancellationToken = default);
    Task<OperationPreview> PreviewAsync(SwitchboardOperation operation, CancellationToken cancellationToken = default);
    Task<OperationResult> ApplyAsync(SwitchboardOperation operation, CancellationToken cancellationToken = default);
    Task<OperationResult> ApplyWithLaunchFeedbackAsync(SwitchboardOperation operation, Func<Task>? beforeOpen, CancellationToken cancellationToken = default);
    Task<DesktopLaunchResult> OpenCodexAsync(CancellationToken cancellationToken = default);
    Task<DiagnosticSnapshot> DiagnoseAsync(CancellationToken cancellationToken = default);
    Task<OperationResult> OpenPrivateDataDirectoryAsync(CancellationToken cancellationToken = default);
    Task<OperationResult> VerifyBackupAsync(string backupId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetSavedFileNamesAsync(string accountId);
    Task<SavedFileContent> ReadSavedFileAsync(string accountId, string? fileName = null);
    Task SaveSavedFileAsync(string accountId, string content, string expectedRevision, string? fileName = null);
}

/// <summary>A preview the user cancels is dropped in the core too.</summary>
public interface IPreviewLifecycle
{
    void DiscardPreview(SwitchboardOperation operation);
}

/// <summary>Runs once the main window is shown.</summary>
public interface IStartupCapture
{
    Task<OperationResult?> InitializeStartupAsync();
}

/// <summary>The launcher relay flow: log in once, then enter as guest or with official login.</summary>
public interface IRelayLauncherCore
{
    Task<LauncherSession?> LoadLauncherAsync(CancellationToken cancellationToken = default);
    Task<LauncherLoginPreparation> PrepareLoginAsync(CancellationToken cancellationToken = default);
    Task<OperationResult> SaveLauncherAsync(string name, string apiKey, CancellationToken cancellationToken = default);
    Task LogoutLauncherAsync(CancellationToken cancellationToken = default);
    Task<bool> CanRestoreLauncherAsync(CancellationToken cancellationToken = default);
    Task<LauncherRestorePreparation> PrepareRestoreAsync(CancellationToken cancellationToken = default);
    Task<DesktopCloseResult> CloseCodexForRestoreAsync(string expectedBackupId, bool allowRunningClose, CancellationToken cancellationToken = default);
    Task<LauncherEntryPreparation> PrepareLauncherAsync(bool guestMode, CancellationToken cancellationToken = default);
    Task<DesktopCloseResult> CloseCodexAsync(LauncherSession expected, bool allowRunningClose, CancellationToken cancellationToken = default);
}

/// <summary>Whether this program runs from an MSIX package, where the package manager owns updates.</summary>
internal static class WindowsPackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool IsPackaged
    {
        get
        {
            try
            {
                var length = 0;
                return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
            }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);
}
