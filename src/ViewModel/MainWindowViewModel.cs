/*
 * Drives a step-by-step setup wizard on top of the WiX Burn bootstrapper engine: it tracks which
 * products to install, validates licences, checks disk space, and turns the engine's detect, plan
 * and apply callbacks into page changes and progress values. The constructor wires the engine
 * events and picks the start page, then Detect results flow through OnDetectRelatedBundle,
 * OnDetectRelatedMsiPackage and OnDetectPackageComplete into OnDetectComplete. Plan is started
 * there when there is no full display, or later by the Install and Uninstall commands, and each
 * plan ends in OnPlanComplete calling Apply. With no UI at all, SilentInstall reads its choices
 * from a JSON file beside the bundle. In the offline-setup mode, DownloadSilentInstallSetup writes
 * that JSON file and downloads the packages instead of applying them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using Ralnelix.Hub.Bootstrap.UI.LicenseValidator;
using Ralnelix.Hub.Bootstrap.UI.Utils;
using Downloader;
using DevExpress.Mvvm.Native;
using Mvvm;
using Mvvm.Commands;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Newtonsoft.Json;
using Ralnelix.Common.Install.Authorization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;
using Version = System.Version;

namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Package ids that SelectDependencies always adds to the dependency set, whichever
        /// products are chosen.
        /// </summary>
        public static string[] MinimumDependencies =
        {
            "vc_redist.x86",
            "vc_redist.x64",
            "NetFx48Web"
        };

        /// <summary>
        /// Ids that SelectDependencies drops from the dependency set when building an offline
        /// silent-install folder, so they are never downloaded into it.
        /// </summary>
        public static string[] PackagesCannotBeDownloadedOffline =
        {
            "NetFx48Web"
        };

        /// <summary>
        /// Ids that OnDetectPackageComplete removes from the product lists during uninstall, so
        /// they are never offered for removal.
        /// </summary>
        public static string[] DoNotUninstallDependencies =
        {
            "vc_redist.x86",
            "vc_redist.x64",
            "NetFx48Web"
        };

        /// <summary>
        /// Ids whose InstalledSize UpdateDiskCost charges to the system drive; every other selected
        /// package is charged to the drive of ApplicationInstallPath.
        /// </summary>
        public static string[] PackagesInstalledInSystemDrive =
        {
            "vc_redist.x86",
            "vc_redist.x64",
            "NetFx48Web"
        };

        /// <summary>
        /// Static so it can be shared beyond this instance; the constructor overwrites it and it is
        /// used as the caption of every message box here.
        /// </summary>
        public static string InstallerOrUpdaterTitle = string.Empty;

        private readonly Engine _engine;
        private readonly InstallerUiBootstrapper _bootStrapper;
        private readonly DelegateCommand _recheckDiskSpaceCommand;
        private readonly DelegateCommand _installCommand;
        private readonly DelegateCommand _uninstallCommand;
        private readonly DelegateCommand _backCommand;
        private readonly DelegateCommand _nextCommand;
        private readonly DelegateCommand _closeCommand;
        private readonly DelegateCommand _updateCommand;
        private readonly DelegateCommand _importLicenseSheetCommand;
        private readonly DelegateCommand _selectInstallFolderCommand;
        private readonly DelegateCommand _silentInstallSetupCommand;

        private bool _installing;
        /// <summary>
        /// Set by OnDetectRelatedBundle and read in OnDetectComplete to block downgrades or switch
        /// to a plain install over the same version.
        /// </summary>
        private RelatedBundleState _relatedBundleState;
        private string _currentPackage;
        private int _globalAcquireProgress;
        private int _globalInstallProgress;
        private BootStrapperUpdate _bootstrapperUpdate;
        private Version _latestUpdateVersion;
        private bool _isDownloadingBootstrapperUpdate;
        private int _currentPageIndex;
        private bool _licenseTermsAccepted;
        private bool _licenseValidated;
        private string _applicationInstallPath;
        private string _startMenuGroup;
        private long _requiredDiskSpaceInSystemDrive,
            _availableDiskSpaceInSystemDrive,
            _requiredDiskSpaceInSelectedDrive,
            _availableDiskSpaceInSelectedDrive;

        private bool _isSetupSilentInstall;
        private int _overallSilentInstallDownloadProgress;

        /// <summary>
        /// Tri-state "select all" value: true when every eligible product is ticked, false when
        /// none is, null for a partial selection.
        /// </summary>
        private bool? _installAllProducts;

        /// <summary>
        /// Ordered pages of the wizard; CurrentPageIndex indexes into this list, so inserting a
        /// page shifts every later index.
        /// </summary>
        public List<WizardPageType> WindowStates { get; } = new List<WizardPageType>
        {
            WizardPageType.Welcome,
            WizardPageType.LicenseSheet,
            WizardPageType.License,
            WizardPageType.DirectorySelection,
            WizardPageType.ProgressPage,
            WizardPageType.Summary
        };

        /// <summary>
        /// Setup order matters: the engine events are wired and ProductListViewModel is created
        /// before the early return, because a UI-less install still needs detection callbacks and
        /// the product list. Licence reading, the default install folder and the start page are
        /// skipped in that mode, since SilentInstall fills them later.
        /// </summary>
        public MainWindowViewModel(InstallerUiBootstrapper bootstrapper)
        {
            _bootStrapper = bootstrapper;
            _engine = bootstrapper.Engine;

            // The updater title is used only for an install launched with the CheckUpdates engine
            // variable set to 1; every other case uses the installer title.
            InstallerOrUpdaterTitle = _bootStrapper.Command.Action == LaunchAction.Install &&
                                      _engine.NumericVariables[nameof(Variables.CheckUpdates)] == 1
                ? Resources.UpdaterTitle
                : Resources.InstallerTitle;

            ShowUpdatesScreen = _bootStrapper.Command.Action == LaunchAction.Install &&
                                _engine.NumericVariables[nameof(Variables.ShowUpdatesScreen)] == 1;

            // Modify is handled as an Install, so later checks only need to tell Install,
            // Uninstall and the other engine actions apart.
            LaunchAction = _bootStrapper.Command.Action == LaunchAction.Modify
                ? LaunchAction.Install
                : _bootStrapper.Command.Action;

            _recheckDiskSpaceCommand = new DelegateCommand(OnRecheckDiskSpace);
            // Install is allowed when nothing is running, both drives have room, and the wizard is
            // not sitting on the progress page of an uninstall.
            _installCommand = new DelegateCommand(OnInstall, () => !Installing && !IsInsufficientDiskSpace && (CurrentWizardPageType != WizardPageType.ProgressPage || !IsUninstall));
            _uninstallCommand = new DelegateCommand(OnUninstall, () => !Installing);
            _nextCommand = new DelegateCommand(OnNext, CanExecuteNextCommand);
            _backCommand = new DelegateCommand(OnBack, () => !Installing);
            // Once a cancellation has been requested, Close stays disabled until OnApplyComplete
            // moves the wizard to the Summary page.
            _closeCommand = new DelegateCommand(OnClose, () => !IsInstallationCancelled || CurrentWizardPageType == WizardPageType.Summary);
            _updateCommand = new DelegateCommand(OnUpdate, () => !Installing);
            _importLicenseSheetCommand = new DelegateCommand(OnImportLicenseSheet, () => !Installing);
            _selectInstallFolderCommand = new DelegateCommand(OnSelectInstallFolder);
            _silentInstallSetupCommand = new DelegateCommand(OnSetupSilentInstall);

            SetupEventHandler();

            ProductListViewModel = new ProductListViewModel(this);

            if (LaunchAction == LaunchAction.Install && bootstrapper.Command.Display == Display.None)
            {
                return;
            }

            LicenseDetails = LicenseCheck.ReadLicenceFromRegistry();
            UpdateProductsLicenceState();

            // ProgramW6432 points at the 64-bit Program Files folder even from a 32-bit process;
            // where it is unset, the process's own Program Files folder is used.
            string baseFolder = Environment.GetEnvironmentVariable("ProgramW6432");

            if (string.IsNullOrEmpty(baseFolder))
            {
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            ApplicationInstallPath = Path.Combine(baseFolder, "RALNELIX");

            LicenseDetails.LicenseDetailsUpdated += OnLicenseDetailsUpdated;

            // Inserting at index 0 makes the update page first, so the start page below must be
            // looked up with IndexOf rather than a fixed index.
            if (ShowUpdatesScreen)
            {
                WindowStates.Insert(0, WizardPageType.BootStrapperUpdate);
            }

            // An uninstall opens straight on the progress page, an install with the update screen
            // opens on the update page, and any other action opens on Welcome.
            CurrentPageIndex = WindowStates.IndexOf(_bootStrapper.Command.Action == LaunchAction.Uninstall
                ? WizardPageType.ProgressPage
                : ShowUpdatesScreen
                    ? WizardPageType.BootStrapperUpdate
                    : WizardPageType.Welcome);
        }

        /// <summary>
        /// Called from OnDetectComplete when there is no display. It returns true only after all
        /// four checks pass: terms accepted, every chosen product licensed, at least one chosen
        /// product newer than its installed version, and enough disk space. Each failure logs a
        /// message, asks the bootstrapper to exit and returns false, so the caller skips Plan.
        /// </summary>
        public bool SilentInstall()
        {
            // WixBundleOriginalSource holds the path of the bundle as first launched, so the
            // settings file is expected in that bundle's folder.
            var silentInstallSettingsFilePath = Path.Combine(Path.GetDirectoryName(_bootStrapper.Engine.StringVariables["WixBundleOriginalSource"]), "SilentInstallSettings.json");

            dynamic silentInstallSettings = JsonConvert.DeserializeObject(File.ReadAllText(silentInstallSettingsFilePath));

            LicenseTermsAccepted = silentInstallSettings.Basic.IAcceptRALNELIXEndUserLicenceAgreement;

            if (!LicenseTermsAccepted)
            {
                LogMessage("The end user licence must be accepted to continue the silent installation.");

                _bootStrapper.Exit();

                return false;
            }

            ApplicationInstallPath = silentInstallSettings.Basic.InstallFolder;

            StartMenuGroup = silentInstallSettings.Basic.StartMenuGroup;

            // A fresh LicenseDetails replaces any earlier one, and the constructor skipped the
            // registry read in this mode, so validation is called directly on the next line rather
            // than through LicenseDetailsUpdated.
            LicenseDetails = new LicenseDetails
            {
                CompanyName = silentInstallSettings.LicenceSheet.CompanyName,
                CompanyReferenceNumber = silentInstallSettings.LicenceSheet.CompanyRefNo,
                LicenseCode = silentInstallSettings.LicenceSheet.LicenceCode,
                AuthorisationCode = silentInstallSettings.LicenceSheet.AuthCode
            };

            UpdateProductsLicenceState();

            dynamic silentInstallProductIds =
                silentInstallSettings.Install.Products.ToObject<IList<string>>();

            // A product is ticked only when its Id appears in the Install.Products array; every
            // other product is unticked.
            ProductListViewModel.Products.ForEach(p => p.Install = silentInstallProductIds.Contains(p.Id));

            var productsSelected = ProductListViewModel.Products.Where(p => p.Install).ToList();

            if (productsSelected.Any(p => p.LicenseState == LicenseState.InValid))
            {
                LogMessage("One or more of the selected products are not authorised for installation.");

                _bootStrapper.Exit();

                return false;
            }

            // VersionUtils.CompareTo greater than 0 means the bundled version is newer than the
            // installed one, so the run continues only when at least one chosen product needs an
            // install or upgrade.
            if (!productsSelected.Any(p =>
                VersionUtils.CompareTo(p.CurrentVersion, p.InstalledVersion) > 0))
            {
                LogMessage("All the products selected for installation are already up-to-date.");

                _bootStrapper.Exit();

                return false;
            }

            // This must run before the disk check below, because it selects dependencies and fills
            // the required and available space values that IsInsufficientDiskSpace reads.
            PrepareForInstallation();

            if (IsInsufficientDiskSpace)
            {
                LogMessage("Not enough space is available on the disk(s). Please free up some space.");

                _bootStrapper.Exit();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one "Name (process.exe)" entry for each product whose process name is set and
        /// has at least one live process with that name; products without a process name are never
        /// checked.
        /// </summary>
        public IReadOnlyCollection<string> FindRunningApplications()
        {
            return ProductListViewModel.Products
                .Where(p =>
                    !string.IsNullOrWhiteSpace(p.ApplicationProcessName) &&
                    Process.GetProcessesByName(p.ApplicationProcessName).Any())
                .Select(p => p.Name + " (" + p.ApplicationProcessName + ".exe)")
                .ToReadOnlyCollection();
        }

        /// <summary>
        /// Returns true when something must be closed first, and OnInstall then does not plan. The
        /// message is always logged and is shown in a box only for a full interactive display.
        /// </summary>
        public bool CheckApplicationsRunning()
        {
            var runningApplications = FindRunningApplications();

            if (!runningApplications.Any())
            {
                return false;
            }

            // Each running application goes on its own line after the resource text, for example
            // "...\nEditor (editor.exe)\nViewer (viewer.exe)".
            string runningApplicationsMessage = Resources.ApplicationsRunningMessage +
                                                runningApplications.Aggregate(string.Empty,
                                                    (acc, appName) => acc + "\n" + appName);

            LogMessage(runningApplicationsMessage);

            // For interactive installation we need to display and let the user resolve.
            if (_bootStrapper.Command.Display == Display.Full)
            {
                MessageBox.Show(runningApplicationsMessage, InstallerOrUpdaterTitle, MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }

            return true;
        }

        /// <summary>
        /// Recomputes the tri-state select-all box from the current ticks. Eligible products are
        /// those with a valid licence that are either newer than installed or, in offline-setup
        /// mode, any version. For example, with 3 eligible products: 0 ticked gives false, 3 ticked
        /// gives true, and 2 ticked gives null.
        /// </summary>
        public void UpdateInstallAllProducts()
        {
            var validProducts = ProductListViewModel.Products.Where(p =>
                p.LicenseState == LicenseState.Valid &&
                (IsSetupSilentInstall || VersionUtils.CompareTo(p.CurrentVersion, p.InstalledVersion) > 0)).ToReadOnlyCollection();
            var validProductsForInstallation = validProducts.Count(p => p.Install);
            if (validProductsForInstallation == 0)
            {
                InstallAllProducts = false;
            }
            else if (validProductsForInstallation == validProducts.Count)
            {
                InstallAllProducts = true;
            }
            else
            {
                InstallAllProducts = null;
            }
        }

        /// <summary>
        /// Read from the engine's WixBundleVersion variable on every access; OnDetectUpdate
        /// compares this with the offered update version.
        /// </summary>
        public Version Version =>
            new Version(_bootStrapper.Engine.VersionVariables["WixBundleVersion"].ToString());

        public string VersionText => VersionUtils.ToFormattedString(Version, 2);

        /// <summary>
        /// The setter also raises LatestUpdateVersionText, so the formatted text follows each new
        /// value.
        /// </summary>
        public Version LatestUpdateVersion
        {
            get => _latestUpdateVersion;
            set
            {
                _latestUpdateVersion = value;
                OnPropertyChanged(() => LatestUpdateVersion);
                OnPropertyChanged(() => LatestUpdateVersionText);
            }
        }

        public string LatestUpdateVersionText => VersionUtils.ToFormattedString(LatestUpdateVersion, 2);

        public ProductListViewModel ProductListViewModel { get; set; }
        public LicenseDetails LicenseDetails { get; set; }

        /// <summary>
        /// The Welcome and update pages show the installer or updater title; every other page shows
        /// the application name with the two-part bundle version.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                var featureName = string.Empty;
                if (CurrentWizardPageType == WizardPageType.Welcome ||
                    CurrentWizardPageType == WizardPageType.BootStrapperUpdate)
                {
                    featureName = InstallerOrUpdaterTitle;
                }
                else
                {
                    featureName = $"{Resources.ApplicationName} {VersionText}";
                }
                return featureName;
            }
        }

        public ICommand BackCommand => _backCommand;
        public ICommand NextCommand => _nextCommand;
        public ICommand RecheckDiskSpaceCommand => _recheckDiskSpaceCommand;
        public ICommand InstallCommand => _installCommand;
        public ICommand UninstallCommand => _uninstallCommand;
        public ICommand CloseCommand => _closeCommand;
        public ICommand UpdateCommand => _updateCommand;
        public ICommand ImportLicenseSheetCommand => _importLicenseSheetCommand;
        public ICommand SelectInstallFolderCommand => _selectInstallFolderCommand;
        public ICommand SilentInstallSetupCommand => _silentInstallSetupCommand;

        /// <summary>
        /// Reads WindowStates at CurrentPageIndex, so the index must stay inside 0 to
        /// WindowStates.Count - 1; OnNext and OnBack clamp it for this.
        /// </summary>
        public WizardPageType CurrentWizardPageType => WindowStates[CurrentPageIndex];

        public bool IsBack => CurrentPageIndex > 0;
        public bool IsNext => CurrentPageIndex < WindowStates.Count - 1;

        /// <summary>
        /// The update state has no property of its own to raise; only the three derived flags the
        /// view binds to are refreshed.
        /// </summary>
        public BootStrapperUpdate BootstrapperUpdate
        {
            get => _bootstrapperUpdate;
            set
            {
                _bootstrapperUpdate = value;
                OnPropertyChanged(() => IsCheckingForBootstrapperUpdate);
                OnPropertyChanged(() => IsBootstrapperUpdateAvailable);
                OnPropertyChanged(() => IsBootstrapperUpdateNotAvailable);
            }
        }

        public string BootstrapperUpdateLocation { get; set; }

        public bool IsDownloadingBootstrapperUpdate
        {
            get => _isDownloadingBootstrapperUpdate;
            set
            {
                _isDownloadingBootstrapperUpdate = value;
                OnPropertyChanged(() => IsDownloadingBootstrapperUpdate);
            }
        }

        /// <summary>
        /// Setting the index also raises CurrentWizardPageType and IsBack, which are derived from
        /// it.
        /// </summary>
        public int CurrentPageIndex
        {
            get => _currentPageIndex;
            set
            {
                _currentPageIndex = value;
                OnPropertyChanged(() => CurrentPageIndex);
                OnPropertyChanged(() => CurrentWizardPageType);
                OnPropertyChanged(() => IsBack);
            }
        }

        /// <summary>
        /// The Next button depends on this value on the License page, so a change must re-query its
        /// CanExecute.
        /// </summary>
        public bool LicenseTermsAccepted
        {
            get => _licenseTermsAccepted;
            set
            {
                _licenseTermsAccepted = value;
                OnPropertyChanged(() => LicenseTermsAccepted);
                _nextCommand.RaiseCanExecuteChanged();
            }
        }

        public bool LicenseValidated
        {
            get => _licenseValidated;
            set
            {
                _licenseValidated = value;
                OnPropertyChanged(() => LicenseValidated);
            }
        }

        public LaunchAction LaunchAction { get; set; }
        public bool ShowUpdatesScreen { get; }

        public bool IsCheckingForBootstrapperUpdate =>
            BootstrapperUpdate == BootStrapperUpdate.Checking;

        public bool IsBootstrapperUpdateAvailable =>
            BootstrapperUpdate == BootStrapperUpdate.Available;

        public bool IsBootstrapperUpdateNotAvailable =>
            BootstrapperUpdate == BootStrapperUpdate.Unknown;

        /// <summary>
        /// Setting this refreshes every command's enabled state and the window title through
        /// RaiseCommandStates.
        /// </summary>
        public bool Installing
        {
            get => _installing;
            set
            {
                _installing = value;
                OnPropertyChanged(() => Installing);

                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Once set it stays true: OnApplyComplete only ORs further failures into it. The progress
        /// handlers turn it into a Cancel result for the engine.
        /// </summary>
        public bool IsInstallationCancelled { get; set; }

        public string CurrentPackage
        {
            get => _currentPackage;
            set
            {
                _currentPackage = value;
                OnPropertyChanged(() => CurrentPackage);
            }
        }

        /// <summary>
        /// Changing either acquire or install progress only raises GlobalProgress, which is the
        /// value the view binds to.
        /// </summary>
        public int GlobalAcquireProgress
        {
            get => _globalAcquireProgress;
            set
            {
                _globalAcquireProgress = value;
                OnPropertyChanged(() => GlobalProgress);
            }
        }

        public int GlobalInstallProgress
        {
            get => _globalInstallProgress;
            set
            {
                _globalInstallProgress = value;
                OnPropertyChanged(() => GlobalProgress);
            }
        }

        /// <summary>
        /// Returns a value from 0 to 200. For an install it is acquire plus execute percent, so
        /// 100% download plus 40% install gives 140. Other actions double the execute percent, and
        /// offline setup doubles the download percent, so 50% gives 100. When the offline setup
        /// starts, the download value is -1, which gives -2.
        /// </summary>
        public int GlobalProgress
        {
            get
            {
                if (IsSetupSilentInstall)
                {
                    return OverallSilentInstallDownloadProgress * 2;
                }

                return LaunchAction == LaunchAction.Install
                    ? GlobalAcquireProgress + GlobalInstallProgress
                    : GlobalInstallProgress * 2;
            }
        }

        public int OverallSilentInstallDownloadProgress
        {
            get => _overallSilentInstallDownloadProgress;
            set
            {
                _overallSilentInstallDownloadProgress = value;
                OnPropertyChanged(() => OverallSilentInstallDownloadProgress);
                OnPropertyChanged(() => GlobalProgress);
            }
        }

        /// <summary>
        /// Every assignment (constructor default, folder dialog or silent settings) is copied into
        /// the engine's INSTALLFOLDER variable, so packages receive the chosen folder. It also
        /// re-queries Next, because the DirectorySelection page blocks on an empty path.
        /// </summary>
        public string ApplicationInstallPath
        {
            get => _applicationInstallPath;
            set
            {
                _applicationInstallPath = value;
                _bootStrapper.Engine.StringVariables["INSTALLFOLDER"] =
                    ApplicationInstallPath;
                OnPropertyChanged(() => ApplicationInstallPath);
                _nextCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The value is copied into the engine's DIR_SHORTCUTS variable on every assignment.
        /// </summary>
        public string StartMenuGroup
        {
            get => _startMenuGroup;
            set
            {
                _startMenuGroup = value;
                _bootStrapper.Engine.StringVariables["DIR_SHORTCUTS"] = StartMenuGroup;
                OnPropertyChanged(() => StartMenuGroup);
            }
        }

        public bool AnyInstallationSkipped =>
            ProductListViewModel.Products.Any(p => p.InstallState == InstallState.Skipped);

        /// <summary>
        /// True only for an interactive install in which no validly licensed product has a bundled
        /// version newer than its installed one. OnSoftwareListPage and OnProgressPage then jump
        /// straight to Summary. Offline setup always returns false, so it downloads even current
        /// versions.
        /// </summary>
        public bool AllProductsUpToDate
        {
            get
            {
                if (LaunchAction == LaunchAction.Install)
                {
                    if (!IsSetupSilentInstall)
                    {
                        return !ProductListViewModel.Products.Any(p =>
                            p.LicenseState == LicenseState.Valid &&
                            VersionUtils.CompareTo(p.CurrentVersion, p.InstalledVersion) > 0);
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        public string ProductsInstalledTitle
        {
            get
            {
                if (LaunchAction == LaunchAction.Uninstall)
                {
                    return Resources.ProductsUninstalled;
                }
                else
                {
                    return IsSetupSilentInstall ? Resources.ProductsDownloaded : Resources.ProductsInstalled;
                }
            }
        }

        public string AnyInstallationSkippedText => LaunchAction == LaunchAction.Uninstall
            ? Resources.ProductsUninstallationSkippedMessage
            : Resources.ProductsInstallationSkippedMessage;

        /// <summary>
        /// Drive roots such as "C:\"; SelectedDriveName follows ApplicationInstallPath.
        /// </summary>
        public string SystemDriveName => Path.GetPathRoot(Environment.SystemDirectory);
        public string SelectedDriveName => Path.GetPathRoot(ApplicationInstallPath);

        public long RequiredDiskSpaceInSystemDrive
        {
            get => _requiredDiskSpaceInSystemDrive;
            set
            {
                _requiredDiskSpaceInSystemDrive = value;
                OnPropertyChanged(() => RequiredDiskSpaceInSystemDrive);
                OnPropertyChanged(() => IsInsufficientSpaceInSystemDrive);
                OnPropertyChanged(() => IsInsufficientDiskSpace);
            }
        }

        public long AvailableDiskSpaceInSystemDrive
        {
            get => _availableDiskSpaceInSystemDrive;
            set
            {
                _availableDiskSpaceInSystemDrive = value;
                OnPropertyChanged(() => AvailableDiskSpaceInSystemDrive);
                OnPropertyChanged(() => IsInsufficientSpaceInSystemDrive);
                OnPropertyChanged(() => IsInsufficientDiskSpace);
            }
        }

        public long RequiredDiskSpaceInSelectedDrive
        {
            get => _requiredDiskSpaceInSelectedDrive;
            set
            {
                _requiredDiskSpaceInSelectedDrive = value;
                OnPropertyChanged(() => RequiredDiskSpaceInSelectedDrive);
                OnPropertyChanged(() => IsInsufficientSpaceInSelectedDrive);
                OnPropertyChanged(() => IsInsufficientDiskSpace);
            }
        }

        public long AvailableDiskSpaceInSelectedDrive
        {
            get => _availableDiskSpaceInSelectedDrive;
            set
            {
                _availableDiskSpaceInSelectedDrive = value;
                OnPropertyChanged(() => AvailableDiskSpaceInSelectedDrive);
                OnPropertyChanged(() => IsInsufficientSpaceInSelectedDrive);
                OnPropertyChanged(() => IsInsufficientDiskSpace);
            }
        }

        /// <summary>
        /// Both values are in the units written by UpdateDiskCost and OnRecheckDiskSpace, where
        /// required is rounded up and available is rounded down.
        /// </summary>
        public bool IsInsufficientSpaceInSystemDrive =>
            RequiredDiskSpaceInSystemDrive > AvailableDiskSpaceInSystemDrive;

        public bool IsInsufficientSpaceInSelectedDrive =>
            RequiredDiskSpaceInSelectedDrive > AvailableDiskSpaceInSelectedDrive;

        public bool IsInsufficientDiskSpace =>
            IsInsufficientSpaceInSystemDrive || IsInsufficientSpaceInSelectedDrive;

        public bool AnyDependenciesToInstall => ProductListViewModel.DependenciesSelected.Any();

        public bool IsSetupSilentInstall
        {
            get => _isSetupSilentInstall;
            set
            {
                _isSetupSilentInstall = value;
                OnPropertyChanged(() => IsSetupSilentInstall);
            }
        }

        public bool IsUninstall => LaunchAction == LaunchAction.Uninstall;

        /// <summary>
        /// View-facing select-all setter. A null from the partial state changes no ticks. True or
        /// false ticks or unticks each product, but a product only ends up ticked when it is also
        /// licensed and eligible, so "select all" never ticks a product that cannot be installed.
        /// When unticking, products are visited in reverse list order.
        /// </summary>
        public bool? InstallAllProductsForBinding
        {
            get => InstallAllProducts;
            set
            {
                InstallAllProducts = value;

                if (!InstallAllProducts.HasValue)
                {
                    return;
                }

                var products = InstallAllProducts.Value
                    ? ProductListViewModel.Products
                    : ProductListViewModel.Products.Reverse();

                products.ForEach(p =>
                    p.Install = InstallAllProducts.Value && p.LicenseState == LicenseState.Valid &&
                                (IsSetupSilentInstall || VersionUtils.CompareTo(p.CurrentVersion, p.InstalledVersion) > 0));
            }
        }

        public bool? InstallAllProducts
        {
            get => _installAllProducts;
            set
            {
                _installAllProducts = value;
                OnPropertyChanged(() => InstallAllProducts);
                OnPropertyChanged(() => InstallAllProductsForBinding);
            }
        }

        /// <summary>
        /// Called after any change to paging or install state, because the CanExecute lambdas read
        /// Installing, the current page and the cancel flag, which WPF does not watch by itself.
        /// </summary>
        private void RaiseCommandStates()
        {
            _installCommand.RaiseCanExecuteChanged();
            _uninstallCommand.RaiseCanExecuteChanged();
            _backCommand.RaiseCanExecuteChanged();
            _nextCommand.RaiseCanExecuteChanged();
            _updateCommand.RaiseCanExecuteChanged();
            _closeCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(() => WindowTitle);

        }

        /// <summary>
        /// Subscribes once, from the constructor, to every engine callback this class reacts to;
        /// several events are only logged.
        /// </summary>
        private void SetupEventHandler()
        {
            _bootStrapper.DetectBegin += OnDetectBegin;
            _bootStrapper.DetectRelatedBundle += OnDetectRelatedBundle;
            _bootStrapper.DetectComplete += OnDetectComplete;
            _bootStrapper.PlanPackageBegin += OnPlanPackageBegin;
            _bootStrapper.PlanPackageComplete += (sender, args) => LogEvent(args);
            _bootStrapper.PlanComplete += OnPlanComplete;
            _bootStrapper.DetectPackageComplete += OnDetectPackageComplete;
            _bootStrapper.ExecutePackageBegin += OnExecutePackageBegin;
            _bootStrapper.ExecutePackageComplete += OnExecutePackageComplete;
            _bootStrapper.ExecuteProgress += OnExecuteProgress;
            _bootStrapper.CacheAcquireProgress += OnCacheAcquireProgress;
            _bootStrapper.CacheAcquireBegin += OnCacheAcquireBegin;
            _bootStrapper.CacheAcquireComplete += OnCacheAcquireComplete;
            _bootStrapper.CacheVerifyComplete += OnCacheVerifyComplete;
            _bootStrapper.DetectUpdate += OnDetectUpdate;
            _bootStrapper.DetectUpdateBegin += OnDetectUpdateBegin;
            _bootStrapper.DetectUpdateComplete += OnDetectUpdateComplete;
            _bootStrapper.DetectPackageBegin += (sender, args) => LogEvent(args);
            _bootStrapper.DetectRelatedMsiPackage += OnDetectRelatedMsiPackage;
            _bootStrapper.ApplyBegin += OnApplyBegin;
            _bootStrapper.Progress += OnProgress;
            _bootStrapper.ApplyComplete += OnApplyComplete;
            _bootStrapper.ResolveSource += OnResolveSource;
            _bootStrapper.Error += OnError;
            _bootStrapper.RestartRequired += (sender, args) => LogEvent(args);
        }

        /// <summary>
        /// On the first failed update check, the state becomes Failed and detection is started
        /// again. On the repeat run, the Failed guard stops a second restart, and
        /// OnDetectUpdateBegin no longer requests an update check. Otherwise a check still in
        /// Checking, or any uninstall, is settled as Unknown.
        /// </summary>
        private void OnDetectUpdateComplete(
            object d,
            DetectUpdateCompleteEventArgs ea)
        {
            LogEvent(ea);
            if (BootstrapperUpdate != BootStrapperUpdate.Failed && ea.Status < 0)
            {
                LogMessage($"Failed to detect updates, status: {ea.Status}");
                BootstrapperUpdate = BootStrapperUpdate.Failed;
                _bootStrapper.Engine.Detect();
            }
            else if (_bootStrapper.Command.Action == LaunchAction.Uninstall ||
                     BootstrapperUpdate == BootStrapperUpdate.Checking)
            {
                BootstrapperUpdate = BootStrapperUpdate.Unknown;
            }
        }

        /// <summary>
        /// An update check is requested with Result.Ok only for a fresh or Add/Remove Programs
        /// launch, when no earlier check failed, when the action is not an uninstall, and when the
        /// update page is shown. In every other case the engine's default result is left untouched.
        /// </summary>
        private void OnDetectUpdateBegin(
            object d,
            DetectUpdateBeginEventArgs ea)
        {
            LogEvent(ea);
            if (_bootStrapper.Command.Resume == ResumeType.None ||
                _bootStrapper.Command.Resume == ResumeType.Arp)
            {
                if (BootstrapperUpdate != BootStrapperUpdate.Failed)
                {
                    if (_bootStrapper.Command.Action != LaunchAction.Uninstall && ShowUpdatesScreen)
                    {
                        BootstrapperUpdate = BootStrapperUpdate.Checking;
                        ea.Result = Result.Ok;
                    }
                }
            }
        }

        /// <summary>
        /// A newer bundle is registered with the engine through SetUpdate, using its location and
        /// size with no hash, so a later UpdateReplace plan can fetch it. An equal or older version
        /// marks the state as Unknown and returns Cancel for this update.
        /// </summary>
        private void OnDetectUpdate(
            object d,
            DetectUpdateEventArgs ea)
        {
            LogEvent(ea);
            LogMessage($@"Bundle Version : {ea.Version} @ ""{ea.UpdateLocation}"", Current Version: {Version}");
            if (ea.Version > Version)
            {
                BootstrapperUpdateLocation = ea.UpdateLocation;
                _bootStrapper.Engine.SetUpdate(null, ea.UpdateLocation, ea.Size,
                    UpdateHashType.None,
                    null);
                BootstrapperUpdate = BootStrapperUpdate.Available;
                LatestUpdateVersion = ea.Version;
                ea.Result = Result.Ok;
            }
            else if (ea.Version <= Version)
            {
                BootstrapperUpdate = BootStrapperUpdate.Unknown;
                ea.Result = Result.Cancel;
            }
        }

        /// <summary>
        /// Only a failure status with no result override from another handler marks the package or
        /// container as failed in the product list.
        /// </summary>
        private void OnCacheAcquireComplete(object d, CacheAcquireCompleteEventArgs ea)
        {
            LogEvent(ea);
            if (ea.Result == Result.None && ea.Status != 0)
            {
                ProductListViewModel.SetProductInstallationFailed(ea.PackageOrContainerId);
            }
        }

        private void OnCacheVerifyComplete(object sender, CacheVerifyCompleteEventArgs e)
        {
            LogEvent(e);
            if (e.Result == Result.None && e.Status != 0)
            {
                ProductListViewModel.SetProductInstallationFailed(e.PackageId);
            }
        }

        private void OnCacheAcquireBegin(
            object d,
            CacheAcquireBeginEventArgs ea)
        {
            LogEvent(ea);

            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                ProductListViewModel.SetProductDownloadStart(ea.PackageOrContainerId);
                CurrentPackage = ea.PackageOrContainerId;
            });
        }

        /// <summary>
        /// Returning Cancel from this progress callback asks the engine to stop once the user has
        /// confirmed cancelling in OnClose.
        /// </summary>
        private void OnCacheAcquireProgress(
            object d,
            CacheAcquireProgressEventArgs ea)
        {
            LogEvent(ea);

            if (IsInstallationCancelled)
            {
                ea.Result = Result.Cancel;
            }

            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                ProductListViewModel.SetProductInstallProgress(ea.PackageOrContainerId,
                    ea.OverallPercentage);
                GlobalAcquireProgress = ea.OverallPercentage;
            });
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            LogEvent(e);

            _bootStrapper.Alert(e.PackageId + " " + e.ErrorMessage);
        }

        /// <summary>
        /// When the package file is not beside the bundle and a download URL is known, the engine
        /// is told to download it instead of prompting for a source.
        /// </summary>
        private void OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            LogEvent(e);
            if (!File.Exists(e.LocalSource) && !string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Result.Download;
            }
        }

        /// <summary>
        /// During an install, a non-dependency product that is unticked or has an invalid licence
        /// is given RequestState.None, so the engine skips it, while packages flagged as
        /// dependencies keep the engine's default. During an uninstall with the BootstrapperUpgrade
        /// variable set to 1, every known product is left in place. Packages that do not map to a
        /// product are never changed.
        /// </summary>
        private void OnPlanPackageBegin(object d, PlanPackageBeginEventArgs ea)
        {
            LogEvent(ea);

            var product = ProductListViewModel.GetProduct(ea.PackageId);
            if (product == null)
            {
                return;
            }

            if (!product.DependencyInstall)
            {
                if (!product.Install || product.LicenseState == LicenseState.InValid)
                {
                    if (LaunchAction == LaunchAction.Install)
                    {
                        ea.State = RequestState.None;
                    }
                }
            }

            if (LaunchAction == LaunchAction.Uninstall)
            {
                if (_engine.NumericVariables["BootstrapperUpgrade"] == 1)
                {
                    ea.State = RequestState.None;
                }
            }
        }

        /// <summary>
        /// Stores the version found on the machine so the CompareTo checks can tell whether the
        /// bundled version is newer.
        /// </summary>
        private void OnDetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            LogMessage(
                $@"Detected Related Package {e.ProductCode} ({e.PackageId} at version {e.Version} which is a {e.Operation}");

            var product = ProductListViewModel.GetProduct(e.PackageId);
            if (product != null)
            {
                product.InstalledVersion = e.Version.ToString();
            }
        }

        private void OnApplyBegin(object d, ApplyBeginEventArgs ea)
        {
            _bootStrapper.ExecuteOnDispatcher(() => { Installing = true; });
        }

        /// <summary>
        /// Cancel also applies to this general progress callback. While the bundle's own update is
        /// being applied, the wizard window is closed on the first progress report.
        /// </summary>
        private void OnProgress(object sender, ProgressEventArgs e)
        {
            LogEvent(e);

            if (IsInstallationCancelled)
            {
                e.Result = Result.Cancel;
            }

            if (IsDownloadingBootstrapperUpdate)
            {
                _bootStrapper.CloseWindow();
            }
        }

        /// <summary>
        /// Without a Full or Passive display, or while applying a bundle update, there is no
        /// Summary page, so a needed restart is only logged and the bootstrapper exits. Otherwise a
        /// negative status is kept as a cancellation, a restart is announced in a box, and the
        /// wizard jumps to the last page, which is Summary.
        /// </summary>
        private void OnApplyComplete(
            object d,
            ApplyCompleteEventArgs ea)
        {
            LogEvent(ea);

            _bootStrapper.ExecuteOnDispatcher(() => { Installing = false; });

            // If there's no full or passive display
            // then there's no need to show a Summary wizard page.
            if (_bootStrapper.Command.Display != Display.Passive && _bootStrapper.Command.Display != Display.Full ||
                IsDownloadingBootstrapperUpdate)
            {
                if (ea.Restart == ApplyRestart.RestartRequired)
                {
                    LogMessage(Resources.RestartRequiredMessage);
                }

                _bootStrapper.Exit();
            }
            else
            {
                IsInstallationCancelled |= ea.Status < 0;

                _bootStrapper.ExecuteOnDispatcher(() =>
                {
                    if (ea.Restart == ApplyRestart.RestartRequired)
                    {
                        MessageBox.Show(_bootStrapper.MainWindow, Resources.RestartRequiredMessage,
                            InstallerOrUpdaterTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                });

                // The command states are refreshed after the jump so that Close, which is blocked
                // after a cancel, becomes available again on Summary.
                CurrentPageIndex = WindowStates.Count - 1;
                RaiseCommandStates();
            }
        }

        private void OnExecuteProgress(
            object d,
            ExecuteProgressEventArgs ea)
        {
            LogEvent(ea);

            if (IsInstallationCancelled)
            {
                ea.Result = Result.Cancel;
            }

            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                ProductListViewModel.SetProductInstallProgress(ea.PackageId, ea.OverallPercentage);
                GlobalInstallProgress = ea.OverallPercentage;
            });
        }

        /// <summary>
        /// Status 0 marks the package complete. A non-zero status marks it failed only when no
        /// handler has overridden the result; either way, the current package label is cleared.
        /// </summary>
        private void OnExecutePackageComplete(
            object d,
            ExecutePackageCompleteEventArgs ea)
        {
            LogEvent(ea);

            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                if (ea.Status == 0)
                {
                    ProductListViewModel.SetProductInstallationComplete(ea.PackageId);
                }
                else if (ea.Result == Result.None)
                {
                    ProductListViewModel.SetProductInstallationFailed(ea.PackageId);
                }

                CurrentPackage = string.Empty;
            });
        }

        private void OnExecutePackageBegin(object d, ExecutePackageBeginEventArgs ea)
        {
            LogEvent(ea);

            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                ProductListViewModel.SetProductInstallationStart(ea.PackageId);
                CurrentPackage = ea.PackageId;
            });
        }

        /// <summary>
        /// Records the detected state of each package. During an uninstall, products that are
        /// absent or on the keep list are removed from all three product lists, so only removable
        /// installed products appear on the progress page.
        /// </summary>
        private void OnDetectPackageComplete(object sender,
            DetectPackageCompleteEventArgs ea)
        {
            LogMessage($@"Package {ea.PackageId} Detected in State {ea.State}");

            ProductListViewModel.SetPackageState(ea.PackageId, ea.State);

            // Removed for uninstalled packages.
            if (_bootStrapper.Command.Action == LaunchAction.Uninstall)
            {
                if (ea.State != PackageState.Present || DoNotUninstallDependencies.Contains(ea.PackageId))
                {
                    _bootStrapper.ExecuteOnDispatcher(() =>
                    {
                        var product = ProductListViewModel.GetProduct(ea.PackageId);
                        ProductListViewModel.Products.Remove(product);
                        ProductListViewModel.ProductsSelected.Remove(product);
                        ProductListViewModel.DependenciesSelected.Remove(product);
                    });
                }
            }
        }

        /// <summary>
        /// Apply only follows a successful plan; a negative status leaves the wizard where it is
        /// with nothing applied.
        /// </summary>
        private void OnPlanComplete(
            object d,
            PlanCompleteEventArgs ea)
        {
            LogEvent(ea);

            if (ea.Status >= 0)
            {
                _engine.Apply(_bootStrapper.MainWindowHandle);
            }
        }

        /// <summary>
        /// Detect finishes here. An uninstall is planned at once, after a Yes/No confirmation when
        /// the display is Full. Otherwise, on success, a higher installed bundle is reported as a
        /// downgrade, and the same version switches an interactive run to Install. Runs without a
        /// full display are planned automatically, UI-less runs only after SilentInstall accepts
        /// the settings. Interactive Layout runs are planned here as well; other interactive runs
        /// wait for the Install command.
        /// </summary>
        private void OnDetectComplete(
            object s,
            DetectCompleteEventArgs ea)
        {
            LogEvent(ea);

            if (_bootStrapper.Command.Action == LaunchAction.Uninstall)
            {
                if (_bootStrapper.Command.Display == Display.Full)
                {
                    _bootStrapper.ExecuteOnDispatcher(() =>
                    {
                        if (MessageBox.Show(Resources.ConfirmUninstallMessage,
                                InstallerOrUpdaterTitle, MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            _bootStrapper.Exit();
                        }
                        else
                        {
                            _engine.Log(LogLevel.Verbose, "Plan uninstall");
                            _engine.Plan(LaunchAction.Uninstall);
                        }
                    });
                }
                else
                {
                    _engine.Log(LogLevel.Verbose, "Plan uninstall");
                    _engine.Plan(LaunchAction.Uninstall);
                }
            }
            else if (ea.Status >= 0)
            {
                // For a downgrade, nothing in this branch prevents the automatic Plan below for
                // runs without a full display; only the message and the close are limited to full
                // display.
                if (_relatedBundleState == RelatedBundleState.HigherVersion)
                {
                    var message = "Downgrading is not supported.";

                    _engine.Log(LogLevel.Verbose, message);

                    if (_bootStrapper.Command.Display == Display.Full)
                    {
                        _bootStrapper.ShowErrorAndClose(message);
                    }
                }
                else if (_relatedBundleState == RelatedBundleState.SameVersion)
                {
                    if (_bootStrapper.Command.Display == Display.Full)
                    {
                        LaunchAction = LaunchAction.Install;
                    }
                }

                // Without a full display, plan automatically using the requested LaunchAction.
                if (_bootStrapper.Command.Display != Display.Full)
                {
                    _engine.Log(LogLevel.Verbose,
                        "Non interactive Invoking automatic plan for non-interactive mode.");

                    if (_bootStrapper.Command.Display == Display.None && !SilentInstall())
                    {
                        return;
                    }

                    _engine.Plan(LaunchAction);
                }
                else
                {
                    if (_bootStrapper.Command.Action == LaunchAction.Layout)
                    {
                        _engine.Plan(LaunchAction);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the relation reported by the engine: None means the same version is installed,
        /// Downgrade means a higher one is installed, and MajorUpgrade or MinorUpdate mean a lower
        /// one. If several related bundles are reported, the last matching one wins.
        /// </summary>
        private void OnDetectRelatedBundle(
            object d,
            DetectRelatedBundleEventArgs ea)
        {
            LogEvent(ea);

            // Detected bundle stored to be used later when deciding what LaunchAction to apply.
            if (ea.Operation == RelatedOperation.None)
            {
                _relatedBundleState = RelatedBundleState.SameVersion;
            }

            if (ea.Operation == RelatedOperation.Downgrade)
            {
                _relatedBundleState = RelatedBundleState.HigherVersion;
            }

            if (ea.Operation == RelatedOperation.MajorUpgrade || ea.Operation == RelatedOperation.MinorUpdate)
            {
                _relatedBundleState = RelatedBundleState.LowerVersion;
            }

            LogMessage($"Related bundle state {_relatedBundleState}");
        }

        private void OnDetectBegin(
            object d,
            DetectBeginEventArgs ea)
        {
            LogEvent(ea);
        }

        #region Disk Space

        /// <summary>
        /// Refreshes only the free-space figures, rounded down to whole units of 1024 squared; the
        /// required figures stay as UpdateDiskCost last set them.
        /// </summary>
        private void OnRecheckDiskSpace()
        {
            var systemRoot = new DriveInfo(Environment.SystemDirectory);
            var installRoot = new DriveInfo(ApplicationInstallPath);

            AvailableDiskSpaceInSystemDrive = (long) Math.Floor(systemRoot.AvailableFreeSpace / Math.Pow(1024, 2));
            AvailableDiskSpaceInSelectedDrive = (long) Math.Floor(installRoot.AvailableFreeSpace / Math.Pow(1024, 2));
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// In offline-setup mode the packages are downloaded instead of planned. Otherwise Plan is
        /// started only when none of the product applications is running, and OnPlanComplete then
        /// applies it.
        /// </summary>
        private void OnInstall()
        {
            if (IsSetupSilentInstall)
            {
                DownloadSilentInstallSetup();
            }
            else
            {
                if (!CheckApplicationsRunning())
                {
                    _engine.Plan(LaunchAction);
                }
            }
        }

        /// <summary>
        /// Builds the settings object in the same Basic, LicenceSheet and Install layout that
        /// SilentInstall reads. It asks for a parent folder, recreates a subfolder named after the
        /// window title, writes the JSON there, copies this executable next to it, and awaits all
        /// package downloads. Any exception is logged, shown and ends the bootstrapper. Installing
        /// is reset in every case, and OnNext runs only after a download attempt that raised no
        /// exception.
        /// </summary>
        private async void DownloadSilentInstallSetup()
        {
            try
            {
                var silentInstallSettings = new
                {
                    Basic = new
                    {
                        IAcceptRALNELIXEndUserLicenceAgreement = LicenseTermsAccepted,
                        InstallFolder = ApplicationInstallPath
                    },
                    LicenceSheet = new
                    {
                        CompanyName = LicenseDetails.CompanyName,
                        CompanyRefNo = LicenseDetails.CompanyReferenceNumber,
                        LicenceCode = LicenseDetails.LicenseCode,
                        AuthCode = LicenseDetails.AuthorisationCode
                    },
                    Install = new
                    {
                        Products = ProductListViewModel.ProductsSelected.Select(p => p.Id).ToArray()
                    }
                };

                string downloadFolder;

                // Select folder to download silent install setup
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = Resources.DownloadForOfflineFolderSelectionMessage;
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // The files go into a subfolder named after the installer or updater title,
                    // inside the folder the user picked.
                    downloadFolder = Path.Combine(dialog.SelectedPath, InstallerOrUpdaterTitle);
                }

                // If downloadFolder already exists, delete downloadFolder and its content after asking for permission
                if (Directory.Exists(downloadFolder))
                {
                    // Declining the overwrite exits the whole bootstrapper rather than returning
                    // to the wizard.
                    if (MessageBox.Show(
                        $"The silent installation setup download folder '{downloadFolder}' already exists. Do you want to overwrite it?",
                        InstallerOrUpdaterTitle, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        _bootStrapper.Exit();

                        return;
                    }

                    Directory.Delete(downloadFolder, true);
                }

                Directory.CreateDirectory(downloadFolder);

                // Write json file for silent install setup to pick up
                File.WriteAllText(Path.Combine(downloadFolder, "SilentInstallSettings.json"),
                    JsonConvert.SerializeObject(silentInstallSettings, Formatting.Indented));

                // Select dependencies - not done by calling Plan() as there's no ajustment done by WiX extensions for installed, present or downgrade
                SelectDependencies();

                // Exe name
                var exeFilePath = Application.ExecutablePath;
                // The running executable is copied under its own file name, so the offline folder
                // holds the same bootstrapper that will read the JSON settings later.
                var exeFileName = Path.GetFileName(exeFilePath);

                File.Copy(exeFilePath, Path.Combine(downloadFolder, exeFileName));

                // Setting this disables the navigation commands and turns Close into a cancel
                // prompt for the length of the download.
                Installing = true;

                // Download packages for silent install setup
                await DownloadPackagesForSilentInstallSetup(downloadFolder);
            }
            catch (Exception e)
            {
                LogMessage(e.Message);

                MessageBox.Show(e.Message, InstallerOrUpdaterTitle);

                _bootStrapper.Exit();

                return;
            }
            finally
            {
                Installing = false;
            }

            // Continue processing progress page when minimum dependencies have been downloaded
            OnNext();
        }

        /// <summary>
        /// Starts one DownloadService per selected or dependency package, all sharing one
        /// configuration, and returns a task that completes when every download task finishes.
        /// Packages whose URL has no file name are skipped. Files are saved flat in downloadFolder
        /// under the last segment of their URL.
        /// </summary>
        private Task DownloadPackagesForSilentInstallSetup(string downloadFolder)
        {
            var downloaderConfiguration = new DownloadConfiguration
            {
                BufferBlockSize = 10240,
                MaxTryAgainOnFailover = int.MaxValue, // maximum number of tries when the failure occurs
                OnTheFlyDownload = false, // caching in-memory or not
                Timeout = 5000, // timeout (millisecond) per stream block reader

                RequestConfiguration =
                        { // config and customize request headers
                        Accept = "*/*",
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                        CookieContainer = new CookieContainer(),
                        Headers = new WebHeaderCollection(),
                        KeepAlive = false,
                        ProtocolVersion = HttpVersion.Version11,
                        UseDefaultCredentials = false,
                        UserAgent =
                                $"{WindowTitle} {Version}"
                    }
            };

            // download selected packages and dependency packages
            OverallSilentInstallDownloadProgress = 0;

            // Ticked products and dependencies are reset to 0% and Downloading before any download
            // starts, so the overall average begins from zero.
            var packagesToDownload = ProductListViewModel.Products
                .Where(p => p.Install || p.DependencyInstall).ToList();

            packagesToDownload.ForEach(p =>
            {
                p.Progress = 0;
                p.InstallState = InstallState.Downloading;
            });

            var downloadTasks = new List<Task>();

            packagesToDownload.ForEach(p =>
            {
                // For example, a URL ending in "/pkg/setup.exe" gives "setup.exe"; a URL ending in
                // "/" gives an empty name and is skipped.
                var fileName = Path.GetFileName(p.DownloadUrl);

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return;
                }

                var downloader =
                    new Downloader.DownloadService(downloaderConfiguration);

                // Update the package progress and the overall download progress.
                downloader.ChunkDownloadProgressChanged += (s, e) =>
                {
                    // The percentage is a double, so completion is tested against 100 within a
                    // small tolerance rather than by exact equality.
                    p.Progress = e.ProgressPercentage;

                    if (Math.Abs(e.ProgressPercentage - 100) < 0.00001)
                    {
                        p.InstallState = InstallState.Installed;
                    }

                    // The overall value is the integer mean over all packages to download. For
                    // example, 100, 50 and 0 sum to 150, divided by 3 gives 50, which
                    // GlobalProgress shows as 100 on its 0 to 200 scale.
                    OverallSilentInstallDownloadProgress = packagesToDownload.Sum(pd => (int)pd.Progress) /
                                                           packagesToDownload.Count;
                };

                // Start downloading
                var filePath = Path.Combine(downloadFolder, fileName);
                // The task is only collected here; all downloads run at the same time and are
                // awaited together through Task.WhenAll.
                downloadTasks.Add(downloader.DownloadFileTaskAsync(p.DownloadUrl, filePath));
            });

            return Task.WhenAll(downloadTasks);
        }

        private void OnUninstall()
        {
            _engine.Plan(LaunchAction);
        }

        /// <summary>
        /// While idle, Close exits at once. While busy, the user is asked to confirm with text that
        /// matches the mode. Confirming an offline download exits immediately, while confirming an
        /// install or uninstall only sets the cancel flag, which the progress callbacks turn into
        /// Cancel results for the engine.
        /// </summary>
        private void OnClose()
        {
            if (Installing)
            {
                if (MessageBox.Show(IsSetupSilentInstall? Resources.DownloadForOfflineInProgressMessage : LaunchAction == LaunchAction.Uninstall
                    ? Resources.UninstallInProgressMessage
                    : Resources.InstallationInProgressMessage, InstallerOrUpdaterTitle,
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    if (IsSetupSilentInstall)
                    {
                        // close and cancel downloading
                        _bootStrapper.Exit();
                    }
                    else
                    {
                        IsInstallationCancelled = true;
                    }
                }
            }
            else
            {
                _bootStrapper.Exit();
            }
        }

        /// <summary>
        /// Steps back one page, clamped at the first page. Returning to Welcome leaves
        /// offline-setup mode, so a normal install can be chosen afterwards.
        /// </summary>
        private void OnBack()
        {
            var newIndex = CurrentPageIndex - 1;
            CurrentPageIndex = newIndex < 0 ? 0 : newIndex;

            if (CurrentWizardPageType == WizardPageType.Welcome)
            {
                IsSetupSilentInstall = false;
            }

            RaiseCommandStates();
        }

        /// <summary>
        /// Next is blocked while installing, on the License page until the terms are accepted, on
        /// DirectorySelection while the path is empty, and on a PackageList page until at least one
        /// product is ticked.
        /// </summary>
        private bool CanExecuteNextCommand()
        {
            return !Installing && !(CurrentWizardPageType == WizardPageType.License &&
                                    !LicenseTermsAccepted) && !(CurrentWizardPageType ==
                                    WizardPageType.DirectorySelection && string.IsNullOrEmpty(ApplicationInstallPath)) && (CurrentWizardPageType != WizardPageType.PackageList ||
                                    ProductListViewModel.Products.Any(p => p.Install));
        }

        /// <summary>
        /// Advances one page, clamped at the last page. Leaving the LicenseSheet page first
        /// requires a validated licence. Entering a PackageList or progress page runs that page's
        /// entry work, which may move the index again, for example to Summary, before the commands
        /// are refreshed.
        /// </summary>
        private void OnNext()
        {
            var newIndex = CurrentPageIndex + 1;

            bool shouldMoveToNext = true;

            if (WindowStates[CurrentPageIndex] == WizardPageType.LicenseSheet)
            {
                shouldMoveToNext = CanProgressFromLicenseSheetPage();
            }

            if (!shouldMoveToNext)
            {
                return;
            }

            CurrentPageIndex = newIndex < WindowStates.Count ? newIndex : WindowStates.Count - 1;

            switch (WindowStates[CurrentPageIndex])
            {
                case WizardPageType.PackageList:
                    OnSoftwareListPage();
                    break;
                case WizardPageType.ProgressPage:
                    OnProgressPage();
                    break;
            }

            RaiseCommandStates();
        }

        /// <summary>
        /// Shows the invalid-licence message, with its placeholder filled by the number given, and
        /// keeps the wizard on the licence sheet page until UpdateProductsLicenceState has
        /// validated at least one licensed product.
        /// </summary>
        private bool CanProgressFromLicenseSheetPage()
        {
            if (LicenseValidated)
            {
                return true;
            }

            MessageBox.Show(
                string.Format(Resources.InvalidLicenceSheetDetails, 2027),
                InstallerOrUpdaterTitle);

            return false;
        }

        private void OnSoftwareListPage()
        {
            UpdateDefaultProductsSelection();

            if (AllProductsUpToDate)
            {
                CurrentPageIndex = WindowStates.IndexOf(WizardPageType.Summary);
            }
        }

        /// <summary>
        /// Entering the progress page re-selects every installable product, then either jumps to
        /// Summary when nothing needs updating, or computes dependencies and disk cost and starts
        /// the install or offline download.
        /// </summary>
        private void OnProgressPage()
        {
            UpdateDefaultProductsSelection();

            if (AllProductsUpToDate)
            {
                CurrentPageIndex = WindowStates.IndexOf(WizardPageType.Summary);

                return;
            }

            PrepareForInstallation();

            OnInstall();
        }

        #endregion

        /// <summary>
        /// Going through the binding setter ticks exactly the licensed, eligible products.
        /// AllProductsUpToDate is raised afterwards because it has no setter of its own to notify.
        /// </summary>
        private void UpdateDefaultProductsSelection()
        {
            // Only select installable products by default.
            InstallAllProductsForBinding = true;
            OnPropertyChanged(() => AllProductsUpToDate);
        }

        /// <summary>
        /// Dependencies must be selected before the disk cost is worked out, because UpdateDiskCost
        /// sums both ticked products and flagged dependencies.
        /// </summary>
        private void PrepareForInstallation()
        {
            SelectDependencies();
            UpdateDiskCost();
        }

        /// <summary>
        /// The dependency set is the minimum list plus each ticked product's own dependencies,
        /// without duplicates, and without the packages that cannot be fetched offline when
        /// building an offline setup. A product is flagged as a dependency only if it is in that
        /// set and either its bundled version is newer or this is offline setup. The two selected
        /// collections are then rebuilt as new instances, with ticked products in one and flagged,
        /// unticked products in the other.
        /// </summary>
        private void SelectDependencies()
        {
            var selectedDependencies = MinimumDependencies
                .Concat(ProductListViewModel.Products
                    .Where(p => p.Install && p.Dependencies != null)
                    .SelectMany(p => p.Dependencies))
                .Distinct()
                .ToList();

            if (IsSetupSilentInstall)
            {
                selectedDependencies = selectedDependencies.Except(PackagesCannotBeDownloadedOffline).ToList();
            }

            ProductListViewModel.Products.ForEach(p =>
                p.DependencyInstall =
                    selectedDependencies.Contains(p.Id) && (IsSetupSilentInstall ||
                        VersionUtils.CompareTo(p.CurrentVersion, p.InstalledVersion) > 0));

            ProductListViewModel.ProductsSelected =
                new ObservableCollection<Product>(ProductListViewModel.Products.Where(p => p.Install));

            ProductListViewModel.DependenciesSelected = new ObservableCollection<Product>(
                ProductListViewModel.Products.Where(p => p.DependencyInstall && !p.Install));

            OnPropertyChanged(() => AnyDependenciesToInstall);
        }

        /// <summary>
        /// Sums the InstalledSize of ticked and dependency packages per target drive. Required
        /// space is divided by 1024 squared and rounded up, while free space is divided the same
        /// way and rounded down, so a partial unit never counts as available. For example, a
        /// required total of 3,145,729 gives 4, and 1,572,864 free gives 1. An empty install path
        /// charges everything to the system drive.
        /// </summary>
        private void UpdateDiskCost()
        {
            var systemRoot = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            var installRoot = !string.IsNullOrWhiteSpace(ApplicationInstallPath)
                ? new DriveInfo(Path.GetPathRoot(ApplicationInstallPath))
                : systemRoot;

            var installationSizeInSystemDrive = ProductListViewModel.Products.Where(p =>
                (p.Install || p.DependencyInstall) &&
                PackagesInstalledInSystemDrive.Contains(p.Id)).Sum(p => p.InstalledSize);

            RequiredDiskSpaceInSystemDrive =
                (long) Math.Ceiling(installationSizeInSystemDrive / Math.Pow(1024, 2));

            var installationSizeInSelectedDrive = ProductListViewModel.Products.Where(p =>
                (p.Install || p.DependencyInstall) &&
                !PackagesInstalledInSystemDrive.Contains(p.Id)).Sum(p => p.InstalledSize);

            RequiredDiskSpaceInSelectedDrive =
                (long) Math.Ceiling(installationSizeInSelectedDrive / Math.Pow(1024, 2));

            AvailableDiskSpaceInSystemDrive = (long) Math.Floor(systemRoot.AvailableFreeSpace / Math.Pow(1024, 2));
            AvailableDiskSpaceInSelectedDrive = (long) Math.Floor(installRoot.AvailableFreeSpace / Math.Pow(1024, 2));

            // If we're installing to the system drive
            if (systemRoot.Name == installRoot.Name)
            {
                // When both targets share a drive, the two needs are added on the system drive,
                // for example 2 + 500 = 502, and the selected drive is set to 0 so the space is
                // not checked twice.
                RequiredDiskSpaceInSystemDrive += RequiredDiskSpaceInSelectedDrive;
                RequiredDiskSpaceInSelectedDrive = 0;
            }
        }

        #region Bootstrapper Update

        /// <summary>
        /// The flag is set before planning, so OnProgress closes the window and OnApplyComplete
        /// exits once the UpdateReplace plan is applied.
        /// </summary>
        private void OnUpdate()
        {
            IsDownloadingBootstrapperUpdate = true;
            _bootStrapper.Engine.Plan(LaunchAction.UpdateReplace);
        }

        #endregion

        #region License

        /// <summary>
        /// An empty dialog result leaves the existing details untouched. Re-validation of products
        /// relies on OnLicenseDetailsUpdated, which the constructor subscribes to LicenseDetails.
        /// </summary>
        private void OnImportLicenseSheet()
        {
            _bootStrapper.ExecuteOnDispatcher(() =>
            {
                LicenseDetails.LicenseSheet = FileUtils.GetFileToOpen(_bootStrapper,
                    Resources.ImportLicenceSheetFileDialogTitle, "Text files (*.txt)|*.txt|All files (*.*)|*.*");

                if (!string.IsNullOrWhiteSpace(LicenseDetails.LicenseSheet))
                {
                    LicenseDetails.ReadLicenseDetails(LicenseDetails.LicenseSheet, _bootStrapper);
                }
            });
        }

        private void OnLicenseDetailsUpdated(object sender, EventArgs e)
        {
            UpdateProductsLicenceState();
        }

        /// <summary>
        /// Each product with a licence id is checked against the current details. A valid licence
        /// also writes the company name, reference number and the EncryptCode results of both codes
        /// into engine variables. These are written again for each valid product, with the same
        /// values each time. Products without a licence id get LicenseState.None. LicenseValidated,
        /// which gates the licence sheet page, is true when at least one licensed product is valid.
        /// </summary>
        private void UpdateProductsLicenceState()
        {
            LogLicenseDetails();
            foreach (var product in ProductListViewModel.Products)
            {
                string validationError = "";
                if (product.ProductLicenceId != null)
                {
                    if (LicenseCheck
                        .ValidateLicenseDetails(LicenseDetails, product.ProductLicenceId.Value, ref validationError))
                    {
                        product.LicenseState = LicenseState.Valid;
                        _bootStrapper.Engine.StringVariables["COMPANY_NAME"] = LicenseDetails.CompanyName;
                        _bootStrapper.Engine.StringVariables["COMPANY_REFERENCE_NUMBER"] = LicenseDetails.CompanyReferenceNumber;
                        _bootStrapper.Engine.StringVariables["LICENCE_CODE"] = Encryption.EncryptCode(LicenseDetails.LicenseCode);
                        _bootStrapper.Engine.StringVariables["AUTHORIZATION_CODE"] = Encryption.EncryptCode(LicenseDetails.AuthorisationCode);
                        LogMessage("Successfully validated license for '" + product.Name + "'.");
                    }
                    else
                    {
                        product.LicenseState = LicenseState.InValid;
                        LogMessage(validationError);
                        LogMessage("Ignoring package " + product.Name + " as the license details are invalid.");
                    }
                }
                else
                {
                    product.LicenseState = LicenseState.None;
                    LogMessage("No license file has been specified for product '" + product.Name + "'.");
                }
            }

            LicenseValidated = ProductListViewModel.Products.Any(x =>
                x.ProductLicenceId != null && x.LicenseState == LicenseState.Valid);
        }

        #endregion

        #region Silent Install

        private void OnSelectInstallFolder()
        {
            // The dialog opens at the current folder; a cancelled or empty choice keeps the
            // existing path and its engine variable.
            var path = FileUtils.GetFolderToOpen(_bootStrapper, _applicationInstallPath);
            if (!string.IsNullOrEmpty(path))
            {
                ApplicationInstallPath = path;
            }
        }

        /// <summary>
        /// Enters offline-setup mode, which makes eligibility ignore installed versions and routes
        /// Install to the download. The download progress is set to -1 before advancing past the
        /// Welcome page.
        /// </summary>
        private void OnSetupSilentInstall()
        {
            IsSetupSilentInstall = true;

            OverallSilentInstallDownloadProgress = -1;
            OnNext();
        }

        #endregion

        #region Logging

        /// <summary>
        /// Writes one verbose engine log line naming the event-args type, followed by every public
        /// property as "Name - value;", read through reflection by GetData.
        /// </summary>
        private void LogEvent(EventArgs arguments = null)
        {
            if (arguments != null)
            {
                _engine.Log(LogLevel.Verbose, "EVENT: " + arguments.GetType().Name + " (" + GetData(arguments) + ")");
            }
        }

        private void LogMessage(string message)
        {
            _engine.Log(LogLevel.Verbose, message);
        }

        private string GetData(object obj)
        {
            var str = new StringBuilder();
            obj.GetType().GetProperties().ToList()
                .ForEach(x => str.Append($"{x.Name} - {x.GetValue(obj)};"));
            return str.ToString();
        }

        /// <summary>
        /// Only the company name and reference number are logged; the licence and authorisation
        /// codes are not written to the log here.
        /// </summary>
        private void LogLicenseDetails()
        {
            LogMessage(LicenseDetails.CompanyName + " - " + LicenseDetails.CompanyReferenceNumber);
        }

        #endregion
    }
}
