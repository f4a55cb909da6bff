/*
 * Code-behind for the progress page; it only loads the page's XAML.
 */
using System.Windows.Controls;

namespace Ralnelix.Hub.Bootstrap.UI.View
{
    public partial class ProgressPage : UserControl
    {
        public ProgressPage()
        {
            InitializeComponent();
        }
    }
}
