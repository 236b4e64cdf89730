/*
 * Queries WMI for Win32_ComputerSystem and reports the maker, model, processor counts and total
 * physical memory in one property table, using only the first instance returned.
 */
using System.Linq;
using System.Management;
using Diagnostics.Models;
using IXDEFEN.Helpers;

namespace Diagnostics.Reporters
{
    [System.ComponentModel.DisplayName("Computer")]
    class ComputerReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
            using (var collection = searcher.Get())
            using (var computer = collection.Cast<ManagementObject>().First())
            {
                // TotalPhysicalMemory arrives as a boxed ulong, so it is unboxed as ulong before
                // narrowing to long. Unboxing straight to long would throw InvalidCastException.
                context.CreatePropertyTableBuilder()
                    .AddRow("Manufacturer", computer["Manufacturer"])
                    .AddRow("Model", computer["Model"])
                    .AddRow("Processors", computer["NumberOfProcessors"])
                    .AddRow("Logical processors", computer["NumberOfLogicalProcessors"])
                    .AddRow("Physical memory", ByteSize.ToString((long)(ulong)computer["TotalPhysicalMemory"]))
                    .Build();
            }
        }
    }
}
