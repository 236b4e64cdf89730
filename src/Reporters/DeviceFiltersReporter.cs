/*
 * Reports the upper and lower filter drivers registered under two device class keys in the
 * machine's Class registry branch. For each class, LogFilters makes an upper table captioned with
 * the class name and a lower table with no caption, then builds both after the registry key is
 * disposed.
 */
using System.Collections.Generic;
using Diagnostics.Models;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    [System.ComponentModel.DisplayName("Device Filters")]
    class DeviceFiltersReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            LogFilters(context, "{4d36e967-e325-11ce-bfc1-08002be10318}");
            LogFilters(context, "{71a27cdd-812a-11d0-bec7-08002be2092f}");
        }

        private static void LogFilters(ReporterContext context, string deviceClass)
        {
            var tables = new List<TableBuilder<IPropertyModel>>();
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + deviceClass))
            {
                var propertyTable = context.CreatePropertyTableBuilder();
                // If the Class value cannot be read, the GUID string itself becomes the caption.
                try
                {
                    propertyTable.SetCaption(key.GetValue("Class").ToString());
                }
                catch
                {
                    propertyTable.SetCaption(deviceClass);
                }

                // Filter lists are multi-string values read as string[]. A missing value gives
                // null and the row is left out; {"a","b"} shows as "a, b".
                var upperFilters = (string[])key.GetValue("UpperFilters");
                if (upperFilters != null)
                {
                    propertyTable.AddRow("Upper Filter(s)", string.Join(", ", upperFilters));
                }

                tables.Add(propertyTable);

                var lowerPropertyTable = context.CreatePropertyTableBuilder();

                var lowerFilters = (string[])key.GetValue("LowerFilters");
                if (lowerFilters != null)
                {
                    lowerPropertyTable.AddRow("Lower Filter(s)", string.Join(", ", lowerFilters));
                }

                // Both tables are added and built even when they have no rows.
                tables.Add(lowerPropertyTable);
            }

            foreach (var table in tables)
            {
                table.Build();
            }
        }
    }
}
