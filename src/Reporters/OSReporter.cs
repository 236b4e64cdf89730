/*
 * Queries WMI for the running operating system, writes its name, version, build number and
 * architecture as a property table in this reporter's section, and adds a name-and-version row to
 * the shared Summary table.
 */
using System.ComponentModel;
using System.Linq;
using System.Management;

namespace Diagnostics.Reporters
{
    [DisplayName("Operating System")]
    class OSReporter : IReporter
    {
        /// <summary>
        /// All values are read inside the using blocks, before the searcher, collection and
        /// instance are disposed.
        /// </summary>
        public void Report(ReporterContext context)
        {
            // Win32_OperatingSystem yields the running system. First() throws if the query returns
            // none.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            using (var collection = searcher.Get())
            using (var operatingSystem = collection.Cast<ManagementObject>().First())
            {
                // Rows appear in the order added, and Build ends the table.
                context.CreatePropertyTableBuilder()
                    .AddRow("Name", operatingSystem["Caption"])
                    .AddRow("Version", operatingSystem["Version"])
                    .AddRow("Build number", operatingSystem["BuildNumber"])
                    .AddRow("Architecture", operatingSystem["OSArchitecture"])
                    .Build();

                // This reporter runs first, so its row leads the Summary.
                context.SummaryTable.AddRow("Operating system", $"{operatingSystem["Caption"]} {operatingSystem["Version"]}");
            }
        }
    }
}
