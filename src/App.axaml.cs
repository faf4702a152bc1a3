/*
 * Starts the desktop app in the dark theme with a boot window as main window, and runs that
 * window's async routine once it has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Milerex.Launcher;

namespace Milerex.Launcher;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (Current is not null)
            Current.RequestedThemeVariant = ThemeVariant.Dark;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var boot = new BootWindow();
            // With explicit shutdown, closing the boot window does not end the process; something
            // must call Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = boot;

            // RunAsync starts only after the window is shown; its task is not awaited here.
            boot.Opened += (_, _) => boot.RunAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
