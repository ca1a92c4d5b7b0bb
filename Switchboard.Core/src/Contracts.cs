/*
 * Immutable records for a planned change to one managed file, a stored backup with its presence
 * flags and checksums, and an inventory of backups.
 */
using System;
using System.Collections.Generic;

namespace Switchboard.Core
{
    /// <summary>
    /// Pairs before and after SHA-256 strings with presence flags, so a file being removed or added
    /// shows as a presence change; Detail defaults to null.
    /// </summary>
    public sealed record FileChange(
        string RelativePath,
        ManagedFileKind Kind,
        FileChangeState State,
        string BeforeSha256,
        string AfterSha256,
        bool WasPresent,
        bool WillBePresent,
        string? Detail = null);

    /// <summary>
    /// Missing means the file will be absent afterwards, as when a backup recorded it absent.
    /// </summary>
    public enum FileChangeState { NoChange, WouldCreate, WouldUpdate, Missing }

    public sealed record BackupRecord(
        string Id,
        DateTimeOffset CreatedAt,
        string DesktopVersion,
        string AdapterVersion,
        string RootFingerprint,
        IReadOnlyList<ManagedFileDescriptor> Files,
        IReadOnlyDictionary<string, bool> OriginalPresence,
        IReadOnlyDictionary<string, string> Checksums,
        string ArchivePath);

    /// <summary>
    /// Keeps only an Id and a Reason, with no file data.
    /// </summary>
    public sealed record UnavailableBackup(
        string Id,
        string Reason);

    /// <summary>
    /// Splits backups into full records and unavailable entries.
    /// </summary>
    public sealed record BackupInventory(
        IReadOnlyList<BackupRecord> Available,
        IReadOnlyList<UnavailableBackup> Unavailable);
}
