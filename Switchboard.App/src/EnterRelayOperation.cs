/*
 * Passes the fixed name "enter-relay" to the base operation, plus a guest-mode flag.
 */
namespace Switchboard.App
{
    public sealed record EnterRelayOperation(bool GuestMode) : SwitchboardOperation("enter-relay");
}
