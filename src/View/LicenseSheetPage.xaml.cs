using System.Windows.Controls;

namespace Ralnelix.Hub.Bootstrap.UI.View
{
    /// <summary>
    /// Interaction logic for LicenseSheetPage.xaml
    /// </summary>
    public partial class LicenseSheetPage : UserControl
    {
        /// <summary>
        /// This page adds no behaviour; its layout comes only from the XAML.
        /// </summary>
        public LicenseSheetPage()
        {
            InitializeComponent();
        }
    }
}
