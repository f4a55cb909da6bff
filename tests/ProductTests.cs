/*
 * Checks the installer UI's product model against the sample bundle data and fixed inputs. The
 * tests cover the package list and product configurations read from that data, the status text a
 * product shows while installing or uninstalling, and the comparison and display formatting of
 * version strings.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Ralnelix.Hub.Bootstrap.UI.Utils;
using Ralnelix.Hub.Bootstrap.UI.ViewModel;
using Xunit;

namespace Ralnelix.Hub.Bootstrap.UI.Tests
{
    public class ProductTests
    {
        [Fact]
        public void Sample_bundle_data_gives_every_package_and_product_configuration_member()
        {
            // A config built with no arguments supplies the sample bundle data, so every expected
            // id, index and value below depends on that data's contents and order.
            var data = new BootstrapperApplicationConfig().Data;

            Assert.Equal(new[] { "vc_redist.x86", "vc_redist.x64", "NetFx48Web", "RalnelixHub", "RebarChecker" },
                data.Packages.ConvertAll(p => p.Id));
            // Index 4 is the last of the five packages listed above.
            var package = data.Packages[4];
            Assert.Equal("Rebar Checker", package.DisplayName);
            Assert.Equal("Rebar checking application", package.Description);
            Assert.Equal(BootstrapperApplicationConfig.PackageType.Msi, package.Type);
            Assert.Equal("27.0.0.0", package.Version);
            Assert.Equal("https://downloads.example.com/hub/RebarChecker.msi", package.DownloadUrl);
            Assert.Equal(62914560, package.InstalledSize);
            Assert.Equal(BootstrapperApplicationConfig.PackageType.Exe, data.Packages[0].Type);

            Assert.Equal(2, data.ProductConfigurations.Count);
            var hub = data.ProductConfigurations[0];
            var checker = data.ProductConfigurations[1];
            Assert.Equal("RebarChecker", checker.ProductId);
            Assert.Equal(102, checker.ProductLicenceId);
            // The dependency lists differ: the second product needs only the x64 redistributable,
            // while the first product needs both.
            Assert.Equal(new[] { "vc_redist.x64" }, checker.Dependencies);
            Assert.Equal("RalnelixHub", checker.Prerequisite);
            Assert.Equal("RebarChecker", checker.ApplicationProcessName);
            Assert.Equal(new[] { "vc_redist.x86", "vc_redist.x64" }, hub.Dependencies);
            // A product with no prerequisite gives null, not an empty string.
            Assert.Null(hub.Prerequisite);
        }

        [Fact]
        public void Install_state_reads_as_uninstall_only_while_uninstalling()
        {
            // With an uninstall launch action, the same install states are reported in uninstall
            // terms.
            var product = new Product { LaunchAction = LaunchAction.Uninstall, InstallState = InstallState.Installing };
            Assert.Equal("Uninstalling", product.InstallStateText);
            product.InstallState = InstallState.Installed;
            Assert.Equal("Uninstalled", product.InstallStateText);
            // Skipped has no uninstall wording and reads the same under either action.
            product.InstallState = InstallState.Skipped;
            Assert.Equal("Skipped", product.InstallStateText);

            product.LaunchAction = LaunchAction.Install;
            product.InstallState = InstallState.Installed;
            Assert.Equal("Installed", product.InstallStateText);
        }

        [Fact]
        public void Versions_compare_by_their_fields_and_format_without_trailing_zeros()
        {
            // The third field decides this case, since 1 > 0, so the comparison returns 1 and the
            // later 9 is never reached.
            Assert.Equal(1, VersionUtils.CompareTo("27.0.1.0", "27.0.0.9"));
            Assert.Equal(0, VersionUtils.CompareTo("27.0.1", "27.0.1"));
            // An empty string ranks below any version, in either argument position.
            Assert.Equal(1, VersionUtils.CompareTo("27.0.1.0", string.Empty));
            Assert.Equal(-1, VersionUtils.CompareTo(string.Empty, "27.0.1.0"));

            Assert.Equal("27.1", VersionUtils.ToFormattedString(new Version(27, 1, 0, 0)));
            // By default at most three fields are kept, so the fourth field, 3, is dropped.
            Assert.Equal("27.1.2", VersionUtils.ToFormattedString(new Version(27, 1, 2, 3)));
            // With a limit of 2, only 27.0 is kept, and its trailing zero is then trimmed to give
            // "27".
            Assert.Equal("27", VersionUtils.ToFormattedString(new Version(27, 0, 5, 0), 2));
            Assert.Equal(string.Empty, VersionUtils.ToFormattedString(null));
            Assert.Equal("27.1", new Product { CurrentVersion = "27.1" }.CurrentVersionDisplayText);
        }
    }
}
