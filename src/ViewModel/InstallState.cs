namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    /// <summary>
    /// Represents the install state of the product
    /// </summary>
    public enum InstallState
    {
        None,
        Downloading,
        Installing,
        Installed,
        /// <summary>
        /// Set when installation fails, and later completion events leave it unchanged.
        /// </summary>
        Skipped
    }
}
