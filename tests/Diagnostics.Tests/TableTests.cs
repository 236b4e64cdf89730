/*
 * Exercises the table builders and reporters against their HTML output. Sandbox supplies the
 * writer and output, Save returns the rendered document, and the statically imported Tables and
 * Rows helpers select a reporter's tables and read their cells. The tests cover list tables, the
 * certificate reporter reading a real machine store, entity tables whose dates follow the culture
 * current when each model was created, and the shape checks of untyped builders.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Diagnostics.Models;
using Diagnostics.Reporters;
using HtmlAgilityPack;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    public class TableTests
    {
        // A self-signed certificate: CN=Diagnostics Test Root, serial 1234ABCD.
        const string TestCertificate =
            "MIICDDCCAXWgAwIBAgIEEjSrzTANBgkqhkiG9w0BAQsFADAgMR4wHAYDVQQDDBVEaWFnbm9zdGljcyBUZXN0IFJvb3QwHhcNMjYxMjE0MDg1NzI1WhcNMzYx" +
            "MjExMDg1NzI1WjAgMR4wHAYDVQQDDBVEaWFnbm9zdGljcyBUZXN0IFJvb3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBALRnXRG9d0Cj9sd0PYZmSkAH" +
            "Oa0rvlJfzqwF/wFdkAtx0Xfx0uQT+o9CofyDaXlSvbNu4ehzkba0eQ496gduBxUstwyweK6gGF6+Guqf6Tm92ljdAyojmwfJRLPh/HL0HSsiqGlPtM0DFYeI" +
            "g89D/iQDsDbKLRFKYp54j+EJcKFtAgMBAAGjUzBRMB0GA1UdDgQWBBSssdmev8LkaL5TO1YprMSyA3jEODAfBgNVHSMEGDAWgBSssdmev8LkaL5TO1YprMSy" +
            "A3jEODAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAKjrAalUyuk81CUmVkw/bkpPeEY/cWLXo9tOYOC/OSYw+VRfZeOOsDL/X0TlDUFuhqP+" +
            "w4yPEG0H1O29kIzGx5iIZSrXCJW5Tjh9LaQ4F1BTNzIfiEgIA3LD2CNIytqAVSGeAxZvs3xY0/G5FEZ0RZuT7H1gi+LCvqLc0WZK3Nmt";

        [Fact]
        public void ListTableRendersACellPerRow()
        {
            using (var sandbox = new Sandbox())
            {
                new ReporterContext(sandbox.Writer, typeof(CertificatesReporter), sandbox.Output)
                    .CreateListTableBuilder().AddRow("first").AddRow("second").Build();

                // The context is labelled with CertificatesReporter, so the table is found under
                // that name; Single also asserts that exactly one table was produced.
                Assert.Equal(new[] { new[] { "first" }, new[] { "second" } }, Rows(Tables(sandbox.Save(), "CertificatesReporter").Single()));
            }
        }
        [Fact]
        public void CertificatesOfTheStoreAreListedAndDetailed()
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(TestCertificate));
            // The test writes to the local machine AuthRoot store, so it needs rights to change
            // that store; the finally block removes the certificate even when an assertion fails.
            var store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                using (var sandbox = new Sandbox())
                {
                    sandbox.Run(new CertificatesReporter());
                    var tables = Tables(sandbox.Save(), "CertificatesReporter");

                    Assert.Contains(new[] { certificate.FriendlyName }, Rows(tables.Single(table => Caption(table) == "AuthRoot")));
                    // Detail rows are checked by position, so these indexes follow the row order
                    // the reporter writes; rows 0, 4 and 5 are not checked.
                    var details = Rows(tables.Single(table => Caption(table) == "AuthRoot Details"));
                    Assert.Equal(new[] { "Subject", "CN=Diagnostics Test Root" }, details[1]);
                    Assert.Equal(new[] { "Issuer", "CN=Diagnostics Test Root" }, details[2]);
                    Assert.Equal(new[] { "Serial Number", "1234ABCD" }, details[3]);
                    Assert.Equal(new[] { "Thumbprint", certificate.Thumbprint }, details[6]);
                }
            }
            finally
            {
                store.Remove(certificate);
                store.Close();
            }
        }

        [Fact]
        public void EntityTableHeadersAndDates()
        {
            // Culture is per-thread state that later tests on this thread would see, so it is
            // saved here and restored in finally.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                var otherForm = new EventLogModel("Warning", new DateTime(2024, 3, 7, 14, 5, 9), "SoftRAID", 2, "slow");
                // Changing culture between the two constructions shows that the date text is fixed
                // when a model is created: the invariant model keeps 03/07/2024 14:05:09 and the
                // en-US model gets 03/07/24 02:05 PM, though both are rendered later under en-US.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                var usForm = new EventLogModel("Error", new DateTime(2024, 3, 7, 14, 5, 9), "MDHFS", 1, "failed");

                var document = new HtmlDocument();
                // usForm is passed first, so it becomes row 0 and the invariant model becomes row
                // 1.
                new TableBuilder<IEntityTableModel>(document.DocumentNode, new IEntityTableModel[] { usForm, otherForm }).Build();

                var table = document.DocumentNode.SelectSingleNode("table");
                // No headers are passed in, so the builder takes them from the models.
                Assert.Equal(new[] { "Level", "Date and Time", "Source", "Event ID", "Message" }, table.SelectNodes("thead/tr/th").Select(th => th.InnerText));
                Assert.Equal(new[] { "Error", "03/07/24 02:05 PM", "MDHFS", "1", "failed" }, Rows(table)[0]);
                Assert.Equal("03/07/2024 14:05:09", Rows(table)[1][1]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UntypedTablesCheckTheirShape()
        {
            var document = new HtmlDocument();
            var node = document.DocumentNode;
            // Returns the exception message, so each check pins the exact wording as well as the
            // ArgumentException type.
            string Refused(Action build) => Assert.Throws<ArgumentException>(build).Message;

            Assert.Equal("Entity list tables must specify column headers.", Refused(() => new xTableBuilder(node, TableType.EntityList, new string[0])));
            Assert.Equal("Property tables can't specify column headers.", Refused(() => new xTableBuilder(node, TableType.EntityProperties, new[] { "Name" })));
            // Construction succeeds here; AddRow refuses the row because its two values don't
            // match the single header.
            Assert.Equal("Row has incorrect number of values: 1 header defined, 2 values provided.",
                         Refused(() => new xTableBuilder(node, TableType.EntityList, new[] { "Name" }).AddRow("a", "b")));
            Assert.Equal("Property tables must have exactly two values per row: the property name and the property value.",
                         Refused(() => new xTableBuilder(node, TableType.EntityProperties, null).AddRow("a")));
            Assert.Equal("Simple list tables must have exactly one value per row.", Refused(() => new xTableBuilder(node, TableType.List).AddRow("a", "b")));

            new xTableBuilder(node, new IEntityTableModel[] { new InstalledProgramModel("Alpha", "1.0", "All users"), new InstalledProgramModel("Beta", "2.0", "Current user") }).Build();
            var table = node.SelectSingleNode("table");
            Assert.Equal(new[] { "Name", "Version", "User" }, table.SelectNodes("thead/tr/th").Select(th => th.InnerText));
            Assert.Equal(new[] { new[] { "Alpha", "1.0", "All users" }, new[] { "Beta", "2.0", "Current user" } }, Rows(table));

            // Entity rows given as values: without headers, and after a first typed row.
            new xTableBuilder(node, TableType.EntityList).AddRow("Gamma", "3.0").Build();
            // The typed builder accepts a row given as plain values after a model row, as long as
            // it has three values for the three model headers.
            new TableBuilder<IEntityTableModel>(node, new IEntityTableModel[] { new InstalledProgramModel("Alpha", "1.0", "All users") }).AddRow("Beta", "2.0", "Current user").Build();
            // Index 1 holds the Gamma table, so none of the refused builders left a table element
            // in the node, and the later tables follow in build order.
            var tables = node.SelectNodes("table");
            Assert.Equal(new[] { new[] { "Gamma", "3.0" } }, Rows(tables[1]));
            Assert.Equal(new[] { new[] { "Alpha", "1.0", "All users" }, new[] { "Beta", "2.0", "Current user" } }, Rows(tables[2]));
        }
    }
}
