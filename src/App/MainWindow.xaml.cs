/*
 * Wires the window to a new view model: data loads once the window is shown, a close request
 * closes the window, and closing disposes the view model.
 */
using RaltaNex.Launcher.Services;
using RaltaNex.Launcher.ViewModels;

namespace RaltaNex.Launcher.App;

public sealed partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        var viewModel = new MainViewModel(new LauncherController());
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        Loaded += async (_, _) => await viewModel.LoadAsync();
        Closed += (_, _) => viewModel.Dispose();
    }
}
