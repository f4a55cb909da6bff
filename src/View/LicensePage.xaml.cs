namespace Ralnelix.Hub.Bootstrap.UI.View
{
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Text;

    /// <summary>
    /// Represents a license page
    /// </summary>
    public partial class LicensePage : UserControl
    {
        public LicensePage()
        {
            InitializeComponent();

            // Hook up the control's loaded event to load the license text
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var tx = new TextRange(LicenseBox.Document.ContentStart, LicenseBox.Document.ContentEnd);
            // The RTF licence is encoded with the system ANSI code page because TextRange.Load
            // reads a stream, not a string.
            using (MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(UI.Resources.Licence)))
            {
                // Loading over the full document range replaces any existing content.
                tx.Load(ms, DataFormats.Rtf);
            }
        }
    }
}
