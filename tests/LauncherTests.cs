/*
 * Drives the view model end to end against a temporary copy of the stub files and a local Python
 * update server. It covers page switching, the launcher self-update, settings validation, check
 * and update, detection of a changed server file, repair, cache clearing, and launching with
 * close. Each command is started without awaiting and then polled until it can execute again.
 */
using System.Diagnostics;
using RaltaNex.Launcher.Infrastructure;
using RaltaNex.Launcher.Services;
using RaltaNex.Launcher.ViewModels;
using Xunit;

namespace RaltaNex.Launcher.Tests;

public sealed class LauncherTests
{
    [Fact]
    public async Task EveryJobRunsThroughTheWindowsCommands()
    {
        var stubs = AppContext.BaseDirectory + "../../../../stubs";
        var root = Directory.CreateTempSubdirectory().FullName;
        Process.Start("cp", ["-r", stubs + "/.", root]).WaitForExit();
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the settings file lands
        // inside the temporary root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        var server = Process.Start(new ProcessStartInfo("python3", [stubs + "/update-server.py", "0", root + "/server"]) { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        var game = root + "/emergency20";
        var modFile = game + "/mods/RaltaNex/data/vehicles.txt";
        var launcher = AppContext.BaseDirectory + "RaltaNex.Launcher.App.exe";
        // The server's first line of output is taken as the API base URL.
        await new Core.LauncherSettingsStore().SaveAsync(new Core.LauncherSettings { ApiBaseUrl = server.StandardOutput.ReadLine()! }, default);
        // The fake launcher file holds the text of root, so after the self-update the .old backup
        // must contain that text.
        File.WriteAllText(launcher, root);
        using var viewModel = new MainViewModel(new LauncherController());
        var closeRequested = false;
        viewModel.CloseRequested += (_, _) => closeRequested = true;

        viewModel.ShowSettingsCommand.Execute(null);
        Assert.Equal(2, viewModel.PageIndex);
        viewModel.ShowRepairCommand.Execute(null);
        Assert.Equal(1, viewModel.PageIndex);
        viewModel.ShowHomeCommand.Execute(null);
        Assert.Equal(0, viewModel.PageIndex);

        await viewModel.LoadAsync();
        await RunAsync(viewModel.PrimaryCommand);
        Assert.Equal(("1.1.0\n", root), (File.ReadAllText(launcher), File.ReadAllText(launcher + ".old")));
        Directory.Move(root + "/server/launcher/1.1.0", root + "/server/launcher/1.0.0.0");
        await viewModel.LoadAsync();

        viewModel.GamePath = root;
        // root itself is not accepted as a game folder (the game is in its emergency20 subfolder),
        // so saving it must produce the rejection message.
        await RunAsync(viewModel.SaveSettingsCommand);
        Assert.Contains("keine gültige", viewModel.Snapshot.StatusMessage);
        viewModel.GamePath = game;
        // Two primary runs follow the recommended actions in turn and bring the mod up to the
        // server's state.
        await RunAsync(viewModel.PrimaryCommand);
        await RunAsync(viewModel.PrimaryCommand);
        // Changing a served file must turn the recommendation into Update on the next load.
        File.AppendAllText(root + "/server/mod/data/vehicles.txt", "neu");
        await viewModel.LoadAsync();
        Assert.Equal(LauncherAction.Update, viewModel.Snapshot.RecommendedAction);
        await RunAsync(viewModel.RepairCommand);
        await viewModel.LoadAsync();
        Assert.Equal((LauncherAction.Launch, "Fahrzeuge\nneu"), (viewModel.Snapshot.RecommendedAction, File.ReadAllText(modFile)));
        var cache = Directory.CreateDirectory(game + "/mods/RaltaNex/cache");
        await RunAsync(viewModel.ClearCachesCommand);
        Assert.True(!Directory.Exists(cache.FullName) && File.Exists(modFile));

        viewModel.CloseAfterLaunch = true;
        await RunAsync(viewModel.PrimaryCommand);
        // The started game may write its marker file after Start returns, so the file is polled
        // for.
        Assert.True(closeRequested && await WaitUntilAsync(() => File.Exists(game + "/bin/launched.txt")));
    }

    private static Task<bool> RunAsync(AsyncRelayCommand command)
    {
        // Execute does not wait for the job to finish, so the command is polled until CanExecute
        // is true again.
        command.Execute(null);
        return WaitUntilAsync(() => command.CanExecute(null));
    }

    private static async Task<bool> WaitUntilAsync(Func<bool> condition)
    {
        // Up to 250 polls 40 ms apart, about 10 seconds in total; the final check's result is
        // returned so callers can assert on a timeout.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(40);
        }

        return condition();
    }
}
