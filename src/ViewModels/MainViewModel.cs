/*
 * Backs the window with commands and a LauncherSnapshot that the controller returns after each
 * operation. Every async command goes through RunAsync, which turns any exception into the
 * snapshot's status message and then raises one change notification covering all properties. The
 * view model is also the progress sink handed to the controller. What the primary button does
 * follows Snapshot.RecommendedAction.
 */
using System.ComponentModel;
using RaltaNex.Launcher.Infrastructure;
using RaltaNex.Launcher.Services;

namespace RaltaNex.Launcher.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged, IProgress<LauncherProgress>, IDisposable
{
    private readonly ILauncherController _controller;

    public MainViewModel(ILauncherController controller)
    {
        _controller = controller;
        ShowHomeCommand = new RelayCommand(() => Show(LauncherPage.Home));
        ShowRepairCommand = new RelayCommand(() => Show(LauncherPage.Repair));
        ShowSettingsCommand = new RelayCommand(() => Show(LauncherPage.Settings));
        PrimaryCommand = Job(RunPrimaryActionAsync);
        // The snapshot returned by RepairAsync replaces the current one, so the recommended action
        // is updated after a repair.
        RepairCommand = Job(async token => Snapshot = await _controller.RepairAsync(GamePath, this, token));
        ClearCachesCommand = Job(token => _controller.ClearSafeCachesAsync(GamePath, token));
        SaveSettingsCommand = Job(token => _controller.SaveSettingsAsync(GamePath, CloseAfterLaunch, token));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CloseRequested;

    public RelayCommand ShowHomeCommand { get; }
    public RelayCommand ShowRepairCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public AsyncRelayCommand PrimaryCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public AsyncRelayCommand ClearCachesCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    /// <summary>
    /// Initial state before LoadAsync; the default action value 0 selects the first label.
    /// </summary>
    public LauncherSnapshot Snapshot { get; private set; } = new(null, "", "", default, false, false, "");
    public LauncherProgress? Progress { get; private set; }
    public string GamePath { get; set; } = "";
    public bool CloseAfterLaunch { get; set; }
    public int PageIndex { get; private set; }
    /// <summary>
    /// The action's numeric value indexes this array, so the labels must stay in the enum's order,
    /// and a value above 3 throws.
    /// </summary>
    public string PrimaryActionText => new[] { "Prüfen", "Aktualisieren", "Launcher-Update", "Spielen" }[(int)Snapshot.RecommendedAction];

    public Task LoadAsync() => RunAsync(async token =>
    {
        Snapshot = await _controller.LoadAsync(token);
        // GamePath and CloseAfterLaunch are copied out so the form can edit them without changing
        // the snapshot.
        GamePath = Snapshot.GamePath ?? "";
        CloseAfterLaunch = Snapshot.CloseAfterLaunch;
        try
        {
            // Only HttpRequestException is swallowed, so an unreachable update server still leaves
            // the game actions usable; other failures end up in the status message.
            if ((await _controller.CheckAppUpdateAsync(token)).UpdateAvailable)
            {
                Snapshot = Snapshot with { RecommendedAction = LauncherAction.UpdateApp };
            }
        }
        catch (HttpRequestException)
        {
        }
    });

    public void Report(LauncherProgress value)
    {
        // Called by the controller during long jobs; every report refreshes all bindings.
        Progress = value;
        Changed();
    }

    private async Task RunPrimaryActionAsync(CancellationToken token)
    {
        var action = Snapshot.RecommendedAction;
        if (action == LauncherAction.Launch)
        {
            // The close request is raised only after LaunchGameAsync has returned without
            // throwing.
            await _controller.LaunchGameAsync(GamePath, CloseAfterLaunch, token);
            if (CloseAfterLaunch)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        else if (action == LauncherAction.UpdateApp)
        {
            await _controller.ApplyAppUpdateAsync(this, token);
            // The new file is in place only on disk; the running process is unchanged, hence the
            // restart message.
            Snapshot = Snapshot with { StatusMessage = "Bitte den Launcher neu starten." };
        }
        else
        {
            // Any action other than Launch and UpdateApp runs the check if it is Check, and the
            // update otherwise.
            Snapshot = await (action == LauncherAction.Check
                ? _controller.CheckForUpdatesAsync(GamePath, this, token)
                : _controller.ApplyUpdateAsync(GamePath, this, token));
        }
    }

    private AsyncRelayCommand Job(Func<CancellationToken, Task> job) => new(() => RunAsync(job));

    private async Task RunAsync(Func<CancellationToken, Task> job)
    {
        try
        {
            // No cancellation is ever requested, since the token passed is always None.
            await job(CancellationToken.None);
        }
        catch (Exception exception)
        {
            Snapshot = Snapshot with { StatusMessage = exception.Message };
        }

        Changed();
    }

    private void Show(LauncherPage page)
    {
        PageIndex = (int)page;
        Changed();
    }

    /// <summary>
    /// An empty property name tells bindings that every property has changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new(string.Empty));

    public void Dispose() => _controller.Dispose();
}
