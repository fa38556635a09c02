/*
 * Holds the launcher settings and stores them as JSON in the user's application-data folder. A
 * folder counts as a game installation only if it contains bin\em5.exe.
 */
using System.Text.Json;

namespace RaltaNex.Launcher.Core;

public sealed record LauncherSettings
{
    public string? EmergencyPath { get; init; }
    public string ApiBaseUrl { get; init; } = "https://updates.example";
    public bool CloseLauncherAfterStart { get; init; }
    /// <summary>
    /// Derived rather than stored: an EmergencyPath of D:\Game gives D:\Game\mods\RaltaNex, and a
    /// null path gives the relative mods\RaltaNex.
    /// </summary>
    public string ModPath => Path.Combine(EmergencyPath ?? "", "mods", "RaltaNex");
}

public sealed class LauncherSettingsStore
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaltaNex", "Launcher", "settings.json");

    /// <summary>
    /// A missing file yields default settings. A malformed file is not caught here, so the
    /// deserializer's exception reaches the caller.
    /// </summary>
    public Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(JsonFile.Read<LauncherSettings>(_path) ?? new());

    public Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken) => JsonFile.WriteAsync(_path, settings, cancellationToken);
}

public sealed class GameInstallationLocator
{
    public const string ExecutableName = "em5.exe";

    public static bool IsEmergencyInstallation(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "bin", ExecutableName));

    /// <summary>
    /// Tries two folder names under Program Files (x86) in order and returns the first that holds
    /// the executable, or null if neither does.
    /// </summary>
    public string? FindInstallation() => new[] { @"Steam\steamapps\common\EMERGENCY 20", "EMERGENCY 20" }
        .Select(folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), folder))
        .FirstOrDefault(IsEmergencyInstallation);
}

internal static class JsonFile
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The two Respect flags make
    /// deserialization fail on a null for a non-nullable member or on a missing required
    /// constructor argument.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };

    public static T? Read<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : default;

    public static Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // Creates the parent folder first, so saving also works on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, Options), cancellationToken);
    }
}
