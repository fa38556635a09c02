/*
 * Runs the launcher's work against the settings file and the mod folder. InitializeAsync loads the
 * settings and fills in a detected game path. CheckAsync hashes every manifest file under ModPath,
 * and RepairAsync downloads the files that CheckAsync found missing or wrong. Both walk their file
 * lists through ForEachFileAsync, which reports byte-weighted progress after each file. Settings
 * is shared state that every operation reads, so InitializeAsync or SaveSettingsAsync should run
 * before the others.
 */
using System.Diagnostics;

namespace RaltaNex.Launcher.Core;

public sealed record LauncherProgress(string CurrentFile, long CompletedBytes, long TotalBytes)
{
    /// <summary>
    /// Share of bytes done on a 0–100 scale; for example, 250 of 1000 bytes gives 25.
    /// </summary>
    public double Percentage => CompletedBytes * 100d / TotalBytes;
}

public sealed record FileVerificationResult(UpdateManifest Manifest, IReadOnlyList<ManifestFile> MissingOrInvalidFiles)
{
    public bool IsCurrent => MissingOrInvalidFiles.Count == 0;
}

public sealed class LauncherController(
    LauncherSettingsStore store,
    GameInstallationLocator locator,
    LauncherUpdateClient updates,
    EmergencyCacheService cacheService,
    EmergencyGameLauncher gameLauncher)
{
    public LauncherSettings Settings { get; private set; } = new();

    public async Task<LauncherSettings> InitializeAsync(CancellationToken cancellationToken)
    {
        Settings = await store.LoadAsync(cancellationToken);
        // Searches only when the stored path has no bin\em5.exe under it. A found path is saved,
        // so the next start skips the search; if nothing is found, the stored value stays.
        if (!GameInstallationLocator.IsEmergencyInstallation(Settings.EmergencyPath) && locator.FindInstallation() is { } found)
        {
            await SaveSettingsAsync(Settings with { EmergencyPath = found }, cancellationToken);
        }

        return Settings;
    }

    public async Task SaveSettingsAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        await store.SaveAsync(settings, cancellationToken);
        // Settings is replaced only after the write succeeds, so a failed save leaves the
        // in-memory settings unchanged.
        Settings = settings;
    }

    public async Task<FileVerificationResult> CheckAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        var manifest = await updates.GetManifestAsync(new Uri(Settings.ApiBaseUrl), cancellationToken);
        var invalid = new List<ManifestFile>();
        await ForEachFileAsync(manifest.Files, progress, async file =>
        {
            // Missing files count as invalid because MatchesAsync returns false for a path that
            // does not exist.
            if (!await LauncherUpdateClient.MatchesAsync(Path.Combine(Settings.ModPath, file.Path), file.Sha256, cancellationToken))
            {
                invalid.Add(file);
            }
        });
        return new FileVerificationResult(manifest, invalid);
    }

    public Task RepairAsync(FileVerificationResult verification, IProgress<LauncherProgress> progress, CancellationToken cancellationToken) =>
        ForEachFileAsync(verification.MissingOrInvalidFiles, progress, file => Path.IsPathRooted(file.Path) || file.Path.Split('/', '\\').Contains("..")
            ? throw new InvalidDataException($"Ungültiger Dateipfad: {file.Path}")
            : updates.DownloadAsync(
            new Uri(new Uri(Settings.ApiBaseUrl), "files/" + file.Path), file.Sha256, Path.Combine(Settings.ModPath, file.Path), null, cancellationToken));

    public Task ClearCacheAsync(CancellationToken cancellationToken) => Task.Run(() => cacheService.Clear(Settings.ModPath), cancellationToken);

    /// <summary>
    /// Uses EmergencyPath as stored; the executable is looked up in its bin folder.
    /// </summary>
    public void LaunchGame() => gameLauncher.Start(Settings.EmergencyPath!);

    private static async Task ForEachFileAsync(IReadOnlyList<ManifestFile> files, IProgress<LauncherProgress> progress, Func<ManifestFile, Task> work)
    {
        // Sizes come from the manifest, not from disk. For example, files of 10 and 30 bytes
        // report 10/40 and then 40/40, each after that file's work has finished.
        var total = files.Sum(file => file.Size);
        long completed = 0;
        foreach (var file in files)
        {
            await work(file);
            progress.Report(new LauncherProgress(file.Path, completed += file.Size, total));
        }
    }
}

public sealed class EmergencyCacheService
{
    public void Clear(string modPath)
    {
        var cachePath = Path.Combine(modPath, "cache");
        if (Directory.Exists(cachePath))
        {
            Directory.Delete(cachePath, true);
        }
    }
}

public sealed class EmergencyGameLauncher(string? arguments)
{
    public void Start(string gamePath)
    {
        var binPath = Path.Combine(gamePath, "bin");
        Process.Start(new ProcessStartInfo(Path.Combine(binPath, GameInstallationLocator.ExecutableName), arguments ?? "") { WorkingDirectory = binPath })?.Dispose();
    }
}
