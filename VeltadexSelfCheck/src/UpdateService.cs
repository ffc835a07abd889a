/*
 * Runs an update check once per process. It fetches a JSON manifest, compares its version with the
 * entry assembly's version and asks the user. On yes, it downloads the installer to the temp
 * folder, verifies its SHA-256, starts it and shuts down the application. The manifest must supply
 * a version, URL and checksum. Any failure along the way, whether network, parsing, download or
 * checksum, ends the check without a message.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.IO;
using System.Security.Cryptography;

namespace Veltadex.SelfCheck;

/// <summary>
/// Optional, non-blocking update check. A silent failure keeps the
/// self-check bridge usable when offline.
/// </summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256 = "");

public static class UpdateService
{
    private const string ManifestUrl = "https://updates.example/downloads/self-check-version.json";
    /// <summary>
    /// Shared by the manifest request and the installer download.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static int _checked;

    public static async Task CheckAndPromptAsync(Window? owner)
    {
        // The flag is set before any work, so a failed check is not retried and concurrent callers
        // return at once.
        if (Interlocked.Exchange(ref _checked, 1) != 0) return; // One prompt per process is enough.
        try
        {
            using var response = await Client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            // Names match case-insensitively; Sha256 defaults to "", so a manifest without it is
            // rejected on the next line.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256)) return;
            // E.g. remote "1.4.0" against current "1.3.9" is newer; a remote like "v1.4" fails to
            // parse and counts as not newer.
            if (!IsNewer(manifest.Version, CurrentVersion())) return;

            var prompt = $"A new self-check tool version ({manifest.Version}) is available. Download and install it now?";
            if (MessageBox.Show(owner, prompt, "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            // Shell execution opens the verified temp-file path of the installer.
            Process.Start(new ProcessStartInfo(await DownloadInstallerAsync(manifest)) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch { /* Updates are best-effort and never block a candidate. */ }
    }

    private static string CurrentVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    private static bool IsNewer(string remote, string current) => Version.TryParse(remote, out var r) && Version.TryParse(current, out var c) && r > c;
    private static async Task<string> DownloadInstallerAsync(UpdateManifest manifest)
    {
        // The method repeats the caller's check, so it refuses a manifest without a checksum on
        // its own.
        if (string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidDataException("Update manifest does not provide an installer checksum.");
        // Takes the last URL path segment, e.g. ".../setup.exe" gives "setup.exe"; non-.exe names
        // fall back to a fixed name.
        var fileName = Path.GetFileName(new Uri(manifest.Url).LocalPath) ?? "";
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fileName = "veltadex-self-check-update.exe";
        // A random prefix keeps repeated downloads from colliding, e.g. "veltadex-<32
        // hex>-setup.exe".
        var target = Path.Combine(Path.GetTempPath(), $"veltadex-{Guid.NewGuid():N}-{fileName}");
        using var input = await Client.GetStreamAsync(manifest.Url);
        // The write stream is disposed before hashing, so the data is flushed and the file can be
        // reopened.
        using (var output = File.Create(target)) await input.CopyToAsync(output);
        string hash;
        using (var output = File.OpenRead(target))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(output));
        if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Removes the unverified file before throwing.
            File.Delete(target);
            throw new InvalidDataException("Downloaded installer checksum mismatch.");
        }
        return target;
    }
}
