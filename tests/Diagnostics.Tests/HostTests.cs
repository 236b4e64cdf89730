/*
 * Runs the Host over every reporter in Providers.Reporters inside a Sandbox and checks the single
 * HTML report it leaves: progress events, navigation links and sections, summary and log. The
 * first test supplies only one WMI class, so one reporter fails and the run must go on. The second
 * cancels before starting and still expects a saved report whose log shows an empty run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    public class HostTests
    {
        [Fact]
        public void WholeRunWritesEveryReporterIntoOneReport()
        {
            using (var sandbox = new Sandbox())
            {
                // No Win32_ComputerSystem: ComputerReporter throws and the run goes on.
                sandbox.Wmi(Instance("Win32_OperatingSystem", "Caption:String=Test OS", "Version:String=1.2", "BuildNumber:String=3", "OSArchitecture:String=64-bit"));
                // Host gets the sandbox's writer and output folder, and Progress is subscribed
                // before the run starts.
                var host = new Host(sandbox.Writer, sandbox.Output);
                var progress = new List<ProgressEventArgs>();
                var callbacks = new List<(string Name, double Progress)>();
                host.Progress += (sender, e) => progress.Add(e);

                // The result of RunAsync isn't awaited; the checks that follow read the report
                // saved right after the call.
                host.RunAsync((name, fraction) => callbacks.Add((name, fraction)), new CancellationTokenSource());
                var report = sandbox.Save();

                var reporters = Providers.Reporters;
                // Each reporter raises two events: one before it runs with Current i and the
                // Total, and one after with Current i + 1 and the same display name.
                Assert.Equal(2 * reporters.Length, progress.Count);
                for (int i = 0; i < reporters.Length; i++)
                {
                    var name = DisplayNameHelper.GetDisplayName(reporters[i].GetType());
                    Assert.Equal((i, reporters.Length, name), (progress[2 * i].Current, progress[2 * i].Total, progress[2 * i].Message));
                    Assert.Equal((i + 1, name), (progress[2 * i + 1].Current, progress[2 * i + 1].Message));
                }
                // The callback's last call reports "Finished." at fraction 1.0.
                Assert.Equal(("Finished.", 1.0), callbacks.Last());

                var links = report.SelectNodes("//nav[@id='reports-nav']/a").ToList();
                var sections = report.SelectNodes("//div[@id='reports']/section").ToList();
                // Each nav link's href equals the id of the section at the same position, and the
                // summary is first and selected in both.
                Assert.Equal(links.Select(link => link.GetAttributeValue("href", "")), sections.Select(section => section.Id));
                Assert.Equal(("section-summary", "selected"), (links[0].GetAttributeValue("href", ""), links[0].GetAttributeValue("class", "")));
                Assert.Equal(("section-summary", "selected"), (sections[0].Id, sections[0].GetAttributeValue("class", "")));
                // The Log section comes last.
                Assert.Equal("section-Log", sections.Last().Id);
                Assert.Contains("section-OSReporter", sections.Select(section => section.Id));
                // The summary's first row joins the OS caption and version: "Test OS" and "1.2"
                // give "Test OS 1.2".
                Assert.Equal("Test OS 1.2", Rows(Tables(report, "summary")[0])[0][1]);

                var log = Log(report);
                Assert.Equal(("Starting report.", "Finished report."), (log.First(), log.Last()));
                // The failed reporter's error sits between its Starting and Finished lines, and
                // the next reporter still starts after it.
                int computerError = Array.FindIndex(log, line => line.StartsWith("Error: "));
                Assert.Equal("Starting ComputerReporter.", log[computerError - 1]);
                Assert.Equal("Finished ComputerReporter.", log[computerError + 1]);
                Assert.Equal("Starting IXDEFENSoftwareReporter.", log[computerError + 2]);
            }
        }

        [Fact]
        public void CancelledRunStillSavesItsReport()
        {
            using (var sandbox = new Sandbox())
            {
                var host = new Host(sandbox.Writer, sandbox.Output);
                var tokenSource = new CancellationTokenSource();
                // The token is cancelled before RunAsync, and Assert.Throws expects
                // OperationCanceledException from the call itself.
                tokenSource.Cancel();

                Assert.Throws<OperationCanceledException>(() => host.RunAsync(null, tokenSource));
                var report = sandbox.Save();

                Assert.True(File.Exists(Path.Combine(sandbox.Output, "Report.html")));
                // No reporter ran, so the log holds only the start and finish lines.
                Assert.Equal(new[] { "Starting report.", "Finished report." }, Log(report));
            }
        }
    }
}
