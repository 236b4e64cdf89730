using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXDEFEN.NativeIO
{
    /// <summary>
    /// A device or file opened for raw access. On Windows it goes through kernel32 CreateFile and
    /// DeviceIoControl; elsewhere the path is opened as a plain file for reading, so that a disk
    /// image stands in for the device, and device control is not supported.
    /// </summary>
    public class NativeFile : IDisposable
    {
        [Flags]
        public enum DeviceAccessFlags : uint
        {
            Read         = 0x1,
            Write        = 0x2,
            GenericWrite = 0x40000000,
            GenericRead  = 0x80000000
        }

        const uint FILE_SHARE_READ  = 0x1;
        const uint FILE_SHARE_WRITE = 0x2;
        const uint OPEN_EXISTING    = 3;

        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // Off Windows the stream owns the handle and is kept so that it is not finalized early.
        readonly FileStream _stream;

        NativeFile( SafeFileHandle handle, FileStream stream )
        {
            Handle  = handle;
            _stream = stream;
        }

        public SafeFileHandle Handle { get; }

        public static NativeFile OpenDevice( string path, DeviceAccessFlags access )
        {
            if( !IsWindows )
            {
                var stream = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
                return new NativeFile( stream.SafeFileHandle, stream );
            }

            var handle = CreateFile( path, (uint) access, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero );
            if( handle.IsInvalid )
            {
                throw new Win32Exception( Marshal.GetLastWin32Error( ) );
            }

            return new NativeFile( handle, null );
        }

        /// <summary>
        /// Null where the device can't be opened.
        /// </summary>
        public static NativeFile TryOpenDevice( string path, DeviceAccessFlags access )
        {
            try
            {
                return OpenDevice( path, access );
            }
            catch( Exception )
            {
                return null;
            }
        }

        public T DeviceIoControl<T>( int ioControlCode ) where T : struct
        {
            if( !IsWindows )
            {
                throw new PlatformNotSupportedException( "DeviceIoControl needs Windows." );
            }

            int    size   = Marshal.SizeOf( typeof( T ) );
            IntPtr buffer = Marshal.AllocHGlobal( size );
            try
            {
                if( !DeviceIoControl( Handle, ioControlCode, IntPtr.Zero, 0, buffer, size, out _, IntPtr.Zero ) )
                {
                    throw new Win32Exception( Marshal.GetLastWin32Error( ) );
                }

                return (T) Marshal.PtrToStructure( buffer, typeof( T ) );
            }
            finally
            {
                Marshal.FreeHGlobal( buffer );
            }
        }

        public void Dispose( )
        {
            Handle.Dispose( );
            _stream?.Dispose( );
        }

        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        static extern SafeFileHandle CreateFile( string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
                                                 uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile );

        [DllImport( "kernel32.dll", SetLastError = true )]
        static extern bool DeviceIoControl( SafeFileHandle device, int ioControlCode, IntPtr inBuffer, int inBufferSize,
                                            IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped );
    }
}
