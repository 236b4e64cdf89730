/*
 * Makes a using-block last at least a given time: the stopwatch starts in the constructor, and
 * Dispose(bool) sleeps the current thread for whatever part of the minimum remains.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IXDEFEN.Core;

namespace Diagnostics
{
    class EnsureDuration : Disposable
    {
        readonly Stopwatch _stopwatch;
        readonly TimeSpan  _minimumDuration;

        public EnsureDuration( TimeSpan minimumDuration )
        {
            _minimumDuration = minimumDuration;
            _stopwatch       = new Stopwatch( );
            _stopwatch.Start( );
        }

        protected override void Dispose( bool disposing )
        {
            _stopwatch.Stop( );

            TimeSpan stopwatchElapsed = _stopwatch.Elapsed;

            // A block already past the minimum adds no delay; 30 ms elapsed against a 73 ms
            // minimum sleeps 43 ms.
            if( stopwatchElapsed < _minimumDuration )
            {
                Thread.Sleep( _minimumDuration - stopwatchElapsed );
            }
        }
    }
}
