using System;
using System.IO;
using System.Threading;
using HtmlAgilityPack;

namespace Diagnostics
{
    /// <summary>
    /// Diagnostics.exe [output folder]: runs every reporter and saves Report.html in the output
    /// folder, which defaults to "Diagnostics" in the current directory. Ctrl+C stops the run
    /// after the current reporter, and the report is still saved.
    /// </summary>
    static class Program
    {
        static void Main( string[] args )
        {
            string outputPath = args.Length > 0 ? args[0] : Path.Combine( Environment.CurrentDirectory, "Diagnostics" );

            var document = new HtmlDocument( );
            using( var template = typeof( Program ).Assembly.GetManifestResourceStream( "Diagnostics.Resources.Report.html" ) )
            {
                document.Load( template );
            }

            var tokenSource = new CancellationTokenSource( );
            Console.CancelKeyPress += ( sender, e ) =>
            {
                e.Cancel = true;
                tokenSource.Cancel( );
            };

            using( var reportWriter = new ReportWriter( document ) )
            using( var host = new Host( reportWriter, outputPath ) )
            {
                try
                {
                    host.RunAsync( ( name, progress ) => Console.WriteLine( $"{progress,4:P0} {name}" ), tokenSource );
                }
                catch( OperationCanceledException )
                {
                    Console.WriteLine( "Cancelled." );
                }

                string reportPath = Path.Combine( outputPath, "Report.html" );
                reportWriter.SaveAs( reportPath );
                Console.WriteLine( $"Report saved to {reportPath}" );
            }
        }
    }
}
