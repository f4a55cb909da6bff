using System.Windows.Controls;

namespace Ralnelix.Hub.Bootstrap.UI.View 
{
  /// <summary>
  /// Interaction logic for DirectorySelectionPage.xaml
  /// </summary>
  public partial class DirectorySelectionPage : UserControl 
  {
    /// <summary>
    /// This page has no logic of its own; its layout is declared in the XAML.
    /// </summary>
    public DirectorySelectionPage()
    {
      this.InitializeComponent();
    }
  }
}
