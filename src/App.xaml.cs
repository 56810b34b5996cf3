/*
 * Starts the application with the light workspace theme and opens the main window.
 * ApplyWorkspaceTheme switches both the shared theme and the workspace foreground brush.
 */
using System.Windows;
using Synolin.Uninstaller.ViewModels;
using Synolin.Uninstaller.Views;
using Synolin.Uninstaller.Views.Dialogs;

namespace Synolin.Uninstaller;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplyWorkspaceTheme(false);
        new MainWindow().Show();
    }

    internal static void ApplyWorkspaceTheme(bool dark)
    {
        UI.Services.ThemeService.Apply(dark ? UI.Services.ThemeKey.DarkAuto : UI.Services.ThemeKey.Default, false);
        if (Current is null) return;
        var primary = new System.Windows.Media.SolidColorBrush(dark
            ? System.Windows.Media.Color.FromRgb(18, 32, 27) : System.Windows.Media.Colors.White);
        // Freezing makes the brush immutable, so one instance in application resources can be
        // shared by all elements that use it.
        primary.Freeze();
        Current.Resources["WorkspacePrimaryForeground"] = primary;
    }
}
