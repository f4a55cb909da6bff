/*
 * Loads the bundle's data file once, in the constructor, from the folder of this assembly, and
 * exposes it through Data as two lists of packages and product configurations. Each package row is
 * joined to the first payload row that has the same Package attribute, to get its download
 * address. Product configuration rows have their comma-separated dependency list split and
 * trimmed. The file is not read again, so a changed file is only seen by a new instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ralnelix.Hub.Bootstrap.UI.Utils
{
    /// <summary>
    /// The packages and product configurations of the bundle, read from the
    /// BootstrapperApplicationData.xml that Burn lays beside this assembly.
    /// </summary>
    public class BootstrapperApplicationConfig
    {
        /// <summary>
        /// Every element lookup below adds this namespace; a bare element name would match no
        /// element in the file.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public enum PackageType
        {
            Exe,
            Msi,
            Msp,
            Msu
        }

        public class Package
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Description { get; set; }
            public PackageType Type { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// Taken from the first payload row whose Package matches this package's Id; null when
            /// no payload row does.
            /// </summary>
            public string DownloadUrl { get; set; }
            /// <summary>
            /// Zero when the package row has no InstalledSize attribute.
            /// </summary>
            public long InstalledSize { get; set; }
        }

        /// <summary>
        /// A row of the bundle's ProductConfiguration table.
        /// </summary>
        public class ProductConfiguration
        {
            public string ProductId { get; set; }
            /// <summary>
            /// Null when the row has no ProductLicenceId attribute; a value that is not an integer
            /// makes the constructor throw.
            /// </summary>
            public int? ProductLicenceId { get; set; }
            /// <summary>
            /// Null when the attribute is absent; otherwise each comma-separated name with spaces
            /// trimmed, empty entries kept, so "a, ,b" gives "a", "" and "b".
            /// </summary>
            public string[] Dependencies { get; set; }
            public string Prerequisite { get; set; }
            public string ApplicationProcessName { get; set; }
        }

        public class BundleData
        {
            public List<Package> Packages { get; set; }
            public List<ProductConfiguration> ProductConfigurations { get; set; }
        }

        public BundleData Data { get; }

        public BootstrapperApplicationConfig()
        {
            // XDocument.Load throws when the file is missing or is not well-formed XML, so
            // construction fails rather than giving empty data.
            var root = XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(BootstrapperApplicationConfig).Assembly.Location),
                "BootstrapperApplicationData.xml")).Root;

            // Enum.Parse is case-sensitive and throws on a missing PackageType or one outside Exe,
            // Msi, Msp and Msu. The payload lookup scans every payload row once per package.
            Data = new BundleData
            {
                Packages = root.Elements(Ns + "WixPackageProperties").Select(p => new Package
                {
                    Id = (string)p.Attribute("Package"),
                    DisplayName = (string)p.Attribute("DisplayName"),
                    Description = (string)p.Attribute("Description"),
                    Type = (PackageType)Enum.Parse(typeof(PackageType), (string)p.Attribute("PackageType")),
                    Version = (string)p.Attribute("Version"),
                    DownloadUrl = root.Elements(Ns + "WixPayloadProperties")
                        .Where(l => (string)l.Attribute("Package") == (string)p.Attribute("Package"))
                        .Select(l => (string)l.Attribute("DownloadUrl"))
                        .FirstOrDefault(),
                    InstalledSize = (long?)p.Attribute("InstalledSize") ?? 0
                }).ToList(),
                ProductConfigurations = root.Elements(Ns + "ProductConfiguration").Select(c => new ProductConfiguration
                {
                    ProductId = (string)c.Attribute("ProductId"),
                    ProductLicenceId = (int?)c.Attribute("ProductLicenceId"),
                    Dependencies = ((string)c.Attribute("Dependencies"))?.Split(',').Select(d => d.Trim()).ToArray(),
                    Prerequisite = (string)c.Attribute("Prerequisite"),
                    ApplicationProcessName = (string)c.Attribute("ApplicationProcessName")
                }).ToList()
            };
        }
    }
}
