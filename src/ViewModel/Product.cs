/*
 * A bindable view model for one package shown in the product list. Setters for the state
 * properties raise change notifications, and derived text properties are notified alongside the
 * state they depend on. InstallForBinding is the entry point for the UI checkbox: it sets Install
 * and then asks MainViewModel to refresh the install-all checkbox. Code that sets Install directly
 * skips that refresh.
 */
using Ralnelix.Hub.Bootstrap.UI.Utils;
using Mvvm;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;

namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    public class Product : BindableBase
    {
        public MainWindowViewModel MainViewModel { get; set; }
        public string Id { get; set; } // This is used to provide the Id for the product, used to find the product from the bootstrapper.
        public string Name { get; set; } // The name of the product, used for display
        public string Description { get; set; }
        public string PId { get; set; }
        public int? ProductLicenceId { get; set; } // The product licence id, if this is null then this is not a licensable product
        public BootstrapperApplicationConfig.PackageType PackageType { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>
        /// Dependencies and LaunchAction are plain fields, so changing them raises no notification
        /// and does not refresh InstallStateText.
        /// </summary>
        public string[] Dependencies;
        public string Prerequisite { get; set; }
        public string ApplicationProcessName { get; set; }
        public LaunchAction LaunchAction;

        private InstallState _installState;
        private LicenseState _licenseState;
        private double _progress;
        private PackageState _packageState;
        private bool _install;
        private bool _dependencyInstall;

        /// <summary>
        /// Setting this dereferences MainViewModel, so MainViewModel must be assigned before any
        /// binding writes to it.
        /// </summary>
        public bool InstallForBinding
        {
            get { return Install; }
            set
            {
                Install = value;
                // Update the checkbox for install all.
                MainViewModel.UpdateInstallAllProducts();
            }
        }

        public bool Install
        {
            get { return _install; }
            set
            {
                _install = value;
                OnPropertyChanged(() => Install);
                // Both names are raised, so bindings on either property refresh whichever one the
                // UI uses.
                OnPropertyChanged(() => InstallForBinding);
            }
        }

        public bool DependencyInstall
        {
            get { return _dependencyInstall; }
            set
            {
                _dependencyInstall = value;
                OnPropertyChanged(() => DependencyInstall);
            }
        }

        public double Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                OnPropertyChanged(() => Progress);
            }
        }

        public LicenseState LicenseState
        {
            get { return _licenseState; }
            set
            {
                _licenseState = value;
                OnPropertyChanged(() => LicenseState);
            }
        }

        public InstallState InstallState
        {
            get { return _installState; }
            set
            {
                _installState = value;
                OnPropertyChanged(() => InstallState);
                // InstallStateText is derived from InstallState, so it must be re-announced here
                // for the bound text to change.
                OnPropertyChanged(() => InstallStateText);
            }
        }

        public string InstallStateText
        {
            get
            {
                // During an uninstall, Installing shows as "Uninstalling" and Installed as
                // "Uninstalled". None, Downloading and Skipped keep their own names.
                if (LaunchAction == LaunchAction.Uninstall)
                {
                    switch (InstallState)
                    {
                        case InstallState.Installing:
                            return InstallState.ToString().Replace("Install", "Uninstall");
                        case InstallState.Installed:
                            return InstallState.ToString().Replace("Install", "Uninstall");
                    }
                }

                return InstallState.ToString();
            }
        }

        public PackageState PackageState
        {
            get { return _packageState; }
            set
            {
                _packageState = value;
                OnPropertyChanged(() => PackageState);
            }
        }

        public long InstalledSize { get; set; }
        public string InstalledVersion { get; set; }
        public string CurrentVersion { get; set; }

        public string InstalledVersionDisplayText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(InstalledVersion))
                {
                    // A whitespace or empty version gives an empty string. Any other value must
                    // parse as System.Version, or the getter throws.
                    return VersionUtils.ToFormattedString(new Version(InstalledVersion), 3);
                }

                return string.Empty;
            }
        }

        public string CurrentVersionDisplayText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CurrentVersion))
                {
                    return VersionUtils.ToFormattedString(new Version(CurrentVersion), 3);
                }

                return string.Empty;
            }
        }
    }
}
