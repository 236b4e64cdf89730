using System;

namespace IXDEFEN.Core
{
    /// <summary>
    /// IDisposable base: Dispose( ) hands on to the Dispose( bool ) that derived classes override.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        public void Dispose( )
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
        }
    }
}
