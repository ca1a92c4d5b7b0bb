/*
 * Immutable records that hold a point-in-time view: DiagnosticSnapshot carries version,
 * installation and runtime findings with their warnings and errors, and CoreSnapshot nests one
 * beside the account, service, model and backup lists and the current selection ids.
 */
using System.Collections.Generic;

namespace Switchboard.Core;

/// <summary>
/// Trailing parameters have defaults, so unless a caller sets them, installation stays unconfirmed
/// and RuntimeState stays Unknown, not Ready.
/// </summary>
public sealed record DiagnosticSnapshot(
    string? DesktopVersion,
    string? AdapterVersion,
    string ConfigRoot,
    bool IsDemo,
    bool IsSupportedVersion,
    bool IsDesktopRunning,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    bool ConfigurationSupported = false,
    bool AuthenticationSupported = false,
    string InstallationSource = "unconfirmed",
    DesktopRuntimeState RuntimeState = DesktopRuntimeState.Unknown,
    bool InstallationConfirmed = false,
    bool InstallationMissing = false,
    string? InstallationError = null);

/// <summary>
/// Ready means the desktop client is not running, so its files may be written.
/// </summary>
public enum DesktopRuntimeState { Unknown, Ready, Running }

/// <summary>
/// UnavailableBackups defaults to null rather than an empty list, so readers must handle null.
/// </summary>
public sealed record CoreSnapshot(
    DiagnosticSnapshot Diagnostics,
    IReadOnlyList<AccountProfile> Accounts,
    IReadOnlyList<ServiceProfile> Services,
    IReadOnlyList<ModelProfile> Models,
    IReadOnlyList<BackupRecord> Backups,
    string? CurrentAccountId,
    string? CurrentRelayId,
    string? CurrentServiceId,
    string? CurrentModelId,
    string? SelectedProfileId = null,
    string? CurrentProfileId = null,
    IReadOnlyList<UnavailableBackup>? UnavailableBackups = null,
    bool CurrentGuestMode = false);
