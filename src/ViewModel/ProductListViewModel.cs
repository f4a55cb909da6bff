/*
 * Builds the product list once at construction from the bootstrapper configuration and then tracks
 * each product's progress through engine events. LoadProducts makes one Product per package and
 * joins it to its product configuration by a case-insensitive id. It then splits the products into
 * licensable selections and dependency selections that share the same Product instances. The Set*
 * methods look up a product by package id and update its state. An id that matches no product is
 * ignored.
 */
using Ralnelix.Hub.Bootstrap.UI.Utils;
using Mvvm;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    public class ProductListViewModel : BindableBase
    {
        private ObservableCollection<Product> _productsSelected;
        private ObservableCollection<Product> _dependenciesSelected;

        public MainWindowViewModel MainViewModel { get; }
        /// <summary>
        /// Read live from MainViewModel, but LoadProducts copies it into each Product once, so
        /// later changes don't reach existing products.
        /// </summary>
        public LaunchAction LaunchAction => MainViewModel.LaunchAction;

        public ProductListViewModel(MainWindowViewModel mainViewModel)
        {
            // MainViewModel has to be set before LoadProducts, because that method reads
            // LaunchAction and hands MainViewModel to every Product.
            MainViewModel = mainViewModel;
            LoadProducts();
        }

        public bool IsProductLicensed(string packageId)
        {
            Product product = GetProduct(packageId);
            // An unknown id gives false. A product in the None or Valid state counts as licensed,
            // so only InValid excludes it.
            return product is object && !(product.LicenseState == LicenseState.InValid);
        }

        public Product GetProduct(string packageId)
        {
            // Returns null when no product id matches, ignoring case.
            return Products.FirstOrDefault(x => x.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase));
        }

        public void SetProductDownloadStart(string packageId)
        {
            Product product = GetProduct(packageId);
            if (product is object)
            {
                product.InstallState = InstallState.Downloading;
            }
        }

        public void SetProductInstallationFailed(string packageId)
        {
            var product = GetProduct(packageId);
            if (product is object)
            {
                // A failed package is marked Skipped rather than given a separate failure state.
                product.InstallState = InstallState.Skipped;
            }
        }

        public void SetProductInstallationStart(string packageId)
        {
            var product = GetProduct(packageId);
            if (product is object)
            {
                product.InstallState = InstallState.Installing;
            }
        }

        public void SetProductInstallationComplete(string packageId)
        {
            var product = GetProduct(packageId);
            // The Skipped check stops a completion reported after a failure from showing the
            // product as Installed.
            if (product is object && product.InstallState != InstallState.Skipped)
            {
                product.InstallState = InstallState.Installed;
            }
        }

        public void SetProductInstallProgress(string packageId, double val)
        {
            var product = GetProduct(packageId);
            if (product is object)
            {
                product.Progress = val;
            }
        }

        public void SetPackageState(string packageId, PackageState state)
        {
            var product = GetProduct(packageId);
            if (product is null)
            {
                return;
            }

            product.PackageState = state;
            if (state == PackageState.Present && string.IsNullOrWhiteSpace(product.InstalledVersion))
            {
                product.InstalledVersion = product.CurrentVersion;
            }
        }

        /// <summary>
        /// A plain auto property: replacing the collection raises no change notification.
        /// </summary>
        public ObservableCollection<Product> Products { get; set; }

        public ObservableCollection<Product> ProductsSelected
        {
            get { return _productsSelected; }
            set
            {
                _productsSelected = value;
                OnPropertyChanged(() => ProductsSelected);
            }
        }

        public ObservableCollection<Product> DependenciesSelected
        {
            get { return _dependenciesSelected; }
            set
            {
                _dependenciesSelected = value;
                OnPropertyChanged(() => DependenciesSelected);
            }
        }

        private void LoadProducts()
        {
            var packagesBlock = new BootstrapperApplicationConfig();
            Products = new ObservableCollection<Product>(packagesBlock.Data.Packages.Select(x =>
            {
                // With no matching configuration, productConfig is null, so every productConfig?.
                // value below is null and the product counts as not licensable.
                var productConfig = packagesBlock.Data.ProductConfigurations.FirstOrDefault(l => l.ProductId.Equals(x.Id, StringComparison.OrdinalIgnoreCase));
                return new Product
                {
                    MainViewModel = MainViewModel,
                    Id = x.Id,
                    Name = !string.IsNullOrWhiteSpace(x.DisplayName) ? x.DisplayName : x.Description,
                    Description = x.Description,
                    Install = productConfig?.ProductLicenceId != null,
                    LaunchAction = LaunchAction,
                    InstallState = InstallState.None,
                    InstalledVersion = string.Empty,

                    PId = x.Id,
                    PackageType = x.Type,
                    ProductLicenceId = productConfig?.ProductLicenceId,
                    CurrentVersion = x.Version,
                    DownloadUrl = x.DownloadUrl,
                    Dependencies = productConfig?.Dependencies,
                    Prerequisite = productConfig?.Prerequisite,
                    ApplicationProcessName = productConfig?.ApplicationProcessName,
                    InstalledSize = x.InstalledSize
                };
            }));

            // Licensable products form the selection. Products without a licence id are
            // dependencies, minus any id listed in MainWindowViewModel.DoNotUninstallDependencies.
            ProductsSelected = new ObservableCollection<Product>(Products.Where(p => p.ProductLicenceId != null));
            DependenciesSelected = new ObservableCollection<Product>(Products.Where(p => p.ProductLicenceId == null && !MainWindowViewModel.DoNotUninstallDependencies.Contains(p.Id)));
        }
    }
}
