/*
 * Wraps the WPF open-file dialog and the WinForms folder browser for the installer UI. Each
 * returns the chosen path, or an empty string when nothing usable is picked or the dialog throws,
 * and an exception is logged through the bootstrapper's engine.
 */
using System;
using Microsoft.Win32;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Forms;

namespace Ralnelix.Hub.Bootstrap.UI.Utils
{
    public class FileUtils
    {
        public static string GetFileToOpen(InstallerUiBootstrapper bootStrapperEngine, string title, string filter)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = title,
                    Filter = filter,
                };
                var result = dialog.ShowDialog();
                // ShowDialog returns a nullable bool, and this test checks only for null and for
                // an empty FileName.
                if (result == null || string.IsNullOrEmpty(dialog.FileName))
                {
                    return string.Empty;
                }
                return dialog.FileName;
            }
            catch (Exception ex)
            {
                bootStrapperEngine.Engine.Log(LogLevel.Error, ex.ToString());
            }

            return string.Empty;
        }

        public static string GetFolderToOpen(InstallerUiBootstrapper bootStrapperEngine, string currentPath = "")
        {
            try
            {
                // SelectedPath sets the folder the browser opens on, and it defaults to an empty
                // string.
                var dialog = new FolderBrowserDialog { SelectedPath = currentPath };
                var result = dialog.ShowDialog();
                // Cancel, any other result, and an empty selection all return an empty string, so
                // callers cannot tell them apart from a logged failure.
                if (result != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath)) 
                {
                    return string.Empty;
                }
                return dialog.SelectedPath;
            }
            catch (Exception ex)
            {
                bootStrapperEngine.Engine.Log(LogLevel.Error, ex.ToString());
            }

            return string.Empty;
        }
    }
}
