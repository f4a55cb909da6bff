/*
 * Code-behind for the update page: it passes the WhatsNewLink resource to Process.Start and marks
 * the navigation handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Navigation;

namespace Ralnelix.Hub.Bootstrap.UI.View 
{
    public partial class BootStrapperUpdatePage : UserControl
    {
        public BootStrapperUpdatePage()
        {
            InitializeComponent();
        }

        private void OnWhatsNew(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(Ralnelix.Hub.Bootstrap.UI.Resources.WhatsNewLink);
            e.Handled = true;
        }

    }
}
