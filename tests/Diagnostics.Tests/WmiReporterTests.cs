/*
 * Checks four reporters against a WMI repository file that Sandbox.Wmi writes from Instance
 * elements and points WMI_REPOSITORY at. Each test opens its own Sandbox, writes the instances,
 * runs one reporter, then saves and parses the HTML report. Tables are picked by the section id of
 * the reporter's type name, and rows by their td texts. Disposing the sandbox restores
 * WMI_REPOSITORY and the other variables that a test may change.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Diagnostics.Reporters;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    public class WmiReporterTests
    {
        [Fact]
        public void OperatingSystemTableAndSummaryRow()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Wmi(Instance("Win32_OperatingSystem", "Caption:String=Windows 11 Pro", "Version:String=10.0.22631",
                                     "BuildNumber:String=22631", "OSArchitecture:String=64-bit"));

                sandbox.Run(new OSReporter());
                var report = sandbox.Save();

                Assert.Equal(new[] { new[] { "Name", "Windows 11 Pro" }, new[] { "Version", "10.0.22631" }, new[] { "Build number", "22631" }, new[] { "Architecture", "64-bit" } },
                             Rows(Tables(report, "OSReporter").Single()));
                // The summary row joins Caption and Version with a space, giving "Windows 11 Pro
                // 10.0.22631", in the separate "summary" section.
                Assert.Equal(new[] { new[] { "Operating system", "Windows 11 Pro 10.0.22631" } }, Rows(Tables(report, "summary").Single()));
            }
        }

        [Fact]
        public void ComputerTableShowsMemoryAsASize()
        {
            using (var sandbox = new Sandbox())
            {
                // 17179869184 bytes is 16 × 1024³, which the reporter must show as "16 GB".
                sandbox.Wmi(Instance("Win32_ComputerSystem", "Manufacturer:String=Contoso", "Model:String=Tower 5", "NumberOfProcessors:UInt32=2",
                                     "NumberOfLogicalProcessors:UInt32=16", "TotalPhysicalMemory:UInt64=17179869184"));

                sandbox.Run(new ComputerReporter());

                Assert.Equal(new[] { new[] { "Manufacturer", "Contoso" }, new[] { "Model", "Tower 5" }, new[] { "Processors", "2" },
                                     new[] { "Logical processors", "16" }, new[] { "Physical memory", "16 GB" } },
                             Rows(Tables(sandbox.Save(), "ComputerReporter").Single()));
            }
        }

        [Fact]
        public void IxdefenProductsGetATableEach()
        {
            using (var sandbox = new Sandbox())
            {
                // Every product gets the same nine base properties, with any extras appended, so
                // row 4 is always Install State and row 5 is Install Location.
                string Product(string code, string vendor, int state, params string[] more) =>
                    Instance("Win32_Product", new[] { "IdentifyingNumber:String=" + code, "Caption:String=Product " + code, "Version:String=1.0",
                                                      "Vendor:String=" + vendor, "Language:String=1033", "InstallState:Int16=" + state,
                                                      "InstallSource:String=D:\\", "InstallDate:String=20240102", "LocalPackage:String=C:\\a.msi" }.Concat(more).ToArray());
                // Only the IXDEFEN products {A} and {C} should get tables, captioned by
                // IdentifyingNumber; {B} from another vendor is left out.
                sandbox.Wmi(Product("{A}", "IXDEFEN", 5, "InstallLocation:String=C:\\Program Files\\A\\"),
                            Product("{B}", "Other", 5),
                            Product("{C}", "IXDEFEN", 1));

                sandbox.Run(new IxdefenProductsReporter());
                var tables = Tables(sandbox.Save(), "IxdefenProductsReporter");

                Assert.Equal(new[] { "{A}", "{C}" }, tables.Select(Caption));
                // InstallState 5 must read "Installed" and 1 "Advertised"; {C} has no
                // InstallLocation, so its row holds an empty string.
                Assert.Equal(new[] { "Install State", "Installed" }, Rows(tables[0])[4]);
                Assert.Equal(new[] { "Install Location", "C:\\Program Files\\A\\" }, Rows(tables[0])[5]);
                Assert.Equal(new[] { "Install State", "Advertised" }, Rows(tables[1])[4]);
                Assert.Equal(new[] { "Install Location", "" }, Rows(tables[1])[5]);
            }
        }

        [Fact]
        public void HardwareExportHoldsEveryDriveAndNothingOnError()
        {
            using (var sandbox = new Sandbox())
            {
                // disk0 carries a one-item UInt16 array and disk1 only its DeviceID, so the export
                // must hold drives with and without extra properties.
                sandbox.Wmi(Instance("Win32_DiskDrive", "DeviceID:String=disk0", "Capabilities:UInt16[]=3"),
                            Instance("Win32_DiskDrive", "DeviceID:String=disk1"));
                var export = Path.Combine(sandbox.Output, "Hardware", "SavedHardware.xdevexp");

                sandbox.Run(new HardwareReporter());
                Assert.Equal(new[] { "disk0", "disk1" },
                             XDocument.Load(export).Descendants("property").Where(p => (string)p.Attribute("name") == "DeviceID").Select(p => p.Value));

                // A repository path that does not exist makes the query fail; the export from the
                // first run must not remain afterwards.
                System.Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(sandbox.Root, "missing.xml"));
                sandbox.Run(new HardwareReporter());
                Assert.False(File.Exists(export));
                // Log returns the second cell of each row in the Log section's single table.
                Assert.Contains(Log(sandbox.Save()), line => line.StartsWith("Error retrieving Hardware.xdevexp"));
            }
        }
    }
}
