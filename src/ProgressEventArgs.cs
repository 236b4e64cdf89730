/*
 * Immutable values for the Progress event: Current reporters finished out of Total, plus the
 * reporter's readable name.
 */
namespace Diagnostics
{
    public class ProgressEventArgs
    {
        public ProgressEventArgs( int current, int total, string message )
        {
            Current = current;
            Total   = total;
            Message = message;
        }

        public int Current { get; }
        public int Total   { get; }
        public string Message { get; }
    }
}
