/*
 * Immutable session of id, display name and revision, compared by value.
 */
namespace Switchboard.App
{
    public sealed record LauncherSession(string Id, string DisplayName, string Revision);
}
