/*
 * Bundles current account and relay ids, account, service and backup lists, status text and a
 * config root.
 */
using System.Collections.Generic;

namespace Switchboard.App
{
    /// <summary>
    /// The installation issue defaults to null and the attention flag to false, so callers can omit
    /// both.
    /// </summary>
    public sealed record SwitchboardSnapshot(
        string CurrentAccountId,
        string CurrentRelayId,
        IReadOnlyList<AccountSummary> Accounts,
        IReadOnlyList<ServiceSummary> Services,
        IReadOnlyList<BackupSummary> Backups,
        string StatusLabel,
        string StatusDetail,
        string ConfigRoot,
        InstallationIssue InstallationIssue = null,
        bool StatusNeedsAttention = false);
}
