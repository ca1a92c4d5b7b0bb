using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Switchboard.App;

/// <summary>The release feed holds one entry per edition, keyed by the edition's lower-case name.</summary>
public enum UpdateEdition { Desktop }

public sealed record UpdateRelease(string Version, string InstallerUrl, string Sha256);

/// <summary>Release is null when this version is current.</summary>
public sealed record UpdateCheckResult(bool Failed, UpdateRelease? Release);

/// <summary>
/// Checks the release feed named by SWITCHBOARD_UPDATE_FEED; with no address set there is nothing to
/// check and the program counts as current.
/// </summary>
public sealed class ApplicationUpdate : IDisposable
{
    private readonly UpdateEdition _edition;
    private readonly string _currentVersion;
    private readonly string? _feed = Environment.GetEnvironmentVariable("SWITCHBOARD_UPDATE_FEED");
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CodexSwitchboard", "updates");
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public ApplicationUpdate(UpdateEdition edition, string currentVersion)
    {
        _edition = edition;
        _currentVersion = currentVersion;
    }

    private string RecordPath => Path.Combine(_directory, "awaited-version.txt");

    /// <summary>
    /// Reads and deletes the version an installer was started for, so the outcome is told once.
    /// </summary>
    public string? ConsumeOutcome()
    {
        if (!File.Exists(RecordPath)) return null;
        var awaited = File.ReadAllText(RecordPath).Trim();
        File.Delete(RecordPath);
        return IsNewer(awaited, _currentVersion)
            ? $"更新到 v{awaited} 未完成，当前仍是 v{_currentVersion}。请重新检查更新。"
            : $"已更新到 v{_currentVersion}。";
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_feed)) return new UpdateCheckResult(false, null);
        try
        {
            using var response = await _http.GetAsync(_feed, cancellationToken);
            if (!response.IsSuccessStatusCode) return new UpdateCheckResult(true, null);
            using var feed = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken));
            var entry = feed.RootElement.GetProperty(_edition.ToString().ToLowerInvariant());
            var release = new UpdateRelease(entry.GetProperty("version").GetString()!, entry.GetProperty("installer").GetString()!,
                entry.GetProperty("sha256").GetString()!);
            return new UpdateCheckResult(false, IsNewer(release.Version, _currentVersion) ? release : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
            or ArgumentException or FormatException or OverflowException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult(true, null);
        }
    }

    /// <summary>Only an installer whose SHA-256 is the feed's is kept.</summary>
    public async Task<string> DownloadAsync(UpdateRelease release, CancellationToken cancellationToken)
    {
        var bytes = await _http.GetByteArrayAsync(release.InstallerUrl, cancellationToken);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("安装包校验失败，未安装。");
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "CodexSwitchboard-" + Version.Parse(release.Version) + Path.GetExtension(new Uri(release.InstallerUrl).AbsolutePath));
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }

    /// <summary>The awaited version is recorded first, so the next start can tell whether the update took effect.</summary>
    public void StartInstaller(UpdateRelease release, string installerPath)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(RecordPath, release.Version);
        try { using var _ = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true }); }
        catch
        {
            File.Delete(RecordPath);
            throw;
        }
    }

    private static bool IsNewer(string version, string current) => Version.Parse(version) > Version.Parse(current);

    public void Dispose() => _http.Dispose();
}
