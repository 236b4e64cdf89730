namespace IXDEFEN.Helpers
{
    public static class ByteSize
    {
        static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        /// <summary>
        /// "N bytes" below 1024, else KB, MB, GB or TB at base 1024 with at most two decimals,
        /// e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string ToString( long size )
        {
            if( size < 1024 )
            {
                return $"{size} bytes";
            }

            double value = size;
            int    unit  = -1;
            while( value >= 1024 && unit < Units.Length - 1 )
            {
                value /= 1024;
                unit++;
            }

            return $"{value:0.##} {Units[unit]}";
        }
    }
}
