/*
 * Starts the launcher. It first sets up crash reporting, then lets the self-updater consume an
 * apply-update invocation, then tries to hand off to a module host. Only after those does it clean
 * up stale sessions, show a splash and await the startup service before opening the main window.
 * Every failure path closes the splash if one exists, reports the exception and shuts down.
 */
using System;
using System.IO;
using System.Windows;

namespace GSPNToolV2.Launcher
{
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Marking the exception handled stops WPF from ending the process abruptly, so the
            // report is shown and an orderly shutdown is requested instead.
            DispatcherUnhandledException += (_, args) =>
            {
                ReportStartupFailure(args.Exception);
                args.Handled = true;
                Shutdown();
            };
            // Exceptions from non-UI threads can't be marked handled here, so this only writes and
            // shows the report before the runtime ends the process.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception startupException)
                {
                    ReportStartupFailure(startupException);
                }
            };

            base.OnStartup(e);
            SplashWindow splash = null;
            try
            {
                string[] commandLine = Environment.GetCommandLineArgs();
                // An apply-update invocation is handled entirely by the updater, so the app exits
                // without showing any window.
                if (LauncherSelfUpdater.TryHandleApplyUpdate(commandLine))
                {
                    Shutdown();
                    return;
                }

                LauncherSelfUpdater.QueueCleanup(commandLine);
                // On a successful module-host start this returns without a splash, a main window
                // or a Shutdown call.
                if (TryStartModuleHost(e))
                {
                    return;
                }

                ModuleSessionCleaner.CleanupStaleSessions();
                splash = new SplashWindow();
                splash.Show();

                // Awaiting on the UI thread keeps the splash responsive, and an exception thrown
                // by the service lands in the catch below.
                var startupResult = await LauncherStartupService.RunAsync(splash, CancellationToken.None);
                if (startupResult.UpdatedAndRestarting)
                {
                    splash.Close();
                    Shutdown();
                    return;
                }

                var mainWindow = new MainWindow(LauncherStartupService.ReadUpdatedVersionMessage(commandLine));
                MainWindow = mainWindow;
                mainWindow.Show();
                splash.Close();
            }
            catch (Exception ex)
            {
                splash?.Close();
                ReportStartupFailure(ex);
                Shutdown();
            }
        }

        private static void ReportStartupFailure(Exception exception)
        {
            // The full exception text goes to a fixed file in the temp folder, and a failed write
            // is ignored so the message box still appears.
            var path = Path.Combine(Path.GetTempPath(), "telnevan-launcher-crash.txt");
            try
            {
                File.WriteAllText(path, exception.ToString());
            }
            catch
            {
            }

            System.Windows.MessageBox.Show(
                exception.Message + Environment.NewLine + Environment.NewLine + path,
                "SS GSPN Tool",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
