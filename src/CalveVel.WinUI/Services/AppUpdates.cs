/*
 * Looks for a newer app release in a small JSON manifest. CheckAsync downloads the manifest with a
 * shared client that follows no redirects, gives up after 8 seconds and accepts at most 16 KB,
 * then hands the text to ReadNewer. ReadNewer returns a release only when the manifest has string
 * "version" and "downloadUrl" fields, the remote version is strictly newer, and the URL matches
 * the one rebuilt from that version. In every other case it returns null.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace CalveVel.WinUI.Services;

public sealed record AppRelease(string Version, Uri DownloadUrl);

public static class AppUpdates
{
    public static readonly Uri ManifestUrl = new("https://updates.example/releases/windows-x64/latest.json");

    /// <summary>The manifest /help update reads: ManifestUrl, or its path on CALVEVEL_SERVICE_URL when that is set.</summary>
    public static Uri CheckUrl =>
        Environment.GetEnvironmentVariable("CALVEVEL_SERVICE_URL") is { Length: > 0 }
            ? new Uri(DeepSeekClient.ServiceUrl, ManifestUrl.AbsolutePath.TrimStart('/'))
            : ManifestUrl;

    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 16 * 1024
    };

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2" and can pass TryVersion.
    /// </summary>
    public static string CurrentVersion =>
        typeof(AppUpdates).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion.Split('+')[0];

    public static async Task<AppRelease?> CheckAsync(Uri endpoint, string currentVersion) =>
        ReadNewer(await Client.GetStringAsync(endpoint), currentVersion);

    public static AppRelease? ReadNewer(string json, string currentVersion)
    {
        using var manifest = JsonDocument.Parse(json);
        if (manifest.RootElement.ValueKind != JsonValueKind.Object ||
            !manifest.RootElement.TryGetProperty("version", out var versionValue) ||
            versionValue.ValueKind != JsonValueKind.String ||
            !manifest.RootElement.TryGetProperty("downloadUrl", out var urlValue) ||
            urlValue.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var version = versionValue.GetString();
        // Version compares numerically, so remote "1.4.10" beats current "1.4.9". An equal or
        // older remote returns null, as does either string failing TryVersion.
        if (!TryVersion(version!, out var remote) ||
            !TryVersion(currentVersion, out var current) ||
            remote <= current)
        {
            return null;
        }

        var expectedUrl =
            "https://updates.example/releases/windows-x64/CalveVel-" +
            version + "-Setup.msi";
        // The link is rebuilt from the version and must match exactly, so a manifest naming any
        // other download location yields null.
        return urlValue.GetString() == expectedUrl ? new AppRelease(version!, new Uri(expectedUrl)) : null;
    }

    static bool TryVersion(string text, out Version value)
    {
        value = new Version();
        // Needs exactly three dot-separated parts made only of ASCII digits. "1.4" and
        // "1.4.2-beta" both fail.
        return text.Split('.').Length == 3 && text.All(c => char.IsAsciiDigit(c) || c == '.') &&
            Version.TryParse(text, out value);
    }
}
