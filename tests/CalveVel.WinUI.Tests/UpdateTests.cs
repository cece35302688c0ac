using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Tests;

public class AppUpdatesTests
{
    /// <summary>
    /// Without a url, the download link follows the per-version release pattern.
    /// </summary>
    private static string Manifest(string version, string? url = null) =>
        $$"""{"version": "{{version}}", "downloadUrl": "{{url ?? $"https://updates.example/releases/windows-x64/CalveVel-{version}-Setup.msi"}}"}""";

    [Fact]
    public void OnlyANewerThreePartVersionWithItsOwnDownloadIsOffered()
    {
        // Parts compare numerically, so 1.10.0 is newer than 1.9.3.
        var release = AppUpdates.ReadNewer(Manifest("1.10.0"), "1.9.3");
        Assert.Equal(new AppRelease("1.10.0", new Uri("https://updates.example/releases/windows-x64/CalveVel-1.10.0-Setup.msi")), release);
        Assert.Null(AppUpdates.ReadNewer(Manifest("1.9.3"), "1.9.3"));
        Assert.Null(AppUpdates.ReadNewer(Manifest("1.9.2"), "1.9.3"));
        // Two-part and prerelease versions, another host, a missing URL and a non-object document
        // all give null.
        Assert.Null(AppUpdates.ReadNewer(Manifest("2.0"), "1.9.3"));
        Assert.Null(AppUpdates.ReadNewer(Manifest("2.0.0-beta"), "1.9.3"));
        Assert.Null(AppUpdates.ReadNewer(Manifest("2.0.0", "https://elsewhere.example/CalveVel-2.0.0-Setup.msi"), "1.9.3"));
        Assert.Null(AppUpdates.ReadNewer("""{"version": "2.0.0"}""", "1.9.3"));
        Assert.Null(AppUpdates.ReadNewer("[]", "1.9.3"));
    }

    [Fact]
    public async Task CheckAsyncReadsTheServedManifest()
    {
        Environment.SetEnvironmentVariable("CALVEVEL_SERVICE_URL", null);
        // Without the environment variable, checks go to the public manifest URL.
        Assert.Equal(AppUpdates.ManifestUrl, AppUpdates.CheckUrl);
        TestEnvironment.UseStandIn();
        var manifest = AppUpdates.CheckUrl;
        Assert.Equal("1.1.0", (await AppUpdates.CheckAsync(manifest, AppUpdates.CurrentVersion))!.Version);
        // A served version equal to the current one is not offered.
        Assert.Null(await AppUpdates.CheckAsync(manifest, "1.1.0"));
    }
}
