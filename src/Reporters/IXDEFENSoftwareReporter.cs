/*
 * Looks up installed Windows Installer products by a fixed set of upgrade codes and reports each
 * related product's name, version, install date and product code. The Installer object is created
 * through its COM ProgID. For each upgrade code, RelatedProducts returns product codes, and each
 * code is then queried for its properties. The product names found also go into the shared summary
 * table as one sorted, comma-separated row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Diagnostics.Models;
using WindowsInstaller;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN software")]
    class IXDEFENSoftwareReporter : IReporter
    {
        #region Properties
        /// <summary>
        /// Keys are the upgrade codes passed to RelatedProducts.
        /// </summary>
        private static readonly Dictionary<string, string> _productNamesByUpgradeCodes = new Dictionary<string, string>
        {
            { "{B6916668-60EA-4EE6-AC3E-DA8989868EC0}", "MacDrive Standard" },
            { "{CDBC564A-BC3D-4608-956D-F10B651261A0}", "MacDrive Pro" },
            { "{194AA4CE-5A97-47B4-98EA-5A6901144BEC}", "Disk Aware" },
            { "{DC51E9BA-E11F-4B12-BFF7-2A2F8957DF59}", "XPlay" },
            { "{0C276E01-30E3-47D6-9FB9-67B6CA60E7F1}", "Media SOS" },
            { "{7F6D82C5-66CF-4488-A1F9-A1B39079C777}", "IXDEFEN Disk Performance" },
            { "{8332CCE9-10E3-4CF9-8408-79C72037F02F}", "IXDEFEN Disk Health" },
            { "{FEAE9997-562F-4F49-B4F3-D67B814F1D79}", "IXDEFEN Dock Ejector" },
            { "{7fed3ab7-4085-4390-bef4-a7c04c5326ed}", "Innergize" },
            { "{1cb07c1a-a837-442f-8acb-50c3d6da7c7e}", "SoftRAID" }
        };
        #endregion Properties

        #region IReporter
        public void Report(ReporterContext context)
        {
            var softwareModels = new List<IXDEFENSoftwareModel>();
            var installer = (Installer)Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
            var productNames = new List<string>();
            foreach (var product in _productNamesByUpgradeCodes)
            {
                // Errors are caught per upgrade code and again per product code, so a failing
                // lookup is logged and the loop moves on to the next code.
                try
                {
                    string upgradeCode = product.Key;
                    var relatedProducts = installer.get_RelatedProducts(upgradeCode);
                    if (relatedProducts.Count > 0)
                    {
                        foreach (string possibleProductCode in relatedProducts)
                        {
                            try
                            {
                                var name = installer[possibleProductCode, "ProductName"];
                                // The name is recorded before the other properties are read, so if
                                // a later read throws, the name still reaches the summary but no
                                // table row is added.
                                productNames.Add(name);
                                softwareModels.Add(new IXDEFENSoftwareModel(name, installer[possibleProductCode, "VersionString"],
                                    installer[possibleProductCode, "InstallDate"], possibleProductCode));
                            }
                            catch (Exception ex)
                            {
                                context.Log("Error: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.Log("Error: " + ex.Message);
                }
            }

            // Summary fields
            context.SummaryTable.AddRow("IXDEFEN software", string.Join(", ", productNames.OrderBy(n => n)));

            context.CreateEntityTableBuilder(softwareModels).Build();
        }
        #endregion IReporter
    }
}
