/*
 * Wraps the core launcher controller behind a UI-facing contract. Each public operation loads or
 * updates the stored settings, delegates to the core, the update client or the self-updater, and
 * condenses the result into a LauncherSnapshot. The update client and self-updater share one
 * HttpClient, which is disposed with this object. Operations that take a game path first validate
 * it and save it into the settings. After a verification finds every file current, the manifest is
 * saved as the local sync state, which LoadAsync compares against.
 */
using RaltaNex.Launcher.Core;

namespace RaltaNex.Launcher.Services;

public interface ILauncherController : IDisposable
{
    Task<LauncherSnapshot> LoadAsync(CancellationToken cancellationToken);
    Task<LauncherAppUpdateCheck> CheckAppUpdateAsync(CancellationToken cancellationToken);
    Task ApplyAppUpdateAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken);
    Task<LauncherSnapshot> CheckForUpdatesAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken);
    Task<LauncherSnapshot> ApplyUpdateAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken);
    Task<LauncherSnapshot> RepairAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken);
    Task ClearSafeCachesAsync(string gamePath, CancellationToken cancellationToken);
    Task SaveSettingsAsync(string gamePath, bool closeAfterLaunch, CancellationToken cancellationToken);
    Task LaunchGameAsync(string gamePath, bool closeAfterLaunch, CancellationToken cancellationToken);
}

public enum LauncherAction
{
    Check,
    Update,
    UpdateApp,
    Launch
}

public sealed class LauncherController : ILauncherController
{
    /// <summary>
    /// The thirty-minute limit applies to each request that either update component sends through
    /// this shared client.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly LauncherUpdateClient _updates;
    private readonly LauncherSelfUpdater _selfUpdater;
    /// <summary>
    /// Fully qualified because this class shares its name with the core controller it wraps.
    /// </summary>
    private readonly global::RaltaNex.Launcher.Core.LauncherController _core;

    public LauncherController()
    {
        _updates = new LauncherUpdateClient(_httpClient);
        _selfUpdater = new LauncherSelfUpdater(_httpClient);
        _core = new global::RaltaNex.Launcher.Core.LauncherController(
            new LauncherSettingsStore(),
            new GameInstallationLocator(),
            _updates,
            new EmergencyCacheService(),
            new EmergencyGameLauncher(null));
    }

    public async Task<LauncherAppUpdateCheck> CheckAppUpdateAsync(CancellationToken cancellationToken)
    {
        // Initialization loads the settings so ApiBaseUrl can be read. A blank value falls back to
        // the fixed default endpoint.
        await _core.InitializeAsync(cancellationToken);
        var apiBaseUrl = string.IsNullOrWhiteSpace(_core.Settings.ApiBaseUrl)
            ? "https://updates.example"
            : _core.Settings.ApiBaseUrl;
        return await _selfUpdater.CheckAsync(new Uri(apiBaseUrl), cancellationToken);
    }

    public async Task ApplyAppUpdateAsync(IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        await _core.InitializeAsync(cancellationToken);
        var apiBaseUrl = string.IsNullOrWhiteSpace(_core.Settings.ApiBaseUrl)
            ? "https://updates.example"
            : _core.Settings.ApiBaseUrl;
        var apiUri = new Uri(apiBaseUrl);
        // Checks again on every call. When no update is available or the manifest is missing, it
        // throws InvalidOperationException instead of applying anything.
        var check = await _selfUpdater.CheckAsync(apiUri, cancellationToken);
        if (!check.UpdateAvailable || check.Manifest is null)
        {
            throw new InvalidOperationException("Kein Launcher-Update verfügbar.");
        }

        await _selfUpdater.ApplyAsync(apiUri, check.Manifest, Adapt(progress), cancellationToken);
    }

    public async Task<LauncherSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        var settings = await _core.InitializeAsync(cancellationToken);
        var gamePath = settings.EmergencyPath;
        // Without a recognized installation, no network request is made. The snapshot gets a null
        // path, placeholder version texts, IsConnected false and the Check action.
        if (!GameInstallationLocator.IsEmergencyInstallation(gamePath))
        {
            return new LauncherSnapshot(null, "Nicht installiert", "Nicht verbunden", LauncherAction.Check, false, settings.CloseLauncherAfterStart, "EMERGENCY 20 wurde nicht automatisch gefunden.");
        }

        // Read before the try block so the offline fallback below can still show the local
        // version.
        var local = ReadLocalVersion(settings.ModPath);
        try
        {
            var manifest = await _updates.GetManifestAsync(new Uri(settings.ApiBaseUrl), cancellationToken);
            var syncState = LauncherSyncStateStore.TryLoad(settings.ModPath);
            var needsUpdate = LauncherSyncStateStore.NeedsUpdate(local.id, local.name, syncState, manifest);
            // A matching installation that has no stored sync state gets the current manifest
            // saved as its sync state.
            if (!needsUpdate && syncState is null)
            {
                await LauncherSyncStateStore.SaveAsync(settings.ModPath, manifest, cancellationToken);
            }

            var action = needsUpdate ? LauncherAction.Update : LauncherAction.Launch;
            return new LauncherSnapshot(
                gamePath,
                local.name,
                manifest.VersionName,
                action,
                true,
                settings.CloseLauncherAfterStart,
                action == LauncherAction.Launch
                    ? "Version und Content-Fingerprint stimmen überein."
                    : "Eine neuere oder abweichende Version ist verfügbar.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            // Network failures, request timeouts and unreadable manifest data fall back to an
            // offline snapshot. It still offers Launch, with IsConnected false.
            return new LauncherSnapshot(
                gamePath,
                local.name,
                "Nicht erreichbar",
                LauncherAction.Launch,
                false,
                settings.CloseLauncherAfterStart,
                "Installation erkannt. Der Spielstart ist möglich; Online-Prüfung und Reparatur sind derzeit nicht verfügbar.");
        }
    }

    public async Task<LauncherSnapshot> CheckForUpdatesAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        await EnsureSettingsAsync(gamePath, cancellationToken);
        // The sync state is saved only if this check found everything current.
        var verification = await _core.CheckAsync(Adapt(progress), cancellationToken);
        await PersistSyncStateIfCurrentAsync(verification, cancellationToken);
        return CreateSnapshot(verification);
    }

    public async Task<LauncherSnapshot> ApplyUpdateAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        await EnsureSettingsAsync(gamePath, cancellationToken);
        // Repair runs only for an outdated installation. The second CheckAsync re-verifies
        // afterwards, so both the snapshot and the saved sync state reflect the files after repair
        // rather than the earlier result.
        var verification = await _core.CheckAsync(Adapt(progress), cancellationToken);
        if (!verification.IsCurrent)
        {
            await _core.RepairAsync(verification, Adapt(progress), cancellationToken);
        }

        var finalVerification = await _core.CheckAsync(Adapt(progress), cancellationToken);
        await PersistSyncStateIfCurrentAsync(finalVerification, cancellationToken);
        return CreateSnapshot(finalVerification);
    }

    public async Task<LauncherSnapshot> RepairAsync(string gamePath, IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        // Same sequence as ApplyUpdateAsync: check, repair what differs, then check again.
        return await ApplyUpdateAsync(gamePath, progress, cancellationToken);
    }

    public async Task ClearSafeCachesAsync(string gamePath, CancellationToken cancellationToken)
    {
        await EnsureSettingsAsync(gamePath, cancellationToken);
        await _core.ClearCacheAsync(cancellationToken);
    }

    public Task SaveSettingsAsync(string gamePath, bool closeAfterLaunch, CancellationToken cancellationToken)
    {
        // Uses the same validation and write that precede every path-based operation, with the
        // close-after-launch flag given explicitly.
        return EnsureSettingsAsync(gamePath, cancellationToken, closeAfterLaunch);
    }

    public async Task LaunchGameAsync(string gamePath, bool closeAfterLaunch, CancellationToken cancellationToken)
    {
        await EnsureSettingsAsync(gamePath, cancellationToken, closeAfterLaunch);
        // The settings are already saved at this point, so a cancellation here keeps the new path
        // and flag but does not start the game.
        cancellationToken.ThrowIfCancellationRequested();
        _core.LaunchGame();
    }

    private async Task PersistSyncStateIfCurrentAsync(FileVerificationResult verification, CancellationToken cancellationToken)
    {
        if (!verification.IsCurrent)
        {
            return;
        }

        await LauncherSyncStateStore.SaveAsync(_core.Settings.ModPath, verification.Manifest, cancellationToken);
    }

    /// <summary>
    /// Throws DirectoryNotFoundException before anything is written if the path is not a recognized
    /// installation. The with-expression copies the current settings record and changes only the
    /// path and, when a value is given, the close flag. Passing null keeps the stored flag, which
    /// is how ClearSafeCachesAsync and the update methods leave it unchanged.
    /// </summary>
    private async Task EnsureSettingsAsync(string gamePath, CancellationToken cancellationToken, bool? closeAfterLaunch = null)
    {
        if (!GameInstallationLocator.IsEmergencyInstallation(gamePath))
        {
            throw new DirectoryNotFoundException("Der gewählte Ordner ist keine gültige EMERGENCY-20-Installation.");
        }

        await _core.SaveSettingsAsync(_core.Settings with
        {
            EmergencyPath = gamePath,
            CloseLauncherAfterStart = closeAfterLaunch ?? _core.Settings.CloseLauncherAfterStart
        }, cancellationToken);
    }

    private LauncherSnapshot CreateSnapshot(FileVerificationResult verification)
    {
        // IsConnected is always true here because the snapshot comes from a completed
        // verification. The message counts the files that need work; for example, 3 missing or
        // invalid files give a message starting with 3.
        var action = verification.IsCurrent ? LauncherAction.Launch : LauncherAction.Update;
        return new LauncherSnapshot(
            _core.Settings.EmergencyPath,
            ReadLocalVersion(_core.Settings.ModPath).name,
            verification.Manifest.VersionName,
            action,
            true,
            _core.Settings.CloseLauncherAfterStart,
            verification.IsCurrent
                ? "Alle verwalteten Dateien sind vollständig und unverändert."
                : $"{verification.MissingOrInvalidFiles.Count} Dateien müssen repariert oder aktualisiert werden.");
    }

    /// <summary>
    /// Reads versionData.name and the optional versionData.id from launcher_data.json in the mod
    /// folder. A missing file yields a not-installed text. Malformed JSON, or a missing versionData
    /// or name, yields an invalid-metadata text. The id is null in both cases.
    /// </summary>
    private static (string name, string? id) ReadLocalVersion(string modPath)
    {
        var metadataPath = Path.Combine(modPath, "launcher_data.json");
        if (!File.Exists(metadataPath))
        {
            return ("Nicht installiert", null);
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(metadataPath));
            var data = document.RootElement.GetProperty("versionData");
            var name = data.GetProperty("name").GetString() ?? "Unbekannt";
            var id = data.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            return (name, id);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or KeyNotFoundException)
        {
            return ("Metadaten ungültig", null);
        }
    }

    /// <summary>
    /// Each call wraps the UI progress in a new Progress that maps the core's Percentage and
    /// CompletedBytes onto Percent and ProcessedBytes. Progress posts reports to the
    /// synchronization context captured when Adapt runs.
    /// </summary>
    private static IProgress<global::RaltaNex.Launcher.Core.LauncherProgress> Adapt(IProgress<LauncherProgress> progress)
    {
        return new Progress<global::RaltaNex.Launcher.Core.LauncherProgress>(value =>
            progress.Report(new LauncherProgress(value.Percentage, value.CurrentFile, value.CompletedBytes, value.TotalBytes)));
    }

    /// <summary>
    /// Disposing the shared client also ends its use by the update client and the self-updater.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
