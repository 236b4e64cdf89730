/*
 * Queries WMI Win32_Product for entries with a fixed Vendor value and writes one captioned
 * property table per product, with its IdentifyingNumber as the caption. ConvertInstallState maps
 * the numeric InstallState to text, and every other column is shown as WMI returns it.
 */
using System;
using System.ComponentModel;
using System.Management;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Products")]
    class IxdefenProductsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            // Only the listed columns are fetched; each row below reads one of them by name.
            using (var managementObjectSearcher = new ManagementObjectSearcher(
                "SELECT IdentifyingNumber, Caption, Version, Vendor, Language, InstallState, InstallLocation, InstallSource, InstallDate, LocalPackage FROM Win32_Product " +
                "WHERE Vendor = 'IXDEFEN'"))
            {
                using (var searchResults = managementObjectSearcher.Get())
                {
                    foreach (var product in searchResults)
                    {
                        // Each product gets its own table rather than a row in a shared one; a
                        // null InstallLocation is shown as an empty string.
                        context.CreatePropertyTableBuilder()
                            .SetCaption(product["IdentifyingNumber"].ToString())
                            .AddRow("Name", product["Caption"])
                            .AddRow("Version", product["Version"])
                            .AddRow("Vendor", product["Vendor"])
                            .AddRow("Language", product["Language"])
                            .AddRow("Install State", ConvertInstallState(product["InstallState"]))
                            .AddRow("Install Location", product["InstallLocation"] ?? "")
                            .AddRow("Install Source", product["InstallSource"])
                            .AddRow("Install Date", product["InstallDate"])
                            .AddRow("Local Package", product["LocalPackage"])
                            .Build();
                    }
                }
            }
        }

        /// <summary>
        /// Maps Windows Installer install-state codes to text, e.g. 5 gives "Installed". Any other
        /// code, or a value not boxed as an Int16 (WMI's sint16), gives "".
        /// </summary>
        private static string ConvertInstallState(object stateId)
        {
            if (stateId is short)
            {
                // Six codes are mapped; for example 2 gives "Absent", while 3 or 4 fall through to
                // the empty string.
                switch ((short)stateId)
                {
                    case -6:
                        return "Bad Configuration";
                    case -2:
                        return "Invalid Argument";
                    case -1:
                        return "Unknown Package";
                    case 1:
                        return "Advertised";
                    case 2:
                        return "Absent";
                    case 5:
                        return "Installed";
                }
            }
            return "";
        }
    }
}
