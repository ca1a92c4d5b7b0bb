/*
 * Immutable operation records: each passes its own fixed kind string, such as "switch-account", to
 * the SwitchboardOperation base constructor and carries only the values that operation needs.
 */
namespace Switchboard.App;

public sealed record RefreshRelayOperation(string AccountId, string DisplayName) : SwitchboardOperation("refresh-relay");
public sealed record DeleteAccountOperation(string AccountId) : SwitchboardOperation("delete-account");
public sealed record SwitchAccountOperation(string AccountId) : SwitchboardOperation("switch-account");
/// <summary>
/// Carries no data, so only its kind string identifies it.
/// </summary>
public sealed record OpenGuestOperation() : SwitchboardOperation("open-guest");
public sealed record SwitchGuestOperation(string AccountId) : SwitchboardOperation("switch-guest");
public sealed record SwitchRelayOperation(string AccountId) : SwitchboardOperation("switch-relay");
/// <summary>
/// Unlike UpdateServiceOperation, it takes no ServiceId; CredentialReference is null when omitted.
/// </summary>
public sealed record AddServiceOperation(
    string Name,
    string Provider,
    string Endpoint,
    string? CredentialReference = null) : SwitchboardOperation("add-service");
public sealed record UpdateServiceOperation(
    string ServiceId,
    string Name,
    string Provider,
    string Endpoint,
    string? CredentialReference = null) : SwitchboardOperation("update-service");
