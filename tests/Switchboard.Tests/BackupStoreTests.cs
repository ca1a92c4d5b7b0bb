/*
 * Tests BackupStore directly over a sandbox home and data folder: a round trip that records a
 * missing file, a damaged archive listed as unavailable, and import refusals by root and version.
 */
using Switchboard.Core;
using Xunit;

namespace Switchboard.Tests;

public class BackupStoreTests
{
    private static readonly ManagedFileDescriptor[] Files =
    {
        new("auth.json", ManagedFileKind.Authentication),
        new("config.toml", ManagedFileKind.Configuration)
    };

    /// <summary>
    /// Every store manages the same two files, so a backup records both whether or not they exist.
    /// </summary>
    private static BackupStore Store(string home, string data)
        => new(data, new SafeFileStore(home, Files), new DpapiSecretProtector(), Files);

    [Fact]
    public void ABackupRoundTripsAndRecordsAnAbsentFile()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("config.toml", Sandbox.RelayConfig);
        var store = Store(sandbox.Home, sandbox.Data);

        // Only config.toml exists, so the loaded backup marks auth.json as absent and keeps
        // config.toml's text.
        var record = store.Create("1.0", "a1", Files);

        Assert.Equal(record.Id, Assert.Single(store.List()).Id);
        var (loaded, contents) = store.Load(record.Id);
        Assert.Equal(Sandbox.RelayConfig, Sandbox.Text(contents["config.toml"]));
        Assert.False(loaded.OriginalPresence["auth.json"]);
        Assert.True(loaded.OriginalPresence["config.toml"]);
        // Asking for a file the backup does not hold throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.Load(record.Id, new[] { "other.txt" }));
    }

    [Fact]
    public void ADamagedArchiveIsListedAsUnavailable()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("auth.json", Sandbox.Auth);
        var store = Store(sandbox.Home, sandbox.Data);
        var record = store.Create("1.0", "a1", Files);
        var bytes = File.ReadAllBytes(record.ArchivePath);
        // Flipping every bit of the last byte damages the archive, which then moves to Unavailable
        // instead of breaking the listing.
        bytes[^1] ^= 0xff;
        File.WriteAllBytes(record.ArchivePath, bytes);

        var inventory = store.Inventory();

        Assert.Empty(inventory.Available);
        Assert.Equal(record.Id, Assert.Single(inventory.Unavailable).Id);
    }

    [Fact]
    public void ImportRefusesAnArchiveFromAnotherRootOrVersion()
    {
        using var first = new Sandbox();
        using var second = new Sandbox();
        first.Write("auth.json", Sandbox.Auth);
        var record = Store(first.Home, first.Data).Create("1.0", "a1", Files);

        // An archive made for another home is refused; from the same home but another data folder
        // it is refused for version 2.0 and imported under a new id for 1.0.
        Assert.Throws<InvalidDataException>(() => Store(second.Home, second.Data).Import(record.ArchivePath, "1.0", "a1"));
        var again = Store(first.Home, Path.Combine(first.Root, "other-data"));
        Assert.Throws<InvalidDataException>(() => again.Import(record.ArchivePath, "2.0", "a1"));
        Assert.NotEqual(record.Id, again.Import(record.ArchivePath, "1.0", "a1").Id);
    }
}
