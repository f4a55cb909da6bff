/*
 * Code-behind for the welcome page, whose link handlers open the release notes, demos and website
 * through the shell.
 */
namespace Ralnelix.Hub.Bootstrap.UI.View
{
    using System.Diagnostics;
    using System.Windows;
    using ViewModel;

    /// <summary>
    /// Represents a welcoming screen, shown to new and returning users
    /// </summary>
    public partial class WelcomePage
    {
        public WelcomePage()
        {
            InitializeComponent();
        }

        private void OnViewReleaseNotes(object sender, RoutedEventArgs e)
        {
            var mainWindowViewModel = DataContext as MainWindowViewModel;
            if (mainWindowViewModel == null)
            {
                return;
            }

            Process.Start(string.Format(UI.Resources.ReleaseNotesLink, mainWindowViewModel.Version.ToString(2)));
            e.Handled = true;
        }

        private void OnViewDemos(object sender, RoutedEventArgs e)
        {
            Process.Start(UI.Resources.DemosLink);
            e.Handled = true;
        }

        private void OnVisitRalnelixWebsite(object sender, RoutedEventArgs e)
        {
            Process.Start(UI.Resources.RalnelixWebSite);
            e.Handled = true;
        }
    }
}
