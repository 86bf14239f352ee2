/*
 * Updates the running launcher executable in two phases. TryStartAsync runs in the installed
 * launcher: it fetches and checks release metadata, downloads the new executable into a fresh
 * staging folder, copies itself there as a helper, writes a plan file, and starts the helper with
 * --apply-launcher-update. ApplyAsync runs in that helper: it waits for the parent to exit, swaps
 * the candidate in with File.Replace while keeping a backup, and starts the new launcher. It then
 * waits for that launcher to write a receipt through WriteHealthReceipt. On failure it restores
 * the backup when possible, records a status in result.json, and writes a per-release marker that
 * defers the same release for 24 hours.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ZensaVan;

public static class LauncherSelfUpdater
{
    /// <summary>
    /// Serves both as the metadata address and as the base for relative download URLs. Its host is
    /// the only host ValidateRelease accepts.
    /// </summary>
    private static readonly Uri ReleaseUri = new("https://updates.example/updates/launcher/release.json");
    /// <summary>
    /// Metadata property names match regardless of casing. Indented output applies to the plan and
    /// result files written here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
        { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Compared through ParseVersion and reported in the health receipt.
    /// </summary>
    public static string CurrentVersion =>
        typeof(LauncherSelfUpdater).Assembly.GetName().Version!.ToString();

    public static Version ParseVersion(string? value)
    {
        if (!Version.TryParse(value, out Version? version) || version.Major < 1)
            throw new InvalidDataException("Invalid launcher version.");
        return new Version(version.Major, version.Minor,
            Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    /// <summary>
    /// Resolves release.Url against ReleaseUri, so a relative "new.exe" lands beside release.json
    /// under /updates/launcher/. Returns that absolute URL only if every check passes; otherwise it
    /// throws.
    /// </summary>
    public static Uri ValidateRelease(LauncherRelease release)
    {
        // The result is discarded; the call is made only so an invalid version throws.
        _ = ParseVersion(release.Version);
        Uri url = new(ReleaseUri, release.Url);
        // Requires all of the following: HTTPS on port 443, the metadata host, no user info, a
        // path under /updates/launcher/ ending in .exe, no query or fragment, a 64-hex-digit hash,
        // and a size from 1 byte to 536,870,912 bytes (512 MiB).
        if (url.Scheme != Uri.UriSchemeHttps ||
            url.Host != ReleaseUri.Host ||
            url.Port != 443 || !string.IsNullOrEmpty(url.UserInfo) ||
            !url.AbsolutePath.StartsWith("/updates/launcher/", StringComparison.Ordinal) ||
            !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            url.Query.Length > 0 || url.Fragment.Length > 0 ||
            !Regex.IsMatch(release.Sha256, @"\A[0-9a-fA-F]{64}\z") ||
            release.Size <= 0 || release.Size > 512L * 1024 * 1024)
            throw new InvalidDataException("Invalid launcher release metadata.");
        return url;
    }

    /// <summary>
    /// Streams the file rather than loading it whole. Returns lowercase hex; EqualHash compares
    /// case-insensitively, so uppercase metadata hashes still match.
    /// </summary>
    public static async Task<string> Sha256Async(string path)
    {
        await using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
    }

    private static bool EqualHash(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any language other than "ru" or "en" falls back to the ua argument.
    /// </summary>
    private static string Text(string language, string ua, string en, string ru) =>
        language == "ru" ? ru : language == "en" ? en : ua;

    /// <summary>
    /// Returns true only once the helper process has started; ApplyAsync then waits up to 60
    /// seconds for this process to exit. Returns false under the expected executable name check, on
    /// 404, when no newer version exists, while a failure marker is fresh, or after any logged
    /// exception. progress receives a message and a 0–100 percentage.
    /// </summary>
    public static async Task<bool> TryStartAsync(string language, Action<string, double> progress)
    {
        string installed = Environment.ProcessPath ?? "";
        // The helper copy runs as updater-host.exe, so it, and any renamed copy, never starts
        // another update.
        if (!Path.GetFileName(installed).Equals("ZensaVan.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using HttpClientHandler handler = new() { AllowAutoRedirect = false };
            using HttpClient http = new(handler);
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using CancellationTokenSource metadataTimeout =
                new(TimeSpan.FromSeconds(15));
            progress(Text(language, "Перевірка версії лаунчера...", "Checking launcher version...", "Проверка версии лаунчера..."), 0);
            using HttpResponseMessage response =
                await http.GetAsync(ReleaseUri, metadataTimeout.Token);
            // A missing release file means nothing is published, which is not treated as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;
            response.EnsureSuccessStatusCode();
            // The header is checked when present, then the actual text length. Both are capped at
            // 64 KiB.
            if (response.Content.Headers.ContentLength > 64L * 1024)
                throw new InvalidDataException("Release metadata is too large.");
            string json = await response.Content.ReadAsStringAsync(metadataTimeout.Token);
            if (json.Length > 64 * 1024)
                throw new InvalidDataException("Release metadata is too large.");
            LauncherRelease release = JsonSerializer.Deserialize<LauncherRelease>(json, JsonOptions)
                ?? throw new InvalidDataException("Empty launcher release.");
            Uri downloadUrl = ValidateRelease(release);
            if (ParseVersion(release.Version) <= ParseVersion(CurrentVersion)) return false;
            string installedDir = Path.GetDirectoryName(installed)!;
            // ApplyAsync writes this marker on failure. Because it is keyed by install path plus
            // target hash, a marker under 24 hours old skips only this release at this location.
            string failurePath = GetFailurePath(installed, release.Sha256);
            if (File.Exists(failurePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(failurePath) <
                TimeSpan.FromHours(24))
            {
                Log($"Release deferred for 24 hours after an apply/startup failure: {release.Version}");
                return false;
            }
            DriveInfo drive = new(Path.GetPathRoot(installedDir)!);
            // Requires room for twice the download, plus the current executable, plus 256 MiB. For
            // example, a 50 MiB release with a 40 MiB launcher needs 100 + 40 + 256 = 396 MiB
            // free.
            if (drive.AvailableFreeSpace < release.Size * 2 + new FileInfo(installed).Length + 256L * 1024 * 1024)
                throw new IOException("Insufficient free space for launcher update and rollback.");
            // Each attempt gets its own GUID folder under .launcher-update. ApplyAsync insists on
            // exactly this layout.
            string stage = Path.Combine(installedDir, ".launcher-update", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            string candidate = Path.Combine(stage, "candidate.exe");
            using CancellationTokenSource downloadTimeout = new(TimeSpan.FromMinutes(10));
            using HttpResponseMessage download = await http.GetAsync(
                downloadUrl, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
            download.EnsureSuccessStatusCode();
            // Content-Length is optional. When present it must equal the metadata size; otherwise
            // the byte counting below enforces the size.
            if (download.Content.Headers.ContentLength is { } downloadLength && downloadLength != release.Size)
                throw new InvalidDataException("Launcher download size differs from metadata.");
            await using (Stream input = await download.Content.ReadAsStreamAsync(downloadTimeout.Token))
            await using (FileStream output = File.Create(candidate))
            {
                byte[] buffer = new byte[1024 * 1024]; long total = 0;
                // Reads in 1 MiB chunks. It aborts as soon as the running total passes the
                // expected size, so an oversized body is never fully written.
                for (int read; (read = await input.ReadAsync(buffer, downloadTimeout.Token)) > 0;)
                {
                    total += read; if (total > release.Size)
                        throw new InvalidDataException("Launcher download exceeds expected size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), downloadTimeout.Token);
                    // Reported after each chunk; 3 MiB of 12 MiB shows 25%.
                    progress($"{Text(language, "Оновлення лаунчера","Updating launcher","Обновление лаунчера")} {release.Version} · {total * 100.0 / release.Size:0}%",
                        total * 100.0 / release.Size);
                }
                // A body that ends early is rejected here.
                if (total != release.Size) throw new InvalidDataException("Incomplete launcher download.");
            }
            // Runs after both streams are closed. It re-reads the file from disk for size, hash
            // and embedded file version.
            await ValidateCandidateAsync(candidate, release.Version, release.Sha256, release.Size);
            using Process parent = Process.GetCurrentProcess();
            // Parent PID plus start time lets the helper tell this process from a later one
            // reusing the PID. CurrentSha256 anchors the rollback checks, and the fresh
            // HealthToken must be echoed back by the new launcher.
            LauncherUpdatePlan plan = new()
            {
                ParentPid = parent.Id, ParentStartUtcTicks = parent.StartTime.ToUniversalTime().Ticks,
                CurrentSha256 = await Sha256Async(installed), TargetSha256 = release.Sha256,
                TargetVersion = release.Version, TargetSize = release.Size, Language = language,
                HealthToken = Guid.NewGuid().ToString("N")
            };
            // The helper runs from the stage rather than from the installed path it will replace.
            // The hash check confirms the copy is byte-identical.
            string helper = Path.Combine(stage, "updater-host.exe");
            File.Copy(installed, helper);
            if (!EqualHash(await Sha256Async(helper), plan.CurrentSha256))
                throw new IOException("Updater helper copy verification failed.");
            string planPath = Path.Combine(stage, "plan.json");
            await File.WriteAllTextAsync(planPath, JsonSerializer.Serialize(plan, JsonOptions));
            // Working directory is the stage, and the only payload argument is the plan path.
            ProcessStartInfo info = new(helper) { UseShellExecute = false, WorkingDirectory = stage };
            info.ArgumentList.Add("--apply-launcher-update"); info.ArgumentList.Add(planPath);
            using Process updater = Process.Start(info) ?? throw new IOException("Cannot start launcher updater.");
            Log($"Verified update prepared: {release.Version}; backup/result directory: {stage}");
            return true;
        }
        catch (Exception ex)
        {
            // Timeouts, HTTP errors and validation failures all end here as false. The stage
            // folder is left on disk.
            Log($"Update check/download skipped: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks size first, then hash, then the embedded FileVersion via ParseVersion. It is used on
    /// the download, before the swap, and again on the installed path after it.
    /// </summary>
    public static async Task ValidateCandidateAsync(string candidate, string version, string sha256, long size)
    {
        if (new FileInfo(candidate).Length != size || !EqualHash(await Sha256Async(candidate), sha256))
            throw new InvalidDataException("Launcher candidate SHA256/size verification failed.");
        if (ParseVersion(FileVersionInfo.GetVersionInfo(candidate).FileVersion) != ParseVersion(version))
            throw new InvalidDataException("Launcher executable version differs from metadata.");
    }

    /// <summary>
    /// Returns 0 only when a matching health receipt arrives, otherwise 1. The parentExited and
    /// moved flags tell the catch block how far the apply got.
    /// </summary>
    public static async Task<int> ApplyAsync(string planPath)
    {
        string stage = Path.GetDirectoryName(Path.GetFullPath(planPath))!;
        string installed = "";
        LauncherUpdatePlan? plan = null;
        Process? child = null;
        bool parentExited = false;
        bool moved = false;
        FileStream? applyLock = null;
        string backup = Path.Combine(stage, "previous.exe");
        string healthPath = Path.Combine(stage, "health.json");
        try
        {
            // Ties the plan to the layout TryStartAsync builds: plan.json inside a GUID folder
            // under .launcher-update, run by that folder's own updater-host.exe.
            if (Path.GetFileName(planPath) != "plan.json" || !Guid.TryParseExact(Path.GetFileName(stage), "N", out _) ||
                new DirectoryInfo(stage).Parent?.Name != ".launcher-update" ||
                !string.Equals(Environment.ProcessPath, Path.Combine(stage, "updater-host.exe"),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid updater staging location.");
            // The installed path is rebuilt from the folder two levels above the stage, not read
            // from the plan.
            string root = new DirectoryInfo(stage).Parent!.Parent!.FullName;
            installed = Path.Combine(root, "ZensaVan.exe");
            // Held exclusively until finally, so a concurrent helper fails to open it and goes to
            // the failure path.
            applyLock = new FileStream(Path.Combine(root, ".launcher-update", "apply.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            plan = JsonSerializer.Deserialize<LauncherUpdatePlan>(await File.ReadAllTextAsync(planPath), JsonOptions)
                   ?? throw new InvalidDataException("Invalid update plan.");
            // The token must be a GUID in "N" form and the current hash 64 hex digits before
            // either is used.
            if (!Guid.TryParseExact(plan.HealthToken, "N", out _) ||
                !Regex.IsMatch(plan.CurrentSha256, @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException("Invalid update plan identity.");
            // ArgumentException means no process has that PID, so it is treated as already gone. A
            // different start time means the PID was reused, so there is no wait. A wait past 60
            // seconds throws into the outer catch with parentExited still false.
            try
            {
                using Process parent = Process.GetProcessById(plan.ParentPid);
                if (parent.StartTime.ToUniversalTime().Ticks == plan.ParentStartUtcTicks)
                {
                    using CancellationTokenSource waitTimeout = new(TimeSpan.FromSeconds(60));
                    await parent.WaitForExitAsync(waitTimeout.Token);
                }
            }
            catch (ArgumentException) { }
            // The catch relaunches the original only when this is set.
            parentExited = true;
            // The installed file must still be the exact executable measured at preparation time.
            if (!EqualHash(await Sha256Async(installed), plan.CurrentSha256))
                throw new IOException("Installed launcher changed after preparation; refusing to overwrite pending changes.");
            string candidate = Path.Combine(stage, "candidate.exe");
            // Compares against the installed file's own embedded version, not the plan, so equal
            // or older targets are refused.
            if (ParseVersion(plan.TargetVersion) <= ParseVersion(FileVersionInfo.GetVersionInfo(installed).FileVersion))
                throw new InvalidDataException("Updater refuses a downgrade or same-version replacement.");
            await ValidateCandidateAsync(candidate, plan.TargetVersion, plan.TargetSha256, plan.TargetSize);
            // Moves the candidate over the installed file and keeps the old one as previous.exe.
            // moved is set at once so any later failure triggers rollback.
            File.Replace(candidate, installed, backup); moved = true;
            // Confirms the backup really is the former executable before going further.
            if (!EqualHash(await Sha256Async(backup), plan.CurrentSha256))
                throw new IOException("Rollback backup hash mismatch.");
            await ValidateCandidateAsync(installed, plan.TargetVersion, plan.TargetSha256, plan.TargetSize);
            // The health file path and token passed here are what WriteHealthReceipt validates.
            ProcessStartInfo info = new(installed) { UseShellExecute = false, WorkingDirectory = root };
            info.ArgumentList.Add("--launcher-update-health-file"); info.ArgumentList.Add(healthPath);
            info.ArgumentList.Add("--launcher-update-health-token"); info.ArgumentList.Add(plan.HealthToken);
            info.ArgumentList.Add("--skip-launcher-update-once");
            child = Process.Start(info) ?? throw new IOException("Cannot start updated launcher.");
            // Polls every 200 ms for up to 60 seconds. The loop also stops if the child exits,
            // leaving healthy false.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60); bool healthy = false;
            while (DateTime.UtcNow < deadline && !child.HasExited)
            {
                // The file may be absent or mid-replace. IO and JSON errors are ignored and the
                // read is retried on the next pass.
                if (File.Exists(healthPath))
                    try
                    {
                        using JsonDocument report = JsonDocument.Parse(await File.ReadAllTextAsync(healthPath));
                        // Healthy requires the token, the child's own PID and the target version
                        // to all match.
                        healthy = report.RootElement.GetProperty("Token").GetString() == plan.HealthToken &&
                            report.RootElement.GetProperty("Pid").GetInt32() == child.Id &&
                            ParseVersion(report.RootElement.GetProperty("Version").GetString()) ==
                            ParseVersion(plan.TargetVersion);
                    }
                    catch (IOException) { }
                    catch (JsonException) { }
                if (healthy) break;
                await Task.Delay(200);
            }
            if (!healthy) throw new IOException("Updated launcher did not confirm startup.");
            await WriteResultAsync(stage, "PASS", "Updated launcher rendered successfully.", plan);
            Log($"Launcher update PASS: {plan.TargetVersion}; rollback backup: {backup}");
            return 0;
        }
        catch (Exception failure)
        {
            // Rollback happens only if the swap occurred; otherwise the result is NOT_APPLIED.
            Log($"Launcher apply failure: {failure.Message}");
            try
            {
                if (moved && installed != "" && plan != null)
                {
                    // The child is killed first so the installed file can be replaced.
                    if (child is { HasExited: false })
                    {
                        child.Kill();
                        using CancellationTokenSource exitTimeout = new(TimeSpan.FromSeconds(15));
                        await child.WaitForExitAsync(exitTimeout.Token);
                    }
                    // Restores only when the installed file is still the target and the backup
                    // still the original. Anything else throws to RECOVERY_STOP without
                    // overwriting.
                    if (!EqualHash(await Sha256Async(installed), plan.TargetSha256) ||
                        !EqualHash(await Sha256Async(backup), plan.CurrentSha256))
                        throw new IOException("Rollback gate: unexpected installed/backup hash; no overwrite performed.");
                    // Swaps the backup back and keeps the rejected build as failed.exe.
                    File.Replace(backup, installed, Path.Combine(stage, "failed.exe"));
                    if (!EqualHash(await Sha256Async(installed), plan.CurrentSha256))
                        throw new IOException("Restored launcher hash mismatch.");
                    await WriteResultAsync(stage, "ROLLED_BACK", failure.Message, plan);
                }
                else await WriteResultAsync(stage, "NOT_APPLIED", failure.Message, plan);
                // Written whenever the plan loaded. This is the marker TryStartAsync checks to
                // defer the release.
                if (plan != null && installed != "")
                {
                    string marker = GetFailurePath(installed, plan.TargetSha256);
                    Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                    await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("O"));
                }
                // Relaunches the original only after the parent is gone and the installed file
                // hashes to the original, whether restored or never replaced.
                if (parentExited && installed != "" && plan != null && EqualHash(await Sha256Async(installed), plan.CurrentSha256))
                {
                    ProcessStartInfo revert = new(installed) { UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(installed)! };
                    revert.ArgumentList.Add("--skip-launcher-update-once");
                    Process.Start(revert)?.Dispose();
                }
            }
            catch (Exception recovery)
            {
                // A failure during recovery is recorded with both messages joined.
                Log($"Launcher recovery STOP: {recovery.Message}");
                await WriteResultAsync(stage, "RECOVERY_STOP", $"{failure.Message} / {recovery.Message}", plan);
            }
            return 1;
        }
        finally { child?.Dispose(); applyLock?.Dispose(); }
    }

    /// <summary>
    /// Accepts only a health.json in a GUID folder under .launcher-update of this app's base
    /// directory, with a GUID token. It writes the token, this process id and CurrentVersion for
    /// ApplyAsync to compare.
    /// </summary>
    public static void WriteHealthReceipt(string healthPath, string token)
    {
        string full = Path.GetFullPath(healthPath);
        string directory = Path.GetDirectoryName(full)!;
        if (!full.StartsWith(Path.Combine(AppContext.BaseDirectory, ".launcher-update") + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(full) != "health.json" ||
            !Guid.TryParseExact(Path.GetFileName(directory), "N", out _) ||
            !Guid.TryParseExact(token, "N", out _))
            throw new InvalidDataException("Invalid launcher startup receipt location.");
        // Writing to .tmp and then moving over the target keeps ApplyAsync's poll from seeing a
        // half-written receipt.
        File.WriteAllText(full + ".tmp", JsonSerializer.Serialize(
            new { Token = token, Pid = Environment.ProcessId, Version = CurrentVersion }));
        File.Move(full + ".tmp", full, true);
    }

    /// <summary>
    /// Overwrites result.json each time, so the last status written wins. With no plan,
    /// TargetVersion is null.
    /// </summary>
    private static Task WriteResultAsync(string stage, string status, string message, LauncherUpdatePlan? plan) =>
        File.WriteAllTextAsync(Path.Combine(stage, "result.json"), JsonSerializer.Serialize(
            new { Status = status, Message = message, TargetVersion = plan?.TargetVersion,
                UpdatedAtUtc = DateTime.UtcNow }, JsonOptions));

    /// <summary>
    /// Uppercasing the path and lowercasing the hash maps case variants to one marker. Hashing them
    /// yields a fixed-length file name.
    /// </summary>
    private static string GetFailurePath(string installed, string sha256)
    {
        string identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(installed).ToUpperInvariant() + "|" + sha256.ToLowerInvariant())));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZensaVan", "update-failures", identity + ".txt");
    }

    /// <summary>
    /// Appends one timestamped line per call. Every error is swallowed so logging cannot interrupt
    /// an update or a rollback.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ZensaVan");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "launcher-update.log"),
                DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}
