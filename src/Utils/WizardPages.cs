/*
 * Declares the enums the bootstrapper UI uses for wizard pages, installation and update states,
 * related bundle versions and engine variable names.
 */
namespace Ralnelix.Hub.Bootstrap.UI.Utils
{
    /// <summary>
    /// The members keep the default values from 0 upward, so their declaration order fixes each
    /// numeric value.
    /// </summary>
    public enum WizardPageType
    {
        BootStrapperUpdate,
        Welcome,
        LicenseSheet,
        License,
        DirectorySelection,
        PackageList,
        ProgressPage,
        Summary
    }

    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Applying,
        Applied,
        Failed
    }

    public enum BootStrapperUpdate
    {
        Unknown,
        Checking,
        Available,
        Failed
    }

    public enum RelatedBundleState
    {
        None,
        SameVersion,
        HigherVersion,
        LowerVersion
    }

    /// <summary>
    /// Names of the numeric engine variables that Run sets from the command line.
    /// </summary>
    public enum Variables
    {
        CheckUpdates,
        ShowUpdatesScreen
    }
}
