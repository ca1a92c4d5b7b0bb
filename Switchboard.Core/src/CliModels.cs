/*
 * Immutable record types that hold account snapshots, service and model settings, and descriptors
 * of managed files; they carry data only, with value equality from the record feature.
 */
using System;
using System.Collections.Generic;
namespace Switchboard.Core {
/// <summary>
/// Trailing members are optional: they default to null, with SnapshotKind "account-auth" and
/// SnapshotVersion 1. Record equality compares the byte arrays by reference, not by content.
/// </summary>
public sealed record AccountProfile(string Id, string DisplayName, string StableIdentity, string CredentialFingerprint, string AdapterVersion, DateTimeOffset CreatedAt, DateTimeOffset LastUsedAt, byte[] EncryptedCredentials, string? WorkspaceIdentity = null, string? AccountIdentifier = null, byte[]? EncryptedConfiguration = null, string? ConfigurationFingerprint = null, string SnapshotKind = "account-auth", int SnapshotVersion = 1, string? SnapshotRevision = null, string? SnapshotOrigin = null);
public sealed record ServiceProfile(string Id, string Name, string Provider, string? BaseUrl, string? CredentialReference, IReadOnlyDictionary<string, string> Fields, DateTimeOffset UpdatedAt);
public sealed record ModelProfile(string Id, string ServiceId, string ModelId, IReadOnlyDictionary<string, string> Parameters, string CatalogSource, DateTimeOffset UpdatedAt);
/// <summary>
/// Required defaults to false when omitted.
/// </summary>
public sealed record ManagedFileDescriptor(string RelativePath, ManagedFileKind Kind, bool Required = false);
/// <summary>
/// auth.json is Authentication, config.toml Configuration.
/// </summary>
public enum ManagedFileKind { Authentication, Configuration }
}
