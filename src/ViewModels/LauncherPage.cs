/*
 * Lists the three pages the launcher's views can switch between.
 */
namespace RaltaNex.Launcher.ViewModels;

public enum LauncherPage
{
    Home,
    Repair,
    Settings
}
