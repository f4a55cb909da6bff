/*
 * Code-behind for a window that handles its own title bar: pressing the left button on the title
 * bar drags the window, a handler minimizes it, and a link handler opens the support mail address.
 */
namespace Ralnelix.Hub.Bootstrap.UI.View
{
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Navigation;

    public partial class MainWindow : Window
    {
        /// <inheritdoc />
        public MainWindow()
        {
            InitializeComponent();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called when contact support email is clicked
        /// </summary>
        private void OnMailTo(object sender, RequestNavigateEventArgs e)
        {
            // Appends the support address from resources to the link's absolute URI and passes the
            // combined string to the shell, which opens whatever handler is registered for that
            // scheme.
            Process.Start(e.Uri.AbsoluteUri + UI.Resources.SupportEmail);
            // Marking the event handled stops the hyperlink from also running its own navigation.
            e.Handled = true;
        }

        private void PART_TITLEBAR_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check keeps other mouse
            // buttons from reaching it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
