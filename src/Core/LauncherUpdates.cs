/*
 * Fetches JSON manifests over HTTP and installs files in three steps: download to a temporary
 * file, check its SHA-256, then move it into place. LauncherSyncStateStore compares the mod
 * manifest's fingerprint and versions with the saved sync state to decide whether the local mod
 * differs from the server. LauncherSelfUpdater reuses the same download path to replace the
 * launcher file, keeping the previous file beside it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaltaNex.Launcher.Core;

public sealed record ManifestFile(string Path, long Size, string Sha256);

public sealed record UpdateManifest(string VersionId, string VersionName, IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// Order matters here: path:hash pairs are joined with newlines in manifest order. For example,
    /// a.txt:AB and b.txt:CD hash the string "a.txt:AB\nb.txt:CD", so reordering the files alone
    /// changes the fingerprint.
    /// </summary>
    public string ContentFingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', Files.Select(file => file.Path + ':' + file.Sha256)))));
}

public sealed record LauncherSyncState(string VersionId, string VersionName, string ContentFingerprint);

public sealed record LauncherAppManifest(string Version, string FileName, string Sha256);

public sealed record LauncherAppUpdateCheck(bool UpdateAvailable, LauncherAppManifest? Manifest);

public sealed class LauncherUpdateClient(HttpClient httpClient)
{
    public Task<UpdateManifest> GetManifestAsync(Uri apiUri, CancellationToken cancellationToken) => GetJsonAsync<UpdateManifest>(new Uri(apiUri, "manifest.json"), cancellationToken);

    public async Task<T> GetJsonAsync<T>(Uri uri, CancellationToken cancellationToken)
    {
        // HTTP failures propagate from here unchanged; only the JSON parse below is wrapped.
        var body = await httpClient.GetStringAsync(uri, cancellationToken);
        try
        {
            // A literal null body is turned into a JsonException, so both a null body and bad JSON
            // surface as InvalidDataException naming the URI.
            return JsonSerializer.Deserialize<T>(body, JsonFile.Options) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"Ungültige Antwort von {uri}", exception);
        }
    }

    public async Task DownloadAsync(Uri uri, string sha256, string targetPath, string? backupPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var temporaryPath = targetPath + ".download";
        // Both streams close at the end of this block, before hashing, so the hash reads the
        // complete file.
        await using (var source = await httpClient.GetStreamAsync(uri, cancellationToken))
        await using (var target = File.Create(temporaryPath))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        // On a mismatch the downloaded file is deleted and the existing target is left as it was.
        if (!await MatchesAsync(temporaryPath, sha256, cancellationToken))
        {
            File.Delete(temporaryPath);
            throw new InvalidDataException($"Die Prüfsumme von {Path.GetFileName(targetPath)} stimmt nicht.");
        }

        if (backupPath is not null)
        {
            // The target file must already exist here, since File.Move throws for a missing
            // source; any earlier backup is overwritten.
            File.Move(targetPath, backupPath, true);
        }

        // The target is replaced only after the hash check has passed.
        File.Move(temporaryPath, targetPath, true);
    }

    public static async Task<bool> MatchesAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        await using var stream = File.OpenRead(path);
        // ToHexString produces uppercase hex, so the comparison ignores case to accept lowercase
        // manifest hashes.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}

public static class LauncherSyncStateStore
{
    public static LauncherSyncState? TryLoad(string modPath) => JsonFile.Read<LauncherSyncState>(Path.Combine(modPath, "launcher_sync.json"));

    public static bool NeedsUpdate(string? localId, string localName, LauncherSyncState? syncState, UpdateManifest manifest) =>
        (localId is null ? localName != manifest.VersionName : localId != manifest.VersionId)
        || syncState is not null && (syncState.VersionId != manifest.VersionId || syncState.ContentFingerprint != manifest.ContentFingerprint);

    public static Task SaveAsync(string modPath, UpdateManifest manifest, CancellationToken cancellationToken) =>
        JsonFile.WriteAsync(Path.Combine(modPath, "launcher_sync.json"), new LauncherSyncState(manifest.VersionId, manifest.VersionName, manifest.ContentFingerprint), cancellationToken);
}

public sealed class LauncherSelfUpdater(HttpClient httpClient)
{
    private readonly LauncherUpdateClient _updates = new(httpClient);

    public async Task<LauncherAppUpdateCheck> CheckAsync(Uri apiUri, CancellationToken cancellationToken)
    {
        var manifest = await _updates.GetJsonAsync<LauncherAppManifest>(new Uri(apiUri, "launcher.json"), cancellationToken);
        // Version.Parse throws on a malformed version string. An update is offered only when the
        // manifest version is strictly higher than this assembly's version.
        return new LauncherAppUpdateCheck(Version.Parse(manifest.Version) > typeof(LauncherSelfUpdater).Assembly.GetName().Version, manifest);
    }

    public async Task ApplyAsync(Uri apiUri, LauncherAppManifest manifest, IProgress<LauncherProgress> progress, CancellationToken cancellationToken)
    {
        // GetFileName drops any directory part for the local copy, while the download URL uses
        // FileName as given. The current launcher file is kept as the .old backup.
        var targetPath = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(manifest.FileName));
        await _updates.DownloadAsync(new Uri(apiUri, "launcher/" + manifest.FileName), manifest.Sha256, targetPath, targetPath + ".old", cancellationToken);
        // Progress is reported once, as 1 of 1, after the download has finished.
        progress.Report(new LauncherProgress(manifest.FileName, 1, 1));
    }
}
