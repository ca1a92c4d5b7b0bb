/*
 * Immutable pair of a message and whether installation is required.
 */
namespace Switchboard.App
{
    public sealed record InstallationIssue(string Message, bool RequiresInstall);
}
