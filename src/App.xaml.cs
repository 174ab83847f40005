/*
 * Sets up crash reporting at startup: both unhandled-exception handlers write the full exception
 * to the session log and show the user the exception type, message and log path.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace HotelTvProvisioner;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Log FIRST so even a crash in startup is captured.
        AppLog.Write("APP", $"Startup. LogPath={AppLog.Path}");
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Write("CRASH", e.Exception.ToString());
        // Show the actual message so we can diagnose instead of "the app closed".
        System.Windows.MessageBox.Show(
            $"Unexpected error:\n\n{e.Exception.GetType().Name}: {e.Exception.Message}\n\n" +
            $"Full trace saved to:\n{AppLog.Path}\n\n" +
            "Please send that file to Harbourline support.",
            "Atrium Installer",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
        // Marking it handled keeps the WPF application running after the dialog is closed, instead
        // of the dispatcher ending it.
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed object, so anything thrown that is not an Exception is neither
        // logged nor shown.
        if (e.ExceptionObject is Exception ex)
        {
            AppLog.Write("FATAL", ex.ToString());
            // This event has no Handled flag, so the dialog is only a final notice before the
            // runtime ends the process.
            System.Windows.MessageBox.Show(
                $"Fatal error:\n\n{ex.GetType().Name}: {ex.Message}\n\nFull trace: {AppLog.Path}",
                "Atrium Installer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
