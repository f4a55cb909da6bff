/*
 * Acts as the WiX Burn bootstrapper application: it turns command-line switches into engine
 * numeric variables, picks a window title, builds the WPF main window with its view model, and
 * quits early when another installer instance or, in some modes, target applications are running.
 * It then starts detection, shows the window only for full or passive display, and runs the WPF
 * dispatcher loop on the Run thread until the engine quits. The public helpers queue work onto the
 * window's dispatcher. Exit and ShowErrorAndClose share QuitEngine, which closes the
 * single-instance mutex before calling Engine.Quit(0).
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using Ralnelix.Hub.Bootstrap.UI.View;
using Ralnelix.Hub.Bootstrap.UI.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Application = System.Windows.Application;

[assembly: BootstrapperApplication(typeof(Ralnelix.Hub.Bootstrap.UI.InstallerUiBootstrapper))]

namespace Ralnelix.Hub.Bootstrap.UI
{
    public class InstallerUiBootstrapper : BootstrapperApplication
    {
        private const string InstallerMutexId = "RALNELIX Hub Installer 92AE766A-C6BB-4180-AE06-A6FF7A49B0FB";

        private Mutex _mutex;
        private string _installerOrUpdaterTitle;

        internal MainWindow MainWindow { get; set; }

        internal IntPtr MainWindowHandle { get; private set; }

        protected override void Run()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();

                // BootstrapperUpgrade becomes 1 when any argument matches -burn.related.upgrade,
                // ignoring case, and 0 otherwise.
                Engine.NumericVariables["BootstrapperUpgrade"] = args.Any(arg => new Regex(@"^-burn.related.upgrade$",
                    RegexOptions.IgnoreCase).IsMatch(arg))
                    ? 1
                    : 0;
                // CheckUpdates and ShowUpdatesScreen are written only for install launches.
                if (Command.Action == LaunchAction.Install)
                {
                    Engine.NumericVariables["CheckUpdates"] = args.Any(arg =>
                        new Regex(@"^CheckUpdates=1$", RegexOptions.IgnoreCase).IsMatch(arg))
                        ? 1
                        : 0;
                    // For example, arguments with CheckUpdates=1 but no -burn.related.update give
                    // 1, both switches give 0, and no CheckUpdates=1 gives 0.
                    Engine.NumericVariables["ShowUpdatesScreen"] = args.Any(arg =>
                        new Regex(@"^-burn.related.update$", RegexOptions.IgnoreCase).IsMatch(arg))
                        ? 0
                        : Engine.NumericVariables["CheckUpdates"];
                }
                // The updater title is used only for an install with CheckUpdates set to 1, and it
                // is stored before the instance check, which uses it for its message box.
                _installerOrUpdaterTitle = Command.Action == LaunchAction.Install &&
                                           Engine.NumericVariables["CheckUpdates"] == 1
                    ? Resources.UpdaterTitle
                    : Resources.InstallerTitle;

                Engine.Log(LogLevel.Verbose, "Creating UI");
                var mainWindowDataContext = new MainWindowViewModel(this);
                MainWindow = new MainWindow
                {
                    DataContext = mainWindowDataContext
                };
                // EnsureHandle creates the Win32 handle without showing the window, so
                // MainWindowHandle is valid even in display modes where the window is never shown.
                MainWindowHandle = new System.Windows.Interop.WindowInteropHelper(MainWindow).EnsureHandle();

                // The instance check runs first. The running-applications check applies only to
                // uninstall or non-full display, so a full-display install skips it.
                var quitInstaller = CheckInstallerRunningAlready() ||
                                    ((Command.Action == LaunchAction.Uninstall || Command.Display != Display.Full) &&
                                     mainWindowDataContext.CheckApplicationsRunning());

                if (quitInstaller)
                {
                    Exit();
                }

                Engine.Detect();

                if (Command.Display == Display.Full || Command.Display == Display.Passive)
                {
                    // show the main UI 
                    MainWindow.Show();
                }

                // run the dispatcher 
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                // Burn waits for Quit, so a failure is logged and ends the engine with its code.
                Engine.Log(LogLevel.Error, ex.ToString());
                Engine.Quit(ex.HResult);
            }
        }

        /// <summary>
        /// Returns true only when another instance is found. Non-full display, or an install
        /// carrying CheckUpdates=1 together with -burn.related.update, skips the check.
        /// </summary>
        private bool CheckInstallerRunningAlready()
        {
            if (Command.Display != Display.Full || (Command.Action == LaunchAction.Install && Engine.NumericVariables["CheckUpdates"] == 1 && Engine.NumericVariables["ShowUpdatesScreen"] == 0))
            {
                return false;
            }
            // The named mutex is kept in _mutex until QuitEngine closes it. If createdNew is
            // false, another process already holds that name.
            _mutex = new Mutex(true, InstallerMutexId, out var createdNew);
            // Any running process named Installer or CDInster also counts as another instance.
            var installerRunning = new[] { "Installer", "CDInster" }.Any(installerProcessName => Process.GetProcessesByName(installerProcessName).Any());
            if (!createdNew || installerRunning)
            {
                Engine.Log(LogLevel.Error, Resources.InstallerRunningAlreadyMessage);
                System.Windows.MessageBox.Show(Resources.InstallerRunningAlreadyMessage, _installerOrUpdaterTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return true;
            }
            return false;
        }

        #region Bootstrapper Events

        public void Alert(string message)
        {
            // BeginInvoke queues the message box on the UI thread and returns without waiting for
            // it.
            MainWindow.Dispatcher.BeginInvoke(new Action(() => { System.Windows.MessageBox.Show(message, MainWindowViewModel.InstallerOrUpdaterTitle); }));
        }

        public void ShowErrorAndClose(string message)
        {
            // The queued steps run in order: show the message, close the window, then quit the
            // engine.
            MainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Windows.MessageBox.Show(message, MainWindowViewModel.InstallerOrUpdaterTitle);
                MainWindow.Close();
                QuitEngine();
            }));
        }

        #endregion Bootstrapper Events

        public void Exit()
        {
            // The null-conditional lets Exit run before the window exists. QuitEngine runs at once
            // on the calling thread and does not wait for the queued close.
            MainWindow?.Dispatcher.BeginInvoke(new Action(() => { MainWindow.Close(); }));
            QuitEngine();
        }

        public void CloseWindow()
        {
            MainWindow.Dispatcher.BeginInvoke(new Action(() => { MainWindow.Close(); }));
        }

        public void ExecuteOnDispatcher(Action body)
        {
            MainWindow.Dispatcher.BeginInvoke(body);
        }
        private void QuitEngine()
        {
            // Nulling the mutex after closing it makes any later QuitEngine call skip this step.
            if (_mutex != null)
            {
                _mutex.Close();
                _mutex = null;
            }
            Engine.Quit(0);
            Engine.Log(LogLevel.Verbose, "Exiting UI.");
        }
    }
}
