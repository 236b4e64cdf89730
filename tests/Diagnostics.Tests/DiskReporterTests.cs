/*
 * Tests DiskReporter against a 64 KiB disk image written into the sandbox. Fake WMI instances
 * describe the image to the reporter as one drive, one partition and one NTFS volume. WriteDisk
 * lays out a protective MBR and a GPT with a single 32-sector partition at sector 40. The tests
 * then run the reporter and check the layout text files and raw dumps under Disks/Disk0, plus the
 * tables and log of the saved report. The second test puts a small APFS container in that
 * partition so the walk to its first volume superblock can be checked byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Diagnostics.Reporters;
using Xunit;
using static Diagnostics.Tests.Sandbox;

namespace Diagnostics.Tests
{
    public class DiskReporterTests
    {
        const int Sector = 512;
        const int FirstLba = 40;
        static readonly Guid BasicData = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        static readonly Guid ApfsContainer = new Guid("7C3457EF-0000-11AA-AA11-00306543ECAC");

        /// <summary>
        /// A 64 KiB disk: a protective MBR, a GPT header at LBA 1 and at LBA 2 one entry for a
        /// partition of 32 sectors at LBA 40, with the given content there.
        /// </summary>
        static string WriteDisk(Sandbox sandbox, Guid type, byte[] content)
        {
            // 128 sectors of 512 bytes give 65536 bytes, the size the Win32_DiskDrive instance
            // reports and the "64 KB" the disk row expects.
            var image = new byte[128 * Sector];
            // The first MBR partition entry starts at byte 446: type byte 0xEE at +4, first sector
            // 1 at +8 and sector count 127 at +12, covering every sector after the MBR.
            image[446 + 4] = 0xEE;
            Put(image, 446 + 8, 1u);
            Put(image, 446 + 12, 127u);
            // Bytes 510 and 511 hold the MBR boot signature 0x55 0xAA.
            image[510] = 0x55;
            image[511] = 0xAA;

            // GPT header in LBA 1: signature, header size 92, its own LBA 1, usable LBAs 34 to 93,
            // entry array at LBA 2, and 128 entries of 128 bytes each.
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(image, Sector);
            Put(image, Sector + 12, 92u);
            Put(image, Sector + 24, 1ul);
            Put(image, Sector + 40, 34ul);
            Put(image, Sector + 48, 93ul);
            Put(image, Sector + 72, 2ul);
            Put(image, Sector + 80, 128u);
            Put(image, Sector + 84, 128u);

            // The single entry holds the type GUID, a fresh unique GUID, first LBA 40 and
            // inclusive last LBA 71 (32 sectors, 16384 bytes), and the UTF-16 name at +56.
            int entry = 2 * Sector;
            type.ToByteArray().CopyTo(image, entry);
            Guid.NewGuid().ToByteArray().CopyTo(image, entry + 16);
            Put(image, entry + 32, (ulong)FirstLba);
            Put(image, entry + 40, FirstLba + 31ul);
            Encoding.Unicode.GetBytes("Data").CopyTo(image, entry + 56);
            // Content lands at byte 40 * 512 = 20480, which is 0x5000 or 20 KB, the offset the GPT
            // layout text is expected to show.
            content.CopyTo(image, FirstLba * Sector);

            // The image's path goes in as the drive's DeviceID, and the partition and volume sizes
            // of 16384 match the 32-sector GPT entry.
            var path = Path.Combine(sandbox.Root, "disk0.img");
            File.WriteAllBytes(path, image);
            sandbox.Wmi(
                Instance("Win32_DiskDrive", "Index:UInt32=0", "DeviceID:String=" + path, "Size:UInt64=65536", "Model:String=Test Disk",
                         "Status:String=OK", "Caption:String=Test Disk", "BytesPerSector:UInt32=512", "Capabilities:UInt16[]=3,4,10"),
                Instance("Win32_DiskPartition", "Index:UInt32=0", "DiskIndex:UInt32=0", "DeviceID:String=Disk #0, Partition #0",
                         "Caption:String=Disk #0, Partition #0", "Size:UInt64=16384"),
                Instance("Win32_LogicalDisk", "DeviceID:String=E:", "Name:String=E:", "FileSystem:String=NTFS", "VolumeName:String=Data", "Size:UInt64=16384"),
                Instance("Win32_LogicalDiskToPartition", "Antecedent:String=Win32_DiskPartition.DeviceID=\"Disk #0, Partition #0\"",
                         "Dependent:String=Win32_LogicalDisk.DeviceID=\"E:\""));
            return path;
        }

        /// <summary>
        /// BitConverter writes in the machine's byte order, and these fields are laid out
        /// little-endian.
        /// </summary>
        static void Put(byte[] buffer, int offset, uint value) => BitConverter.GetBytes(value).CopyTo(buffer, offset);

        static void Put(byte[] buffer, int offset, ulong value) => BitConverter.GetBytes(value).CopyTo(buffer, offset);

        [Fact]
        public void DiskImageGivesLayoutsRawDumpAndTables()
        {
            using (var sandbox = new Sandbox())
            {
                // Empty content leaves the partition all zero, so only the partition tables carry
                // data here.
                WriteDisk(sandbox, BasicData, new byte[0]);

                sandbox.Run(new DiskReporter());
                var report = sandbox.Save();

                var folder = Path.Combine(sandbox.Output, "Disks", "Disk0");
                Assert.Equal(16384, new FileInfo(Path.Combine(folder, "Raw disk-real.bin")).Length);
                Assert.Contains("Type: 0xEE (GPT Protective MBR)", File.ReadAllText(Path.Combine(folder, "Layout-MBR.txt")));
                var gpt = File.ReadAllText(Path.Combine(folder, "Layout-GPT.txt"));
                Assert.Contains("(Windows Basic data partition)", gpt);
                Assert.Contains("Offset: 0x5000 (20 KB)", gpt);
                Assert.Contains("Name: Data", gpt);

                var rows = Rows(Tables(report, "DiskReporter")[0]);
                // Only the first five cells of the disk row are compared, and the fifth is
                // expected empty.
                Assert.Equal(new[] { "Disk 0", "64 KB", "Test Disk", "OK", "" }, rows[0].Take(5));
                // The partition's third cell is the type name in parentheses after a leading
                // space.
                Assert.Equal(new[] { "Partition 0", "16 KB", " (Windows Basic data partition)" }, rows[1]);
                Assert.Equal(new[] { "Volume", "16 KB", "E: (NTFS, \"Data\")" }, rows[2]);
                Assert.Equal(new[] { "Disks", "Disk 0, 64 KB, Test Disk, Status: OK" }, Rows(Tables(report, "summary")[0])[0]);
                // The drive's UInt16 array Capabilities appears joined with ", " in the table
                // captioned with the drive's Caption.
                Assert.Contains(new[] { "Capabilities", "3, 4, 10" }, Rows(Tables(report, "DiskReporter").Single(table => Caption(table) == "Test Disk")));
                // The test expects an error line about WriteCache in the log alongside the full
                // results checked above.
                Assert.Contains(Log(report), line => line.StartsWith("Error WriteCache: "));
            }
        }

        [Fact]
        public void ApfsContainerGetsItsVolumeHeaderCaptured()
        {
            using (var sandbox = new Sandbox())
            {
                const int block = 4096;
                // Four 4096-byte blocks, 16384 bytes, fill the 32-sector partition exactly.
                var container = new byte[4 * block];
                // Block 0: container superblock; 1: object map; 2: its B-tree root leaf with one
                // fixed-size entry, volume oid 1026 at xid 5 -> block 3; 3: the volume superblock.
                Encoding.ASCII.GetBytes("NXSB").CopyTo(container, 32);
                // Block size goes at offset 36 after the magic, the object map's oid 1 at 160, a
                // maximum volume count of 100 at 180 and the first volume oid 1026 at 184.
                Put(container, 36, (uint)block);
                Put(container, 160, 1ul);
                Put(container, 180, 100u);
                Put(container, 184, 1026ul);
                // In block 1, the object map's tree oid at offset 48 points to block 2.
                Put(container, block + 48, 2ul);
                int node = 2 * block;
                // Node flags 7 mark the node as root, leaf and fixed-size with one key; the table
                // of contents is 4 bytes, one entry whose value offset at +58 is 16.
                container[node + 32] = 7;
                Put(container, node + 36, 1u);
                container[node + 42] = 4;
                container[node + 58] = 16;
                // The key sits right after the table of contents, at node offset 60: oid 1026 and
                // xid 5.
                Put(container, node + 60, 1026ul);
                Put(container, node + 68, 5ul);
                // Values count back from the node end before the 40-byte root footer: 4096 - 40 -
                // 16 = 4040 starts the value, and its physical address at +8 is block 3.
                Put(container, node + block - 40 - 16 + 8, 3ul);
                // Volume superblock magic goes at offset 32 and the volume name at offset 704.
                Encoding.ASCII.GetBytes("APSB").CopyTo(container, 3 * block + 32);
                Encoding.UTF8.GetBytes("Macintosh HD").CopyTo(container, 3 * block + 704);

                WriteDisk(sandbox, ApfsContainer, container);
                sandbox.Run(new DiskReporter());

                var folder = Path.Combine(sandbox.Output, "Disks", "Disk0");
                Assert.Contains("(APFS container partition)", File.ReadAllText(Path.Combine(folder, "Layout-GPT.txt")));
                // The captured header must equal block 3 exactly: Skip(3 * block) leaves its 4096
                // bytes.
                Assert.Equal(container.Skip(3 * block), File.ReadAllBytes(Path.Combine(folder, "APFS volume 0 header.bin")));
            }
        }
    }
}
