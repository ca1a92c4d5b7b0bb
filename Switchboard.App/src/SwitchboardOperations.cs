/*
 * Defines immutable request records for account, relay and accapi changes, each passing its own
 * fixed Kind string to the abstract base. Records that carry an API key replace the generated
 * ToString so the key never appears in the printed text.
 */
namespace Switchboard.App
{
    /// <summary>
    /// Kind is set only through the derived records' base calls, with one distinct string per
    /// record type.
    /// </summary>
    public abstract record SwitchboardOperation(string Kind);

    /// <summary>What a capture does when an equal profile is already saved.</summary>
    public enum AccountDuplicateChoice { SaveAsNew, UpdateExisting, Cancel }

    /// <summary>
    /// Leaving out DuplicateChoice gives SaveAsNew, and DisplayName may be null.
    /// </summary>
    public sealed record AddAccountOperation(
        string? DisplayName,
        AccountDuplicateChoice DuplicateChoice = AccountDuplicateChoice.SaveAsNew) : SwitchboardOperation("add-account");

    public sealed record AddRelayOperation(
        string? DisplayName,
        AccountDuplicateChoice DuplicateChoice = AccountDuplicateChoice.SaveAsNew) : SwitchboardOperation("add-relay");

    public sealed record AddAccapiOperation(
        string DisplayName,
        string ApiKey) : SwitchboardOperation("add-accapi")
    {
        /// <summary>
        /// The generated ToString would print every property, including the key; this one prints no
        /// property values at all.
        /// </summary>
        public override string ToString() => "AddAccapiOperation { ApiKey = [hidden] }";
    }

    public sealed record UpdateAccountOperation(
        string AccountId,
        string DisplayName) : SwitchboardOperation("update-account");

    public sealed record UpdateAccapiKeyOperation(
        string AccountId,
        string ApiKey,
        string ExpectedRevision) : SwitchboardOperation("update-accapi-key")
    {
        public override string ToString() => "UpdateAccapiKeyOperation { ApiKey = [hidden] }";
    }

    /// <summary>
    /// Unlike UpdateAccountOperation, DisplayName here may be null.
    /// </summary>
    public sealed record RefreshAccountOperation(
        string AccountId,
        string? DisplayName) : SwitchboardOperation("refresh-account");

    public sealed record UpdateRelayOperation(
        string AccountId,
        string? DisplayName) : SwitchboardOperation("update-relay");
}
