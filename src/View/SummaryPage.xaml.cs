/*
 * Code-behind for the summary page; it only loads the page's XAML.
 */
using System.Windows.Controls;

namespace Ralnelix.Hub.Bootstrap.UI.View
{
    public partial class SummaryPage : UserControl
    {
        public SummaryPage()
        {
            InitializeComponent();
        }
    }
}
