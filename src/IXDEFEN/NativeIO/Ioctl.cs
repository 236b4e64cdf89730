using System;

namespace IXDEFEN.NativeIO
{
    public enum FILE_DEVICE
    {
        DISK         = 0x07,
        MASS_STORAGE = 0x2d
    }

    public enum METHOD
    {
        BUFFERED = 0
    }

    [Flags]
    public enum FILE
    {
        ANY_ACCESS   = 0,
        READ_ACCESS  = 1,
        WRITE_ACCESS = 2
    }

    public static class Ioctl
    {
        /// <summary>
        /// Packs a device I/O control code as the Windows CTL_CODE macro does.
        /// </summary>
        public static int CTL_CODE( FILE_DEVICE deviceType, int function, METHOD method, FILE access )
            => ( (int) deviceType << 16 ) | ( (int) access << 14 ) | ( function << 2 ) | (int) method;
    }
}
