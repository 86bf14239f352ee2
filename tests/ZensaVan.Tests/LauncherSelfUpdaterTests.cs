using System.IO;
using System.Text.Json;
using Xunit;
namespace ZensaVan.Tests;

public class LauncherSelfUpdaterTests
{
    private static LauncherRelease Release(string url = "ZensaVan-1.1.0.exe", string version = "1.1.0",
        string? sha256 = null, long size = 1000) =>
        new() { Version = version, Url = url, Sha256 = sha256 ?? new string('a', 64), Size = size };

    [Fact]
    public void UpdateCheckAcceptsAnExeUnderTheLauncherFolder()
    {
        // A bare file name resolves under the update host's launcher folder.
        Assert.Equal(new Uri("https://updates.example/updates/launcher/ZensaVan-1.1.0.exe"),
            LauncherSelfUpdater.ValidateRelease(Release()));
        // Missing version parts count as zero, so "1.2" becomes 1.2.0.0.
        Assert.Equal(new Version(1, 2, 0, 0), LauncherSelfUpdater.ParseVersion("1.2"));
    }

    [Fact]
    public void UpdateCheckRejectsReleasesOutsideTheRules()
    {
        // Each case breaks one rule: host, scheme, port, folder, extension, query string, hash
        // length, zero size, size over 512 MiB, older version.
        LauncherRelease[] rejected =
        [
            Release("https://other.example/updates/launcher/ZensaVan.exe"),
            Release("http://updates.example/updates/launcher/ZensaVan.exe"),
            Release("https://updates.example:8443/updates/launcher/ZensaVan.exe"),
            Release("/updates/other/ZensaVan.exe"),
            Release("ZensaVan.zip"),
            Release("ZensaVan.exe?channel=beta"),
            Release(sha256: "abc"),
            Release(size: 0),
            Release(size: 512L * 1024 * 1024 + 1),
            Release(version: "0.9"),
        ];
        foreach (LauncherRelease release in rejected)
            Assert.Throws<InvalidDataException>(() => LauncherSelfUpdater.ValidateRelease(release));
    }

    [Fact]
    public async Task CandidateCheckVerifiesSizeHashAndFileVersion()
    {
        // The updater's own assembly file serves as a candidate with known size, hash and version.
        string candidate = typeof(LauncherSelfUpdater).Assembly.Location;
        long size = new FileInfo(candidate).Length;
        string sha256 = await LauncherSelfUpdater.Sha256Async(candidate);
        await LauncherSelfUpdater.ValidateCandidateAsync(candidate, "1.0.0", sha256, size);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LauncherSelfUpdater.ValidateCandidateAsync(candidate, "1.0.0", new string('0', 64), size));
        // The expected version must match the file's own version, so 1.1.0 fails.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LauncherSelfUpdater.ValidateCandidateAsync(candidate, "1.1.0", sha256, size));
    }

    [Fact]
    public async Task ApplyOutsideAStagingFolderIsNotApplied()
    {
        string stage = Directory.CreateTempSubdirectory().FullName;
        string planPath = Path.Combine(stage, "plan.json");
        // A temp folder lies outside the staging folder, so apply exits with 1 yet still writes
        // result.json beside the plan.
        await File.WriteAllTextAsync(planPath, "{}");
        Assert.Equal(1, await LauncherSelfUpdater.ApplyAsync(planPath));
        using JsonDocument result = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(stage, "result.json")));
        Assert.Equal("NOT_APPLIED", result.RootElement.GetProperty("Status").GetString());
        Directory.Delete(stage, true);
    }

    [Fact]
    public void StartupReceiptIsWrittenOnlyInsideTheStagingFolder()
    {
        // Receipts are accepted only under .launcher-update in the app base folder.
        string stage = Path.Combine(AppContext.BaseDirectory, ".launcher-update", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        string token = Guid.NewGuid().ToString("N");
        LauncherSelfUpdater.WriteHealthReceipt(Path.Combine(stage, "health.json"), token);
        using (JsonDocument receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(stage, "health.json"))))
        {
            Assert.Equal(token, receipt.RootElement.GetProperty("Token").GetString());
            Assert.Equal(Environment.ProcessId, receipt.RootElement.GetProperty("Pid").GetInt32());
            Assert.Equal(LauncherSelfUpdater.CurrentVersion, receipt.RootElement.GetProperty("Version").GetString());
        }
        // A temp path outside staging must be refused.
        string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "health.json");
        Assert.Throws<InvalidDataException>(() => LauncherSelfUpdater.WriteHealthReceipt(outside, token));
        Directory.Delete(stage, true);
    }
}
