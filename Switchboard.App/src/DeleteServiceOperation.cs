/*
 * Record naming the service to delete, tagged with kind "delete-service".
 */
namespace Switchboard.App
{
    public sealed record DeleteServiceOperation(string ServiceId)
        : SwitchboardOperation("delete-service");
}
