/*
 * Passes "restore-launcher-configuration" to the base operation and carries one backup id.
 */
namespace Switchboard.App
{
    public sealed record RestoreLauncherConfigurationOperation(string BackupId) : SwitchboardOperation("restore-launcher-configuration");
}
