namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    /// <summary>
    /// This represents the license verification state of the product
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// None is not treated as invalid, so IsProductLicensed accepts products that have not been
        /// checked yet.
        /// </summary>
        None,

        Valid,
        InValid
    }
}
