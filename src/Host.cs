/*
 * Runs each reporter in Providers.Reporters in array order against one shared ReportWriter and
 * output folder, giving each reporter a new ReporterContext. Progress goes out twice per reporter
 * through the event and once through the optional callback. An exception from a reporter is logged
 * and the loop moves on. A requested cancellation stops the loop before the next reporter, yet the
 * outer finally still writes the closing log entry and sends 1. Run and RunAsync both do the work
 * on the calling thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using IXDEFEN.Core;

namespace Diagnostics
{
    public class Host : Disposable
    {
        readonly ReportWriter _reportWriter;
        readonly string       _outputPath;

        public Host( ReportWriter reportWriter, string outputPath )
        {
            _reportWriter = reportWriter;
            _outputPath   = outputPath;
        }

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// With no callback and no token, progress reaches callers only through the Progress event
        /// and the loop cannot be cancelled.
        /// </summary>
        public void Run( ) => ReportRunner(null, null);
        public void RunAsync( Action<string, double> progressCallback, CancellationTokenSource tokenSource )
        {
            _reportWriter.Log( "Starting report." );
            ReportRunner( progressCallback, tokenSource );
        }

        void ReportRunner( Action<string, double> progressCallback, CancellationTokenSource tokenSource )
        {
            Directory.CreateDirectory( _outputPath );

            try
            {
                for( int i = 0; i < Providers.Reporters.Length; i++ )
                {
                    // Checked only between reporters, so a cancel waits for the running reporter;
                    // the OperationCanceledException then leaves the loop through the outer
                    // finally.
                    tokenSource?.Token.ThrowIfCancellationRequested();


                    IReporter reporter = Providers.Reporters[i];

                    var context = new ReporterContext( _reportWriter, reporter.GetType( ), _outputPath );

                    string className = reporter.GetType( ).Name;
                    context.Log( $"Starting {className}." );
                    // This lookup skips inherited attributes, while DisplayNameHelper includes
                    // them, so the event name and the callback name can differ for a subclass.
                    var readableName = reporter.GetType( )
                                               .GetCustomAttributes( typeof( DisplayNameAttribute ), false )
                                               .OfType<DisplayNameAttribute>( )
                                               .FirstOrDefault( )?.DisplayName ?? className;

                    // Current is the number of reporters finished so far: with 28 reporters the
                    // third sends 2 of 28 here and 3 of 28 after it runs.
                    Progress?.Invoke( this, new ProgressEventArgs( i, Providers.Reporters.Length, readableName ) );

                    string name = DisplayNameHelper.GetDisplayName( reporter.GetType( ) );

                    // This is the fraction done before this reporter starts. With 28 reporters the
                    // last one reports 27/28 ≈ 0.964, and only the finally block sends 1.
                    double progress = (double) i / Providers.Reporters.Length;
                    progressCallback?.Invoke( name, progress );

                    try
                    {
                        // Each reporter step lasts at least 73 ms, even when it throws. For 28
                        // reporters that is at least about 2.04 s.
                        using( new EnsureDuration( TimeSpan.FromSeconds( 0.073 ) ) )
                        {
                            reporter.Report( context );
                        }
                    }
                    catch( Exception e )
                    {
                        // Anything the reporter already added to its section stays in the report.
                        context.Log( $"Error: {e.Message}" );
                    }
                    finally
                    {
                        context.Log( $"Finished {reporter.GetType( ).Name}." );
                    }

                    Progress?.Invoke( this, new ProgressEventArgs( i + 1, Providers.Reporters.Length, readableName ) );
                }
            }
            finally
            {
                _reportWriter.Log( "Finished report." );
                progressCallback?.Invoke( "Finished.", 1 );
            }
        }

        protected override void Dispose( bool disposing )
        {
        }
    }
}
