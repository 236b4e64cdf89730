/*
 * Lists the certificates in the local machine's AuthRoot and TrustedPublisher stores, first as one
 * name list per store, then as one property table per certificate. Every builder is collected
 * while its store is open and built only after all stores are closed, so all list tables come out
 * before any details table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Diagnostics.Attributes;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [NavSep]
    [System.ComponentModel.DisplayName("Certificates")]
    class CertificatesReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var storeNames = new List<StoreName>
            {
                StoreName.AuthRoot,
                StoreName.TrustedPublisher
            };

            ReportCertificates(context, storeNames);
        }

        private static void ReportCertificates(ReporterContext context, List<StoreName> storeNames)
        {
            var tables = new List<TableBuilder<IEntityTableModel>>();
            var detailsTables = new List<TableBuilder<IPropertyModel>>();
            foreach (var store in storeNames)
            {
                var x509Store = new X509Store(store, StoreLocation.LocalMachine);
                x509Store.Open(OpenFlags.ReadOnly);
                // The store is closed in finally, even when reading its certificates throws.
                try
                {
                    // Certificates are sorted by friendly name, and both the list and the details
                    // tables follow this order.
                    var certificates = x509Store.Certificates.Cast<X509Certificate2>().ToList().OrderBy(cert => cert.FriendlyName);

                    var certsTable = context.CreateListTableBuilder()
                        .SetCaption(store.ToString());

                    foreach (var cert in certificates)
                    {
                        certsTable.AddRow(cert.FriendlyName);
                    }

                    // An empty store still contributes a captioned list table with no rows, but no
                    // details tables.
                    tables.Add(certsTable);

                    foreach (var cert in certificates)
                    {
                        var detailsTable = context.CreatePropertyTableBuilder()
                            .AddRow("Name", cert.FriendlyName)
                            .AddRow("Subject", cert.Subject)
                            .AddRow("Issuer", cert.Issuer)
                            .AddRow("Serial Number", cert.SerialNumber)
                            .AddRow("Not Before", cert.NotBefore)
                            .AddRow("Not After", cert.NotAfter)
                            .AddRow("Thumbprint", cert.Thumbprint);

                        // Only the first certificate's details table carries the store caption,
                        // for example "AuthRoot Details", so each store's details read as one
                        // captioned group.
                        if (cert == certificates.First())
                        {
                            detailsTable.SetCaption($"{store} Details");
                        }

                        detailsTables.Add(detailsTable);
                    }
                }
                finally
                {
                    x509Store.Close();
                }
            }

            foreach (var table in tables)
            {
                table.Build();
            }

            foreach (var table in detailsTables)
            {
                table.Build();
            }
        }
    }
}
