/*
 * Reads the installed .NET Framework versions from the HKLM NDP registry key and shows them as one
 * sorted table. Report walks each version subkey under NDP and collects the Version value from the
 * subkey itself and from its Client and Full children. It then wraps each string in a DotNetModel
 * row and passes the rows to the context's entity table builder. Nothing is deduplicated, so a
 * version listed under both Client and Full gives two rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Diagnostics.Attributes;
using Diagnostics.Models;
using Microsoft.Win32;

namespace Diagnostics.Reporters
{
    #region Models
    /// <summary>
    /// One table row holding a single version string; the Header attribute on Version names its
    /// column, and bUseHeaders is fixed at true for every row.
    /// </summary>
    class DotNetModel : BaseTableModel, IEntityTableModel
    {
        [Header("Version")]
        public string Version { get; }
        public bool bUseHeaders { get; } = true;

        public DotNetModel(string version)
        {
            Version = version;
        }
    }
    #endregion Models

    [DisplayName(".NET versions")]
    class DotNetVersionsReporter : IReporter
    {
        #region IReporter
        public void Report(ReporterContext context)
        {
            // Found process of how to read .net versions in Windows registry
            // https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            // We use different method, because i am not sure if method, they posted, really covers all cases

            List<string> allVersions = new List<string>();

            using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                // Each subkey name is a version key; a subkey with no Version value of its own
                // still gets its Client and Full children checked.
                foreach (var versionKeyName in ndpKey.GetSubKeyNames())
                {
                    using (var versionKey = ndpKey.OpenSubKey(versionKeyName))
                    {
                        // get .NET framework version
                        var version = (string)versionKey.GetValue("Version", "");
                        // The "" default plus the null-conditional length test skip both a missing
                        // value and an empty one.
                        if (version?.Length > 0)
                            allVersions.Add(version);

                        // get Client Profile version
                        using (var clientKey = versionKey.OpenSubKey("Client"))
                        {
                            // OpenSubKey returns null when the child key is absent, so a version
                            // without a Client profile adds nothing here.
                            if (clientKey != null)
                            {
                                version = (string)clientKey.GetValue("Version", "");
                                if (version?.Length > 0)
                                    allVersions.Add(version);
                            }
                        }

                        // get Full Profile version
                        using (var fullKey = versionKey.OpenSubKey("Full"))
                        {
                            if (fullKey != null)
                            {
                                version = (string)fullKey.GetValue("Version", "");
                                if (version?.Length > 0)
                                    allVersions.Add(version);
                            }
                        }
                    }
                }
            }

            var models = new List<DotNetModel>();
            // Sorting parses each string into System.Version, so the order is numeric per
            // component, not textual: "4.10" sorts after "4.8" because minor 10 > 8, although as
            // text it would come first.
            foreach (var version in allVersions.OrderBy(v => new Version(v)))
            {
                models.Add(new DotNetModel(version));
            }
            // All rows go to the report in one call, once the whole registry walk is done.
            context.CreateEntityTableBuilder(models).Build();
        }
        #endregion IReporter
    }
}
