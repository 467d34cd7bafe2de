/*
 * Logs any exception that reaches the WPF dispatcher unhandled, shows its message with the log
 * path, and marks it handled so the application keeps running instead of terminating.
 */
using System.Windows;
using Innovation.Launcher.Core;

namespace Innovation.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write($"Необработанная ошибка: {args.Exception}");
            MessageBox.Show(
                "Произошла ошибка:\n" + args.Exception.Message +
                "\n\nПодробности: " + Settings.LogPath,
                "Innovation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };
        base.OnStartup(e);
    }
}
