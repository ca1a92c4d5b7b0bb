/*
 * Bundles versions, the target path and several state strings with display rows for one diagnostic
 * view.
 */
using System.Collections.Generic;

namespace Switchboard.App;

/// <summary>
/// Warnings and Errors default to null rather than empty lists.
/// </summary>
public sealed record DiagnosticSnapshot(
    string DesktopVersion,
    string AdapterVersion,
    string TargetPath,
    string AuthenticationSource,
    string SupportState,
    string ParseState,
    string BackupState,
    IReadOnlyList<DiagnosticRow> Rows,
    IReadOnlyList<string>? Warnings = null,
    IReadOnlyList<string>? Errors = null);
