/*
 * Backup requests as sealed records, each handing SwitchboardOperation its own fixed kind string.
 */
using System.Collections.Generic;

namespace Switchboard.App
{
    public sealed record CreateBackupOperation()
        : SwitchboardOperation("create-backup");

    /// <summary>
    /// Omitted arguments leave RequireUnchanged false and RelativePaths null.
    /// </summary>
    public sealed record RestoreBackupOperation(
        string BackupId,
        bool RequireUnchanged = false,
        IReadOnlyList<string> RelativePaths = null)
        : SwitchboardOperation("restore-backup");

    public sealed record ImportBackupOperation(string FilePath)
        : SwitchboardOperation("import-backup");
}
