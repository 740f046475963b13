/*
 * Starts the application only in the first running instance; later launches forward their
 * arguments here and then exit. Startup handles the command line through the shared DeviceStorage.
 * It opens the main window and starts the connection only when a current device results. Forwarded
 * arguments go through the same steps on the UI thread.
 */
using System.Collections.Generic;
using System.Windows;
using PelvoBex.Classes;
using PelvoBex.ViewModels;

namespace PelvoBex
{
    public partial class App : Application, ISingleInstanceApp
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!SingleInstance.IsFirstInstance(this))
            {
                Shutdown();
                return;
            }

            DeviceStorage storage = DeviceStorage.Instance;
            // Subscribed before anything else can end startup, so the logger is closed on any
            // later exit.
            Exit += (sender, args) => storage.Logger.Close();
            storage.HandleCommandLine();
            if (storage.CurrentDevice == null)
            {
                return;
            }

            storage.ExitApplicationEvent += OnExitApplication;
            MainWindow = new MainWindow { DataContext = new ApplicationViewModel() };
            MainWindow.Show();
            storage.CurrentDevice.OnExecuteConnect();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Marshalled to the UI thread because this call arrives from the pipe listener's
            // background thread.
            Dispatcher.Invoke(() =>
            {
                DeviceStorage.Instance.HandleCommandLineOnWindowsQueue(args);
                DeviceStorage.Instance.CurrentDevice?.OnExecuteConnect();
                MainWindow?.Activate();
            });
            return true;
        }

        private void OnExitApplication(object sender, ExitProgramEventArgs e)
        {
            if (e.Close)
            {
                Dispatcher.Invoke(() => Shutdown());
            }
        }
    }
}
