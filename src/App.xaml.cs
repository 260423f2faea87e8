/*
 * Starts the installer by setting the allowed TLS protocols, hooking both unhandled-exception
 * paths into a shared crash log, and showing an update window. Once that window has rendered, it
 * runs UpdateService.CheckAndUpdateAsync under a 15-second token and races it against a 16-second
 * delay. If an update was applied, the app asks the user to restart and shuts down. Otherwise it
 * opens LoginWindow as the main window and closes the update window.
 */
using System;
using System.Net;
using System.IO;
using System.Windows;
using MuCompilador.Instalador.Controls;
using MuCompilador.Instalador.Services;
using System.Threading;
using System.Threading.Tasks;

namespace MuCompilador.Instalador
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // With explicit shutdown, closing the update window (the only open window) cannot end
            // the process before the login window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            UpdateService.WriteBootstrapLog();
            var updateWindow = new UpdateWindow();
            updateWindow.Show();
            updateWindow.ContentRendered += async (_, _) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var updateTask = UpdateService.CheckAndUpdateAsync(updateWindow, cts.Token);
                var delayTask = Task.Delay(TimeSpan.FromSeconds(16));
                var completed = await Task.WhenAny(updateTask, delayTask);
                // The update task is awaited only if it won the race, so a timed-out check counts
                // as not applied.
                bool applied = completed == updateTask && await updateTask;
                if (completed != updateTask)
                    cts.Cancel();
                if (applied)
                {
                    MessageBox.Show("Actualización aplicada. Por favor ejecute nuevamente la aplicación.", "Actualización", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
                var loginWindow = new LoginWindow();
                MainWindow = loginWindow;
                loginWindow.Show();
                // Switched only after the login window is MainWindow, so closing the update window
                // next does not shut the app down.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                updateWindow.Close();
            };
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception);
            MessageBox.Show(e.Exception.Message, "Error no controlado", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after a UI-thread error.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                LogException(ex);
            }
        }

        private static void LogException(Exception ex)
        {
            try
            {
                // Written to the executable's folder, and every write failure is swallowed so
                // logging cannot throw again from inside an exception handler.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_compiler_crash.log");
                File.AppendAllText(path, DateTime.Now + Environment.NewLine + ex + Environment.NewLine + "----------------" + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
