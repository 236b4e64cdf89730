/*
 * Copies every APFS volume superblock of one container, on a raw disk or image, into its own file.
 * Main reads the container superblock and rereads it at the block size it declares. It then walks
 * the volume slots, resolves each nonzero volume id to a block with Lookup, and writes the block
 * out if it has the APSB magic. Every read goes through ReadBlock, which works from the shared
 * static stream, offset and block size.
 */
using System;
using System.IO;
using System.Text;
using IXDEFEN.NativeIO;

namespace ApfsCaptureVolumeHeadersInContainer
{
    /// <summary>
    /// ApfsCaptureVolumeHeadersInContainer "disk path" containerByteOffset "output folder":
    /// finds each volume of the APFS container at the offset through the container's object map
    /// and writes its volume superblock to "APFS volume n header.bin" in the output folder.
    /// </summary>
    static class Program
    {
        const ushort BTNODE_ROOT = 0x1;
        const int    BTREE_INFO_SIZE = 40;
        const int    NODE_DATA = 56;
        const int    MIN_BLOCK_SIZE = 4096;

        /// <summary>
        /// Shared by Main and ReadBlock, so _disk and _blockSize must be set before the blocks they
        /// affect are read; _blockSize starts at the minimum to size the first superblock read.
        /// </summary>
        static Stream _disk;
        static long   _containerOffset;
        static int    _blockSize = MIN_BLOCK_SIZE;

        static int Main( string[] args )
        {
            if( args.Length != 3 )
            {
                Console.Error.WriteLine( "Usage: ApfsCaptureVolumeHeadersInContainer \"disk path\" containerByteOffset \"output folder\"" );
                return 2;
            }

            _containerOffset = long.Parse( args[1] );
            int exitCode = 0;

            using( var file = NativeFile.OpenDevice( args[0], NativeFile.DeviceAccessFlags.GenericRead ) )
            using( _disk = new FileStream( file.Handle, FileAccess.Read ) )
            {
                byte[] superblock = ReadBlock( 0 );
                if( !HasMagic( superblock, "NXSB" ) )
                {
                    Console.Error.WriteLine( "No APFS container superblock at offset {0}.", _containerOffset );
                    return 1;
                }

                // Offset 36 holds the block size; the superblock is read again at that size so
                // later offsets into it stay inside the buffer, e.g. 16384 bytes instead of the
                // first 4096.
                _blockSize = (int) BitConverter.ToUInt32( superblock, 36 );
                superblock = ReadBlock( 0 );

                // Offset 160 holds the object map's block number, and offset 48 of that block the
                // root block of its B-tree.
                ulong omapTree = BitConverter.ToUInt64( ReadBlock( BitConverter.ToUInt64( superblock, 160 ) ), 48 );
                uint  maxFileSystems = BitConverter.ToUInt32( superblock, 180 );

                // Stops at the slot count or where the next slot would leave the block: at 4096
                // bytes, 184 + 8 × 489 = 4096, so n runs to 488 at most.
                for( int n = 0; n < maxFileSystems && 184 + 8 * ( n + 1 ) <= _blockSize; n++ )
                {
                    ulong volumeOid = BitConverter.ToUInt64( superblock, 184 + 8 * n );
                    // A zero id is an empty slot; n still counts it, so file numbers follow slot
                    // positions and can skip.
                    if( volumeOid == 0 )
                    {
                        continue;
                    }

                    var entry = Lookup( omapTree, volumeOid );
                    if( entry == null )
                    {
                        Console.Error.WriteLine( "Volume {0}: object {1} is not in the object map.", n, volumeOid );
                        // A failed volume sets exit code 1, but the loop goes on with the next
                        // slot.
                        exitCode = 1;
                        continue;
                    }

                    byte[] volume = ReadBlock( entry.Value.Address );
                    if( !HasMagic( volume, "APSB" ) )
                    {
                        Console.Error.WriteLine( "Volume {0}: no volume superblock at block {1}.", n, entry.Value.Address );
                        exitCode = 1;
                        continue;
                    }

                    // Writes the whole block; the output folder is not created here, so a missing
                    // one throws.
                    File.WriteAllBytes( Path.Combine( args[2], $"APFS volume {n} header.bin" ), volume );
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Looks oid up in the object map's B-tree of fixed-size entries, whose keys are (oid,
        /// xid) and whose leaf values are (flags, size, physical address); the entry with the
        /// greatest xid wins. Inner nodes hold their children's block numbers as values.
        /// </summary>
        static (ulong Xid, ulong Address)? Lookup( ulong nodeBlock, ulong oid )
        {
            byte[] node = ReadBlock( nodeBlock );

            ushort flags       = BitConverter.ToUInt16( node, 32 );
            ushort level       = BitConverter.ToUInt16( node, 34 );
            uint   keyCount    = BitConverter.ToUInt32( node, 36 );
            // The table lies at its recorded offset after the 56-byte node header, and the keys
            // start right after the table space's recorded length.
            int    tableStart  = NODE_DATA + BitConverter.ToUInt16( node, 40 );
            int    keyStart    = tableStart + BitConverter.ToUInt16( node, 42 );
            // Value offsets count back from the end of the value area; in a 4096-byte root node
            // that ends at 4056, so offset 16 means byte 4040.
            int    valueEnd    = node.Length - ( ( flags & BTNODE_ROOT ) != 0 ? BTREE_INFO_SIZE : 0 );

            (ulong Xid, ulong Address)? best = null;
            for( int i = 0; i < keyCount; i++ )
            {
                int   key      = keyStart + BitConverter.ToUInt16( node, tableStart + 4 * i );
                int   value    = valueEnd - BitConverter.ToUInt16( node, tableStart + 4 * i + 2 );
                ulong keyOid   = BitConverter.ToUInt64( node, key );
                ulong keyXid   = BitConverter.ToUInt64( node, key + 8 );

                (ulong Xid, ulong Address)? found = null;
                // A leaf value starts with a 4-byte flags field and a 4-byte size, so the address
                // is at value + 8.
                if( level == 0 )
                {
                    if( keyOid == oid )
                    {
                        found = (keyXid, BitConverter.ToUInt64( node, value + 8 ));
                    }
                }
                else if( keyOid <= oid && ( i + 1 == keyCount || NextKeyOid( node, keyStart, tableStart, i + 1 ) >= oid ) )
                {
                    // A child covers the keys from its own up to the next child's, so entries
                    // of one oid may sit in two neighbouring children.
                    found = Lookup( BitConverter.ToUInt64( node, value ), oid );
                }

                // Keeps the largest xid over matching leaf entries and every child searched; null
                // comes back when nothing matches.
                if( found != null && ( best == null || found.Value.Xid > best.Value.Xid ) )
                {
                    best = found;
                }
            }

            return best;
        }

        static ulong NextKeyOid( byte[] node, int keyStart, int tableStart, int index )
            => BitConverter.ToUInt64( node, keyStart + BitConverter.ToUInt16( node, tableStart + 4 * index ) );

        static bool HasMagic( byte[] block, string magic ) => Encoding.ASCII.GetString( block, 32, 4 ) == magic;

        static byte[] ReadBlock( ulong block )
        {
            var buffer = new byte[_blockSize];
            _disk.Position = _containerOffset + (long) block * _blockSize;

            int read = 0;
            // Read may return fewer bytes than asked, so it loops; a disk that ends early throws
            // EndOfStreamException, which Main does not catch.
            while( read < buffer.Length )
            {
                int count = _disk.Read( buffer, read, buffer.Length - read );
                if( count == 0 )
                {
                    throw new EndOfStreamException( $"Block {block} lies past the end of the disk." );
                }

                read += count;
            }

            return buffer;
        }
    }
}
