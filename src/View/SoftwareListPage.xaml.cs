/*
 * Enforces prerequisite rules as product check boxes are toggled. Both handlers take the
 * MainWindowViewModel from the page's DataContext and the Product from the check box's
 * DataContext, and return quietly if either is missing. Checking a product whose prerequisite is
 * neither current nor selected undoes the check and shows a message. Unchecking a product that
 * selected products depend on re-checks it and shows a message.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ralnelix.Hub.Bootstrap.UI.Utils;
using Ralnelix.Hub.Bootstrap.UI.ViewModel;

namespace Ralnelix.Hub.Bootstrap.UI.View
{
    /// <summary>
    /// Represents a page that is shown when the user can choose
    /// which software to install.
    /// </summary>
    public partial class SoftwareListPage
    {
        public SoftwareListPage()
        {
            InitializeComponent();
        }

        private void SelectProduct(object sender, RoutedEventArgs e)
        {
            var mainWindowViewModel = DataContext as MainWindowViewModel;
            if (mainWindowViewModel == null)
            {
                return;
            }

            var product = (sender as CheckBox)?.DataContext as Product;
            if (product == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(product.Prerequisite))
            {
                return;
            }

            // Single throws if no listed product, or more than one, has this Id, so every
            // Prerequisite value must match exactly one product.
            var preReqProduct = mainWindowViewModel.ProductListViewModel.Products.Single(p => p.Id == product.Prerequisite);

            // Only notify the user that the product cannot be installed if the prerequisite isn't installed and selected
            if (VersionUtils.CompareTo(preReqProduct.CurrentVersion, preReqProduct.InstalledVersion) <= 0 || preReqProduct.Install)
            {
                return;
            }

            // Setting Install back to false undoes the user's check, so the product stays
            // unselected.
            product.Install = false;
            MessageBox.Show(product.Name + " cannot be installed without " + preReqProduct.Name + ".\n" +
                            "Please select " + preReqProduct.Name + " before selecting " + product.Name + ".", MainWindowViewModel.InstallerOrUpdaterTitle);

            // Marking the event handled keeps it from travelling further up the tree.
            e.Handled = true;
        }

        private void DeselectProduct(object sender, RoutedEventArgs e)
        {
            var mainWindowViewModel = DataContext as MainWindowViewModel;
            if (mainWindowViewModel == null)
            {
                return;
            }

            var product = (sender as CheckBox)?.DataContext as Product;
            if (product == null)
            {
                return;
            }

            // Collects the names of selected products that require this one; if A and B both
            // require it and only A is checked, the list is just A, and the message names A alone.
            var productsDependantOnThis = mainWindowViewModel.ProductListViewModel.Products.Where(p => p.Prerequisite == product.Id && p.Install).Select(p => p.Name).ToList();
            if (!productsDependantOnThis.Any())
            {
                return;
            }

            // Re-selecting the product undoes the uncheck, so no selected product is left without
            // its prerequisite.
            product.Install = true;
            MessageBox.Show(product.Name + " is required to install " + string.Join(", ", productsDependantOnThis) + ".\n" +
                            "Please deselect these product(s) before deselecting " + product.Name + ".", MainWindowViewModel.InstallerOrUpdaterTitle);

            e.Handled = true;
        }
    }
}
