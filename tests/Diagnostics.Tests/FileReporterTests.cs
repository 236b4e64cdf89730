/*
 * Runs the file-based reporters inside a Sandbox, with each test writing its inputs under relative
 * paths or the sandbox's data folder, calling Run and then checking what lands in the output
 * folder. The hosts, driver-version and event log tests read the rows of the saved report. The log
 * and error-report copiers are checked only by the files they leave behind. The setup log test
 * uses a shared place, the real temporary folder, and deletes its own files there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Diagnostics.Reporters;
using HtmlAgilityPack;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Mono gives "" for the System and Windows folders, so their paths are relative to the
    /// sandbox, the current directory.
    /// </summary>
    public class FileReporterTests
    {
        [Fact]
        public void HostsEntriesBecomeRowsAndTheFileIsCopied()
        {
            using (var sandbox = new Sandbox())
            {
                // The reporter's path keeps its backslashes here: one file name on Linux.
                var hosts = sandbox.Write(@"drivers\etc\hosts", "# comment\n\n127.0.0.1 localhost\n10.0.0.5 fileserver\n");

                sandbox.Run(new HostsReporter());

                // The comment line and the blank line give no rows; each remaining line splits
                // into an address and a host name.
                Assert.Equal(new[] { new[] { "127.0.0.1", "localhost" }, new[] { "10.0.0.5", "fileserver" } },
                             Rows(Tables(sandbox.Save(), "HostsReporter").Single()));
                // The copy under HostsFile must match the source text exactly.
                Assert.Equal(File.ReadAllText(hosts), File.ReadAllText(Path.Combine(sandbox.Output, "HostsFile", "hosts")));
            }
        }

        [Fact]
        public void DriverFilesShowTheirVersionAndOnlyPresentOnesReachTheSummary()
        {
            using (var sandbox = new Sandbox())
            {
                // HtmlAgilityPack's assembly is copied in as MDHFS.SYS because it carries a file
                // version, which NotEmpty confirms before the reporter runs.
                var source = typeof(HtmlDocument).Assembly.Location;
                var version = FileVersionInfo.GetVersionInfo(source).FileVersion;
                Assert.NotEmpty(version);
                Directory.CreateDirectory("drivers");
                File.Copy(source, Path.Combine("drivers", "MDHFS.SYS"));

                sandbox.Run(new IXDEFENDriverReporter());
                var report = sandbox.Save();

                var rows = Rows(Tables(report, "IXDEFENDriverReporter").Single());
                // The present driver's row gives its file name, a description, the copied file's
                // version and its run state.
                Assert.Equal(new[] { "MDHFS.SYS", "File system driver (HFS+)", version, "not running" }, rows[0]);
                // Every other driver row has "Not found" in column 2.
                Assert.All(rows.Skip(1), row => Assert.Equal("Not found", row[2]));
                // The summary keeps only present files, giving one row for MDHFS.SYS.
                Assert.Equal(new[] { new[] { "MDHFS.SYS", $"Version: {version}, not running" } }, Rows(Tables(report, "summary").Single()));
            }
        }

        [Fact]
        public void SollazaLogTreesAreCopied()
        {
            using (var sandbox = new Sandbox())
            {
                // The year folder under Trace\Logs must survive the copy into "Sollaza
                // Logs\Trace".
                sandbox.Write(Path.Combine("data", "Sollaza", "Trace", "Logs", "2024", "trace.log"), "trace");

                sandbox.Run(new SollazaLogsReporter());

                Assert.Equal("trace", File.ReadAllText(Path.Combine(sandbox.Output, "Sollaza Logs", "Trace", "2024", "trace.log")));
                // The Common folder is expected in the output even though no Common logs were
                // written.
                Assert.True(Directory.Exists(Path.Combine(sandbox.Output, "Sollaza Logs", "Common")));
            }
        }

        [Fact]
        public void EventLogsListOnlyProblemsOfTheQueriedProviders()
        {
            using (var sandbox = new Sandbox())
            {
                // Mono's local event log store is pointed at a folder inside the sandbox root, so
                // the sources and entries made here land there.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(sandbox.Root, "eventlog"));
                // OtherDriver is a third source whose error must not appear.
                foreach (var source in new[] { "MDHFS", "SoftRAID", "OtherDriver" })
                    EventLog.CreateEventSource(source, "Application");
                EventLog.WriteEntry("MDHFS", "Volume E: is damaged.", EventLogEntryType.Error, 101);
                EventLog.WriteEntry("SoftRAID", "Disk 2 is slow.", EventLogEntryType.Warning, 202);
                EventLog.WriteEntry("MDHFS", "Volume E: mounted.", EventLogEntryType.Information, 103);
                EventLog.WriteEntry("OtherDriver", "Failed.", EventLogEntryType.Error, 104);

                sandbox.Run(new EventLogsReporter());

                // Column 1 is left out and the joined rows are sorted, so the check depends
                // neither on that column nor on the reporter's row order.
                var rows = Rows(Tables(sandbox.Save(), "EventLogsReporter").Single())
                    .Select(row => string.Join("|", row[0], row[2], row[3], row[4])).OrderBy(row => row);
                // Only the Error and Warning entries of MDHFS and SoftRAID remain; the Information
                // entry 103 and OtherDriver's error 104 are dropped.
                Assert.Equal(new[] { "Error|MDHFS|101|Volume E: is damaged.", "Warning|SoftRAID|202|Disk 2 is slow." }, rows);
            }
        }

        [Fact]
        public void SystemInfoReportNamesThisMachine()
        {
            using (var sandbox = new Sandbox())
            {
                // The sandbox is switched to its stub commands before the reporter runs; only the
                // machine name is checked in the resulting text.
                sandbox.UseStubCommands();

                sandbox.Run(new SystemInfoReporter());

                Assert.Contains(Environment.MachineName, File.ReadAllText(Path.Combine(sandbox.Output, "SystemInfo.txt")));
            }
        }

        [Fact]
        public void SetupApiLogsThatExistAreCopied()
        {
            using (var sandbox = new Sandbox())
            {
                // The dev log sits under INF and the older setupapi.log at the top of the Windows
                // folder, and both must be copied.
                sandbox.Write(Path.Combine("INF", "setupapi.dev.log"), "dev");
                sandbox.Write("setupapi.log", "old");

                sandbox.Run(new SetupApiLogsReporter());

                // Names are sorted so the check doesn't depend on file enumeration order.
                var copied = Directory.GetFiles(Path.Combine(sandbox.Output, "SetupAPI Logs")).Select(Path.GetFileName).OrderBy(name => name);
                Assert.Equal(new[] { "setupapi.dev.log", "setupapi.log" }, copied);
            }
        }

        [Fact]
        public void SetupLogsOfTheTemporaryFolderAreCopied()
        {
            // The random suffix keeps these names apart from any other file in the real temporary
            // folder.
            var id = Guid.NewGuid().ToString("N");
            var names = new[] { $"MSI{id}.log", $"IXDEFEN{id}.log", $"Other{id}.log" };
            // Deletion sits in finally so the temporary files go even when an assertion fails.
            try
            {
                using (var sandbox = new Sandbox())
                {
                    foreach (var name in names)
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), name), name);

                    sandbox.Run(new SetupLogsReporter());

                    var copied = Directory.GetFiles(Path.Combine(sandbox.Output, "Setup Logs")).Select(Path.GetFileName).ToList();
                    // Names starting with MSI and IXDEFEN are copied; the one starting with Other
                    // is not.
                    Assert.Contains(names[0], copied);
                    Assert.Contains(names[1], copied);
                    Assert.DoesNotContain(names[2], copied);
                }
            }
            finally
            {
                foreach (var name in names)
                    File.Delete(Path.Combine(Path.GetTempPath(), name));
            }
        }

        [Fact]
        public void ErrorReportsAreCopiedWithTheirFolders()
        {
            using (var sandbox = new Sandbox())
            {
                // A report under the data folder keeps its ReportArchive\AppCrash_1 path beneath
                // the "User" folder of the output.
                sandbox.Write(Path.Combine("data", "Microsoft", "Windows", "WER", "ReportArchive", "AppCrash_1", "Report.wer"), "crash");

                sandbox.Run(new WindowsErrorReportingReporter());

                Assert.Equal("crash", File.ReadAllText(Path.Combine(sandbox.Output, "Windows Error Reporting", "User", "ReportArchive", "AppCrash_1", "Report.wer")));
            }
        }
    }
}
