/*
 * Writes keys into the sandbox registry, runs one registry reporter per test and compares the
 * tables in its report section. Each table is checked by its caption, by its note (the path of the
 * key's parent) and by its name and value rows. Reporters that read both registry views put a
 * "(32-bit)" or "(64-bit)" caption table before each view's tables, so the same rows show up under
 * both captions. Captions are compared ignoring case, or after lower-casing, wherever they come
 * from key names.
 */
using System;
using System.Linq;
using Diagnostics.Reporters;
using HtmlAgilityPack;
using Microsoft.Win32;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Mono's registry gives key names back lower-case and has one view for 32 and 64 bits.
    /// </summary>
    public class RegistryReporterTests
    {
        /// <summary>
        /// Ends in a backslash so key names can be appended; notes that end at this key trim it
        /// off.
        /// </summary>
        const string Windows = @"Software\Microsoft\Windows\CurrentVersion\";

        /// <summary>
        /// Caption and note are compared ignoring case because they can come from key names, while
        /// the rows must match exactly.
        /// </summary>
        static void AssertTable(HtmlNode table, string caption, string note, params string[][] rows)
        {
            Assert.Equal(caption, Caption(table), ignoreCase: true);
            Assert.Equal(note, Note(table), ignoreCase: true);
            Assert.Equal(rows, Rows(table));
        }

        [Fact]
        public void RestartActionsListTheValuesOfTheirKeysOnly()
        {
            using (var sandbox = new Sandbox())
            {
                // The Environment subkey's value must not be listed: only the values of the
                // queried keys show, giving two tables.
                using (var key = sandbox.Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    key.SetValue("BootExecute", new[] { "autocheck autochk *" });
                    key.CreateSubKey("Environment").SetValue("Path", "C:\\Windows");
                }
                using (var key = sandbox.Key(Registry.CurrentUser, Windows + "RunOnce"))
                    key.SetValue("Cleanup", "cleanup.exe");

                sandbox.Run(new RestartActionsReporter());
                var tables = Tables(sandbox.Save(), "RestartActionsReporter");

                Assert.Equal(2, tables.Count);
                // The caption is the key's own name and the note the path of its parent; the
                // one-element multi-string BootExecute shows as that element.
                AssertTable(tables[0], "Session Manager", @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control", new[] { "BootExecute", "autocheck autochk *" });
                AssertTable(tables[1], "RunOnce", @"HKEY_CURRENT_USER\" + Windows.TrimEnd('\\'), new[] { "Cleanup", "cleanup.exe" });
            }
        }

        [Fact]
        public void SystemRegistrationListsTheCurrentVersionValues()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    key.SetValue("RegisteredOwner", "Ada");
                    // A binary value shows as its bytes in decimal joined with ", ": {1, 23} gives
                    // "1, 23".
                    key.SetValue("DigitalProductId", new byte[] { 1, 23 });
                }

                sandbox.Run(new SystemRegistrationReporter());

                AssertTable(Tables(sandbox.Save(), "SystemRegistrationReporter").Single(), "CurrentVersion",
                            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT", new[] { "RegisteredOwner", "Ada" }, new[] { "DigitalProductId", "1, 23" });
            }
        }

        [Fact]
        public void StartupTasksAreLabelledWithTheirView()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, Windows + "Run"))
                    key.SetValue("Agent", "agent.exe");
                using (var key = sandbox.Key(Registry.CurrentUser, Windows + "Run"))
                    key.SetValue("Notes", "notes.exe");

                sandbox.Run(new StartupTasksReporter());
                var tables = Tables(sandbox.Save(), "StartupTasksReporter");

                // There are eight tables: for the machine hive, then the user hive, a view caption
                // and a Run table per view. So tables[1] is the machine's 32-bit Run and tables[7]
                // the user's 64-bit Run.
                Assert.Equal(new[] { "(32-bit)", "run", "(64-bit)", "run", "(32-bit)", "run", "(64-bit)", "run" }, tables.Select(table => Caption(table).ToLowerInvariant()));
                Assert.Equal(new[] { new[] { "Agent", "agent.exe" } }, Rows(tables[1]));
                Assert.Equal(new[] { new[] { "Notes", "notes.exe" } }, Rows(tables[7]));
            }
        }

        [Fact]
        public void ServiceRegistrationGoesOnPastMissingDrivers()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MDHFS"))
                {
                    // The caption comes from DisplayName rather than the key name, and the
                    // Parameters subkey gets its own table noted with the service key's path.
                    key.SetValue("DisplayName", "HFS+ driver");
                    // The integer 64 is shown as "64".
                    key.CreateSubKey("Parameters").SetValue("Cache", 64);
                }

                sandbox.Run(new ServiceRegistrationReporter());
                var report = sandbox.Save();

                var tables = Tables(report, "ServiceRegistrationReporter");
                AssertTable(tables[0], "HFS+ driver", @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services", new[] { "DisplayName", "HFS+ driver" });
                AssertTable(tables[1], "Parameters", @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MDHFS", new[] { "Cache", "64" });
                // MDFSYSNT and SOFTRAID have no keys here; each is logged as not found and the
                // reporter goes on.
                Assert.Contains(@"Error, subkey not found: SYSTEM\CurrentControlSet\Services\MDFSYSNT", Log(report));
                Assert.Contains(@"Error, subkey not found: SYSTEM\CurrentControlSet\Services\SOFTRAID", Log(report));
            }
        }

        [Fact]
        public void RegisteredFoldersAreCaptionedByTheirName()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, Windows + @"Explorer\FolderDescriptions\{1777F761-68AD-4D8A-87BD-30B759FA33DD}"))
                    key.SetValue("Name", "Time Machine");

                sandbox.Run(new TimeMachineFolderRegistrationReporter());
                var tables = Tables(sandbox.Save(), "TimeMachineFolderRegistrationReporter");

                // In each view the folder's table is captioned by its Name value, not by its GUID
                // key name.
                Assert.Equal(new[] { "(32-bit)", "Time Machine", "(64-bit)", "Time Machine" }, tables.Select(Caption));
                // The note stops at FolderDescriptions, the parent of the GUID key.
                AssertTable(tables[1], "Time Machine", @"HKEY_LOCAL_MACHINE\" + Windows + @"Explorer\FolderDescriptions", new[] { "Name", "Time Machine" });
            }
        }

        [Fact]
        public void ShellIconOverlaysListHandlersWithTheirClsid()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, Windows + @"Explorer\ShellIconOverlayIdentifiers"))
                {
                    // Each overlay is a subkey whose default value holds the handler's CLSID; B is
                    // created before A, yet the rows must come out as a, then b.
                    key.CreateSubKey("B Sync").SetValue("", "{BBBBBBBB-0000-0000-0000-000000000000}");
                    key.CreateSubKey("A Sync").SetValue("", "{AAAAAAAA-0000-0000-0000-000000000000}");
                }

                sandbox.Run(new ShellIconOverlaysReporter());
                var tables = Tables(sandbox.Save(), "ShellIconOverlaysReporter");

                Assert.Equal(new[] { "(32-bit)", "(64-bit)" }, tables.Select(Caption));
                // This note uses the short HKLM prefix, unlike the full hive names in the other
                // reporters' notes.
                Assert.Equal(@"HKLM\" + Windows + @"Explorer\ShellIconOverlayIdentifiers", Note(tables[0]));
                // Handler names are lower-cased before comparing because they come from key names.
                Assert.Equal(new[] { "a sync|{AAAAAAAA-0000-0000-0000-000000000000}", "b sync|{BBBBBBBB-0000-0000-0000-000000000000}" },
                             Rows(tables[1]).Select(row => row[0].ToLowerInvariant() + "|" + row[1]));
            }
        }

        [Fact]
        public void DeviceFiltersAreCaptionedByClassOrGuid()
        {
            using (var sandbox = new Sandbox())
            {
                const string classes = @"SYSTEM\CurrentControlSet\Control\Class\";
                using (var key = sandbox.Key(Registry.LocalMachine, classes + "{4d36e967-e325-11ce-bfc1-08002be10318}"))
                {
                    // Each class gives two tables: the upper-filter table, captioned by the Class
                    // value or else by the GUID key name, and an uncaptioned lower-filter table.
                    // The fourth table shows the second one appears even without LowerFilters.
                    key.SetValue("Class", "DiskDrive");
                    key.SetValue("UpperFilters", new[] { "PartMgr" });
                    key.SetValue("LowerFilters", new[] { "EhStorClass", "MDDISK" });
                }
                using (var key = sandbox.Key(Registry.LocalMachine, classes + "{71a27cdd-812a-11d0-bec7-08002be2092f}"))
                    key.SetValue("UpperFilters", new[] { "volsnap" });

                sandbox.Run(new DeviceFiltersReporter());
                var tables = Tables(sandbox.Save(), "DeviceFiltersReporter");

                Assert.Equal(new[] { "DiskDrive", null, "{71a27cdd-812a-11d0-bec7-08002be2092f}", null }, tables.Select(Caption));
                Assert.Equal(new[] { new[] { "Upper Filter(s)", "PartMgr" } }, Rows(tables[0]));
                // A multi-string with two names is joined with ", ".
                Assert.Equal(new[] { new[] { "Lower Filter(s)", "EhStorClass, MDDISK" } }, Rows(tables[1]));
                Assert.Equal(new[] { new[] { "Upper Filter(s)", "volsnap" } }, Rows(tables[2]));
            }
        }

        [Fact]
        public void DotNetVersionsListClientAndFullInVersionOrder()
        {
            using (var sandbox = new Sandbox())
            {
                const string ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
                // Client and Full under v4 each give a row holding just the version.
                using (var key = sandbox.Key(Registry.LocalMachine, ndp + @"v4\Client"))
                    key.SetValue("Version", "4.8");
                using (var key = sandbox.Key(Registry.LocalMachine, ndp + @"v4\Full"))
                    key.SetValue("Version", "4.10");
                using (var key = sandbox.Key(Registry.LocalMachine, ndp + "v3.5"))
                    key.SetValue("Version", "3.5.30729");

                sandbox.Run(new DotNetVersionsReporter());

                // Rows follow version order, not string order: as strings "4.10" would sort before
                // "4.8", while as versions 4.8 comes before 4.10.
                Assert.Equal(new[] { new[] { "3.5.30729" }, new[] { "4.8" }, new[] { "4.10" } }, Rows(Tables(sandbox.Save(), "DotNetVersionsReporter").Single()));
            }
        }

        [Fact]
        public void InstalledProgramsOfMachineAndUserAreSortedByName()
        {
            using (var sandbox = new Sandbox())
            {
                const string uninstall = Windows + "Uninstall";
                using (var key = sandbox.Key(Registry.LocalMachine, uninstall))
                {
                    var program = key.CreateSubKey("{5A1E}");
                    program.SetValue("DisplayName", "Zeta Tool");
                    program.SetValue("DisplayVersion", "2.0");
                    // KB100 has a ParentKeyName and no DisplayName, and the program list must
                    // leave it out.
                    key.CreateSubKey("KB100").SetValue("ParentKeyName", "OperatingSystem");
                }
                using (var key = sandbox.Key(Registry.CurrentUser, uninstall + @"\AlphaApp"))
                {
                    key.SetValue("DisplayName", "Alpha App");
                    // This program has Version but no DisplayVersion, and its row still shows
                    // "1.5".
                    key.SetValue("Version", "1.5");
                }

                sandbox.Run(new InstalledProgramsReporter());
                var tables = Tables(sandbox.Save(), "InstalledProgramsReporter");

                // Each hive is read in both views, which are one here.
                Assert.Equal(new[] { "Alpha App|1.5|Current user", "Zeta Tool|2.0|All users" },
                             Rows(tables[0]).Select(row => string.Join("|", row)).Distinct());
                // Each program also gets a detail table captioned by its DisplayName that lists
                // its values.
                Assert.Contains(tables, table => Caption(table) == "Zeta Tool" && Rows(table).Any(row => row.SequenceEqual(new[] { "DisplayVersion", "2.0" })));
            }
        }

        [Fact]
        public void IxdefenKeysAreCaptionedAndNotedWithTheirPaths()
        {
            using (var sandbox = new Sandbox())
            {
                using (var key = sandbox.Key(Registry.LocalMachine, @"Software\IXDEFEN\MacDrive"))
                {
                    // Per view, the tables are the caption, then the IXDEFEN\MacDrive key, then
                    // its Settings subkey, each noted with its parent's path.
                    key.SetValue("Version", "11");
                    key.CreateSubKey("Settings").SetValue("Cache", "on");
                }

                sandbox.Run(new IXDEFENRegistryReporter());
                var tables = Tables(sandbox.Save(), "IXDEFENRegistryReporter");

                Assert.Equal(new[] { "(32-bit)", "macdrive", "settings", "(64-bit)", "macdrive", "settings" }, tables.Select(table => Caption(table).ToLowerInvariant()));
                AssertTable(tables[1], "MacDrive", @"HKEY_LOCAL_MACHINE\Software\IXDEFEN", new[] { "Version", "11" });
                AssertTable(tables[2], "Settings", @"HKEY_LOCAL_MACHINE\Software\IXDEFEN\MacDrive", new[] { "Cache", "on" });
            }
        }

        [Fact]
        public void FileAssociationsComeFromTheClassesRoot()
        {
            using (var sandbox = new Sandbox())
            {
                // The extensions are unusual names, so the Contains checks hold whatever else the
                // classes root lists.
                sandbox.UseStubCommands();
                using (var key = sandbox.Key(Registry.ClassesRoot, ".dgt1"))
                    key.SetValue("", "dgt1file");
                using (var key = sandbox.Key(Registry.ClassesRoot, ".dgt2"))
                    key.SetValue("", "dgt2file");
                // .dgt3 has a Content Type but no default value, so no association row is expected
                // for it.
                using (var key = sandbox.Key(Registry.ClassesRoot, ".dgt3"))
                    key.SetValue("Content Type", "text/plain");

                sandbox.Run(new FileAssociationReporter());
                var rows = Rows(Tables(sandbox.Save(), "FileAssociationReporter").Single());

                Assert.Contains(new[] { ".dgt1", "dgt1file" }, rows);
                Assert.Contains(new[] { ".dgt2", "dgt2file" }, rows);
                Assert.DoesNotContain(rows, row => row[0] == ".dgt3");
            }
        }
    }
}
