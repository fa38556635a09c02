/*
 * Immutable records that carry the launcher's display state and progress values from the service
 * layer to the views.
 */
namespace RaltaNex.Launcher.Services;

public sealed record LauncherSnapshot(
    string? GamePath,
    string LocalVersion,
    string ServerVersion,
    LauncherAction RecommendedAction,
    bool IsConnected,
    bool CloseAfterLaunch,
    string StatusMessage);

public sealed record LauncherProgress(double Percent, string CurrentFile, long ProcessedBytes, long TotalBytes);
