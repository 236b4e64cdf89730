/*
 * Builds the disk section of a diagnostics report on Windows from two sources: WMI, for drives,
 * their partitions and the volumes on them, and raw reads of each physical drive. For every drive,
 * in ascending WMI Index order, text summaries, entity rows and property tables are collected into
 * shared lists, and only after all drives are done are they handed to the ReporterContext
 * builders. The raw side reads each device read-only. It writes binary dumps of the disk start and
 * of each partition start, and it decodes whichever of the MBR, GPT and APM layouts it finds into
 * per-disk Layout text files. Each stage catches and logs its own failures, so one unreadable
 * drive, partition or layout does not stop the rest of the report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Diagnostics.Models;
using IXDEFEN.Helpers;
using IXDEFEN.NativeIO;

namespace Diagnostics.Reporters
{
    /// <summary>
    /// The DisplayName supplies the reporter's section name. Report is the single entry point, and
    /// every other member is a private helper reached from it.
    /// </summary>
    [DisplayName("Disks")]
    class DiskReporter : IReporter
    {
        /// <summary>
        /// Device control code for reading the disk cache settings, built by Ioctl.CTL_CODE from
        /// the disk device type, a function number, buffered transfer and read access.
        /// GetWriteCacheEnabled sends it and reads the reply as DISK_CACHE_INFORMATION.
        /// </summary>
        private static readonly int IOCTL_DISK_GET_CACHE_INFORMATION = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x0035, METHOD.BUFFERED, FILE.READ_ACCESS);

        private static readonly int IOCTL_DISK_SET_CACHE_INFORMATION = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x0036, METHOD.BUFFERED, FILE.READ_ACCESS | FILE.WRITE_ACCESS);

        private static readonly int IOCTL_DISK_GET_CACHE_SETTING = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x0038, METHOD.BUFFERED, FILE.READ_ACCESS);

        private static readonly int IOCTL_DISK_SET_CACHE_SETTING = Ioctl.CTL_CODE(FILE_DEVICE.DISK, 0x0039, METHOD.BUFFERED, FILE.READ_ACCESS | FILE.WRITE_ACCESS);

        /// <summary>
        /// Control code on the mass-storage device type with any-access rights. GetRemovalPolicy
        /// sends it and reads the reply as STORAGE_HOTPLUG_INFO.
        /// </summary>
        private static readonly int IOCTL_STORAGE_GET_HOTPLUG_INFO = Ioctl.CTL_CODE(FILE_DEVICE.MASS_STORAGE, 0x0305, METHOD.BUFFERED, FILE.ANY_ACCESS);

        private static readonly int IOCTL_STORAGE_SET_HOTPLUG_INFO = Ioctl.CTL_CODE(FILE_DEVICE.MASS_STORAGE, 0x0306, METHOD.BUFFERED, FILE.READ_ACCESS | FILE.WRITE_ACCESS);

        public void Report(ReporterContext context)
        {
            // Each row holds index, size, model and status. After the drive loop, the rows are
            // joined with commas into the context summary table.
            var summaryRows = new List<string[]>();
            // Entity rows are added in walk order: a disk, then its partitions, each followed by
            // its volumes. The resulting table therefore reads as a nested listing.
            var summaryList = new List<IEntityTableModel>();
            // Property tables are collected rather than built at once, so they are built only
            // after the entity table, in the same disk, partition, volume order.
            var detailsTables = new List<TableBuilder<IPropertyModel>>();

            // Everything this reporter writes goes under a "Disks" folder in the context output
            // path. Each disk gets its own "Disk<Index>" subfolder created later.
            var outputPath = System.IO.Path.Combine(context.OutputPath, "Disks");
            Directory.CreateDirectory(outputPath);
            // The searcher, the result collection and Summary.txt stay open for the whole drive
            // loop, because OutputDisk appends each drive's block to the same writer.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            using (var drives = searcher.Get())
            using (var summary = System.IO.File.CreateText(System.IO.Path.Combine(outputPath, "Summary.txt")))
                foreach (var drive in drives.Cast<ManagementObject>().OrderBy(obj => (uint) obj["Index"]).ToList())
                {
                    // Fills the WMI-based summaries for this drive first. A failure in the raw
                    // reads that follow cannot leave the drive out of the tables.
                    OutputDisk(context, drive, summary, summaryRows, summaryList, detailsTables);
                    // Raw device reads and layout decoding for the same drive. They write files
                    // only and add nothing to the summary lists.
                    OutputDiskContents(context, drive, outputPath);
                }

            foreach (var summaryRow in summaryRows)
            {
                // The first row is labelled "Disks" and later rows get an empty label, so the
                // drives appear as one labelled group. The check compares array references, and
                // each row is a fresh array, so only the first one matches.
                if (summaryRow == summaryRows.First())
                    context.SummaryTable.AddRow("Disks", string.Join(", ", summaryRow));
                else
                    context.SummaryTable.AddRow("", string.Join(", ", summaryRow));
            }

            // The entity table must be built before the property tables, because the section
            // output follows build order.
            context.CreateEntityTableBuilder(summaryList).Build();

            foreach (TableBuilder<IPropertyModel> table in detailsTables)
            {
                table.Build();
            }
        }

        private static void OutputDisk(ReporterContext context, ManagementObject disk, StreamWriter summary, List<string[]> summaryRows,
                                                                                                              List<IEntityTableModel> summaryList,
                                                                                                              List<TableBuilder<IPropertyModel>> detailsTables)
        {
            // WMI Index is the key that ties this drive to its Win32_DiskPartition rows in the
            // query below.
            var diskIndex = disk["Index"].ToString();
            // Size arrives as UInt64 and goes through its string form into long. A value above
            // long.MaxValue fails TryParse and is shown as 0 bytes, while the entity model below
            // still gets the raw property.
            var diskSize = ByteSize.ToString(long.TryParse(((UInt64)disk["Size"]).ToString(), out var diskSizeValue) ? diskSizeValue : 0);
            var diskModel = disk["Model"].ToString();
            var diskStatus = disk["Status"].ToString();
            // Each of these two calls opens the device again. On failure the removal policy holds
            // the exception message, and the write cache holds an empty string.
            var diskRemovalPolicy = GetRemovalPolicy(disk);
            var diskWriteCache = GetWriteCacheEnabled(context, disk);

            summaryRows.Add(new[] { $"Disk {diskIndex}", diskSize, diskModel, $"Status: {diskStatus}" });
            // The raw Size object is passed here, not the formatted text, so the entity table can
            // do its own formatting.
            summaryList.Add(new DiskEntityModel($"Disk {diskIndex}", disk["Size"], diskModel, diskStatus, diskWriteCache, diskRemovalPolicy));

            try
            {
                // The writes to Summary.txt are inside a catch that swallows errors, so a failed
                // write never stops the table data from being collected.
                summary.WriteLine("Disk {0}:", diskIndex);
                summary.WriteLine("\tName: {0}", diskModel);
                summary.WriteLine("\tSize: {0}", diskSize);
                summary.WriteLine("\tRemoval policy: {0}", diskRemovalPolicy);
                summary.WriteLine("\tWrite cache: {0}", diskWriteCache);
            }
            catch
            {
            }

            var diskDetail = OutputDetails(disk);
            // The WMI Caption becomes the title of this drive's property table.
            detailsTables.Add(context.CreatePropertyTableBuilder(diskDetail).SetCaption(disk["Caption"].ToString()));

            try
            {
                summary.WriteLine("\tPartitions:");

                // Lists the partitions WMI associates with this drive through the DiskIndex
                // filter.
                using (var partitionsSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition WHERE DiskIndex = " + diskIndex))
                using (var partitions = partitionsSearcher.Get())
                {
                    // The counter i advances only after a partition's block completes without
                    // throwing. After a failure, the next partition reuses the same value, and i
                    // is what GetPartitionType uses as the GPT entry index.
                    var i= 0;
                    foreach (var partition in partitions)
                    {
                        try
                        {
                            // Returns " (type name)" with a leading space for a GPT disk. For
                            // other layouts or errors it returns an empty string.
                            string partitionType = GetPartitionType(context, disk, i);

                            summaryList.Add(new PartitionEntityModel($"Partition {i}", partition["Size"], partitionType));

                            summary.WriteLine("\t\tPartition {0}:", partition.Properties["Index"].Value);
                            summary.WriteLine("\t\t\tType: {0}", partitionType);
                            // The Size property is unboxed as ulong before the cast to long. A
                            // different boxed type throws into the surrounding catch, which also
                            // skips the increment of i.
                            summary.WriteLine("\t\t\tSize: {0}", ByteSize.ToString((long)(ulong)partition.Properties["Size"].Value));

                            i++;
                        }
                        catch
                        {
                        }

                        // The property table is added even if the summary step above failed, so
                        // every partition WMI returns gets a table.
                        var partitionDetail = OutputDetails(partition);
                        detailsTables.Add(context.CreatePropertyTableBuilder(partitionDetail).SetCaption(partition["Caption"].ToString()));

                        try
                        {
                            // Follows the Win32_LogicalDiskToPartition association from this
                            // partition's DeviceID to the logical disks, which are the lettered
                            // volumes, stored on it. A partition with no volume yields no rows.
                            using (var logicalDiskSearcher = new ManagementObjectSearcher(string.Format("ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE AssocClass = Win32_LogicalDiskToPartition", partition.Properties["DeviceID"].Value)))
                                foreach (var logicalDisk in logicalDiskSearcher.Get().Cast<ManagementObject>())
                                {
                                    string summaryVolume = GetLogicalDiskSummary(logicalDisk);

                                    // Each volume is added right after its partition, so volumes
                                    // sit under their partition in the entity table.
                                    summaryList.Add(new VolumeEntityModel("Volume", logicalDisk["Size"], summaryVolume));

                                    summary.WriteLine("\t\t\tVolume: {0}", summaryVolume);

                                    var volumeDetail = OutputDetails(logicalDisk);

                                    detailsTables.Add(context.CreatePropertyTableBuilder(volumeDetail).SetCaption(logicalDisk["Name"].ToString()));
                                }
                        }
                        catch (Exception e)
                        {
                            // A failed volume lookup is logged and the loop goes on to the next
                            // partition.
                            context.Log("Error finding drive letters: " + e.Message);
                        }
                    }
                }
                // A blank line separates this drive's block in Summary.txt from the next drive.
                summary.WriteLine();
            }
            catch (Exception e)
            {
                // Reached if the partition query itself fails. The rest of this drive's partitions
                // are then missing, but other drives go on.
                context.Log("Error finding partitions: " + e.Message);
            }
        }

        /// <summary>
        /// Turns every non-null WMI property of any management object into a name and text pair for
        /// a property table. It is used alike for drives, partitions and volumes.
        /// </summary>
        private static List<PropertyModel> OutputDetails(ManagementBaseObject managementBaseObject)
        {
            var diskDetail = new List<PropertyModel>();

            foreach (var prop in managementBaseObject.Properties)
            {
                // Null values give null here and are left out entirely, so the table lists only
                // properties that have a value.
                string value = GetPropertyValue(prop.Value);

                if (value != null)
                {
                    // Byte counts are shown in human-readable form. A value that does not parse as
                    // long, such as one above long.MaxValue, is shown as 0.
                    if (prop.Name == "Size" || prop.Name == "FreeSpace")
                    {
                        var valueLong = (long.TryParse(value, out var number))? number : 0;

                        diskDetail.Add(new PropertyModel(prop.Name, ByteSize.ToString(valueLong)));
                    }
                    else if (int.TryParse(value, out int number))
                    {
                        // Other values that fit in an int get digit grouping; for example, 4096
                        // becomes "4,096" under a culture that uses commas. Larger numbers fail
                        // int.TryParse and are shown unchanged.
                        diskDetail.Add(new PropertyModel(prop.Name, number.ToString("N0")));
                    }
                    else
                    {
                        diskDetail.Add(new PropertyModel(prop.Name, value));
                    }
                }
            }

            return diskDetail;
        }

        /// <summary>
        /// Each of the three reads is guarded on its own, so a missing or non-string property
        /// leaves only that part null.
        /// </summary>
        private static string GetLogicalDiskSummary(ManagementObject logicalDisk)
        {
            string name = null;
            string type = null;
            string label = null;

            try
            {
                type = (string)logicalDisk.Properties["FileSystem"].Value;
            }
            catch
            {
            }

            try
            {
                name = (string)logicalDisk.Properties["Name"].Value;
            }
            catch
            {
            }

            try
            {
                label = (string)logicalDisk.Properties["VolumeName"].Value;
            }
            catch
            {
            }

            // For example, name "C:", file system "NTFS" and label "System" give: C: (NTFS,
            // "System"). A null label still prints as a pair of empty quotes.
            return string.Format("{0} ({1}, {2})", name, type, $"\"{label}\"");
        }

        /// <summary>
        /// Converts a WMI property value to text, or to null when the value itself is null.
        /// OutputDetails takes that null as "skip this property".
        /// </summary>
        private static string GetPropertyValue(object propertyData)
        {
            if (propertyData == null)
                return null;

            // Some properties are arrays
            var uint16Array = propertyData as ushort[];
            if (uint16Array != null)
                return string.Join(", ", uint16Array);

            var stringArray = propertyData as string[];
            if (stringArray != null)
                return string.Join(", ", stringArray);

            // Array types other than ushort[] and string[] fall through to ToString, which for
            // .NET arrays gives the type name rather than the elements.
            return propertyData.ToString();
        }

        /// <summary>
        /// Dumps the start of the raw device and tries the three partition layouts in turn on one
        /// shared stream. Each layout reader sets the stream Position itself before reading.
        /// </summary>
        private static void OutputDiskContents(ReporterContext context, ManagementObject disk, string outputPath)
        {
            var diskOutputFolder = System.IO.Path.Combine(outputPath, string.Format("Disk{0}", disk["Index"]));
            Directory.CreateDirectory(diskOutputFolder);

            // WMI DeviceID is the physical drive path, and NativeFile.OpenDevice opens it for
            // reading.
            var diskPath = (string)disk.Properties["DeviceID"].Value;

            try
            {
                using (var file = NativeFile.OpenDevice(diskPath, NativeFile.DeviceAccessFlags.GenericRead))
                using (var diskStream = new FileStream(file.Handle, FileAccess.Read))
                {
                    // Passing null totalSize and type "disk" with suffix "real" gives the file
                    // name "Raw disk-real.bin". At most 16 KiB is read from offset 0.
                    OutputRaw(context, diskStream, "disk", null, 0, null, null, diskOutputFolder, "real");

                    string diskIndex = disk["Index"].ToString();

                    try
                    {
                        context.Log("Processing MBR. (Disk " + diskIndex + ")");
                        // The MBR, GPT and APM attempts each have their own catch, so a throw in
                        // one layout reader still lets the other two run. Each reader writes a
                        // Layout file only when its signature matches.
                        OutputPartitions_MBR(context, diskStream, diskOutputFolder, (uint)disk.Properties["BytesPerSector"].Value);

                    }
                    catch (Exception e)
                    {
                        context.Log("Error processing MBR: " + e.Message);
                    }

                    try
                    {
                        context.Log("Processing GPT. (Disk " + diskIndex + ")");
                        OutputPartitions_GPT(context, diskStream, diskPath, diskOutputFolder, (uint)disk.Properties["BytesPerSector"].Value);
                    }
                    catch (Exception e)
                    {
                        context.Log("Error processing GPT: " + e.Message);
                    }

                    try
                    {
                        context.Log("Processing APM. (Disk " + diskIndex + ")");
                        OutputPartitions_APM(context, diskStream, diskOutputFolder, (uint)disk.Properties["BytesPerSector"].Value);
                    }
                    catch (Exception e)
                    {
                        context.Log("Error processing APM: " + e.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                context.Log("Error " + ex.Message);
            }
        }

        /// <summary>
        /// Reverses byte order for the big-endian fields of the APM layout; for example, 0x1234
        /// becomes 0x3412.
        /// </summary>
        static ushort SwapEndian16(ushort value) => (ushort)(((value & 0xFF00) >> 8) | ((value & 0x00FF) << 8));

        /// <summary>
        /// Same as SwapEndian16 for 32-bit values; for example, 0x11223344 becomes 0x44332211.
        /// </summary>
        static uint SwapEndian32(uint value) =>
            ((value & 0xFF000000) >> 24) | 
            ((value & 0x00FF0000) >>  8) | 
            ((value & 0x0000FF00) <<  8) | 
            ((value & 0x000000FF) << 24);

        /// <summary>
        /// Rounds a non-negative value up to the next multiple of round; for example, RoundTo(5, 4)
        /// = (5 + 3) / 4 * 4 = 8, and RoundTo(512, 512) stays 512.
        /// </summary>
        private static long RoundTo(long value, long round) => (value + round - 1) / round * round;

        /// <summary>
        /// Reads the APM layout: a block-0 descriptor that may set the block size, then partition
        /// map entries in the following blocks. All multi-byte fields are big-endian, hence the
        /// swaps.
        /// </summary>
        private static void OutputPartitions_APM(ReporterContext context, FileStream diskStream, string diskOutputFolder, uint bytesPerSector)
        {
            int blockSize = (int)bytesPerSector;

            diskStream.Position = 0;
            
            var driverDescriptor = new byte[blockSize];
            diskStream.Read(driverDescriptor, 0, driverDescriptor.Length);

            // A block 0 starting with 'E','R' holds a driver descriptor whose big-endian field at
            // offset 2 gives the block size. Without that signature, or when the field is 0, the
            // sector size is used.
            if (driverDescriptor[0] == 'E' && driverDescriptor[1] == 'R')
            {
                blockSize = SwapEndian16(BitConverter.ToUInt16(driverDescriptor, 2));

                if (blockSize == 0)
                    blockSize = (int)bytesPerSector;
            }

            // The first map entry sits at block 1. Its position is rounded up to a sector multiple
            // so the read starts on a sector boundary; for example, with a 2048-byte block and
            // 512-byte sectors, RoundTo(2048, 512) = 2048.
            long mapEntryPosition = RoundTo(blockSize, bytesPerSector);
            int mapEntryOffset = (int)(mapEntryPosition % bytesPerSector);

            // The buffer is one block rounded up to whole sectors and is reused for every entry
            // read below.
            var mapEntryBlock = new byte[RoundTo(blockSize, bytesPerSector)];

            diskStream.Position = mapEntryPosition;
            diskStream.Read(mapEntryBlock, 0, mapEntryBlock.Length);

            // A valid map entry starts with 'P','M'. Without it on the first entry, no
            // Layout-APM.txt is written at all.
            if (mapEntryBlock[mapEntryOffset + 0] == 'P' && mapEntryBlock[mapEntryOffset + 1] == 'M')
            {
                using (var layout = System.IO.File.CreateText(System.IO.Path.Combine(diskOutputFolder, "Layout-APM.txt")))
                {
                    layout.WriteLine("Block size: 0x{0:X} ({1})",
                        blockSize,
                        ByteSize.ToString(blockSize));

                    // The map entry count is taken from the first entry, at offset 4, and drives
                    // the loop below.
                    uint totalPartitions = SwapEndian32(BitConverter.ToUInt32(mapEntryBlock, mapEntryOffset + 4));
                    layout.WriteLine("Number of partitions: {0}", totalPartitions);

                    for (uint i = 0; i < totalPartitions; i++)
                    {
                        // Entry i lives in block i + 1. Entry 0 is therefore the block just read
                        // again, and it is reported as Partition 0.
                        mapEntryPosition = RoundTo((i + 1) * blockSize, bytesPerSector);
                        mapEntryOffset = (int)(mapEntryPosition % bytesPerSector);

                        diskStream.Position = mapEntryPosition;
                        diskStream.Read(mapEntryBlock, 0, mapEntryBlock.Length);

                        // Entries without the 'P','M' signature are skipped silently, without
                        // ending the loop.
                        if (mapEntryBlock[mapEntryOffset + 0] == 'P' && mapEntryBlock[mapEntryOffset + 1] == 'M')
                        {
                            layout.WriteLine();
                            layout.WriteLine("Partition {0}", i);

                            // Start block at offset 8 and block count at offset 12. Both are
                            // big-endian, and both are in blocks, not sectors.
                            uint partitionBlockStart = SwapEndian32(BitConverter.ToUInt32(mapEntryBlock, mapEntryOffset +  8));
                            uint partitionBlocks     = SwapEndian32(BitConverter.ToUInt32(mapEntryBlock, mapEntryOffset + 12));

                            // The type string is a fixed 32-byte field at offset 48. Trailing NUL
                            // characters are trimmed off below to leave the readable text.
                            string partitionType = Encoding.UTF8.GetString(mapEntryBlock, mapEntryOffset + 48, 32);
                            int partitionTypeTrueLength = partitionType.Length;

                            while (partitionTypeTrueLength > 0 && partitionType[partitionTypeTrueLength - 1] == 0)
                                partitionTypeTrueLength--;

                            partitionType = partitionType.Substring(0, partitionTypeTrueLength);

                            layout.WriteLine("\tType: {0}", partitionType);

                            // A uint times an int is computed as long in C#, so large block
                            // numbers do not wrap here.
                            long partitionOffset = partitionBlockStart * blockSize;
                            long partitionSize = partitionBlocks * blockSize;

                            layout.WriteLine("\tOffset: 0x{0:X} ({1})", partitionOffset, ByteSize.ToString(partitionOffset));
                            layout.WriteLine("\tSize: 0x{0:X} ({1})", partitionSize, ByteSize.ToString(partitionSize));
                            layout.WriteLine("\tStarting sector: {0} (0x{0:X08})", partitionBlockStart);
                            layout.WriteLine("\tNumber of sectors: {0} (0x{0:X08})", partitionBlocks);

                            // The partition name is a fixed 32-byte field at offset 16 and is
                            // trimmed the same way as the type.
                            string partitionName = Encoding.UTF8.GetString(mapEntryBlock, mapEntryOffset + 16, 32);
                            int partitionNameTrueLength = partitionName.Length;

                            while (partitionNameTrueLength > 0 && partitionName[partitionNameTrueLength - 1] == 0)
                                partitionNameTrueLength--;

                            partitionName = partitionName.Substring(0, partitionNameTrueLength);

                            layout.WriteLine("\tName: {0}", partitionName);

                            // Dumps the partition start as "Raw partition-APM i (...)", with size
                            // and offset in the name.
                            OutputRaw(context, diskStream, "partition", $"APM {i}", partitionOffset, partitionSize, null, diskOutputFolder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the first bytes of a disk or partition, starting at
        /// <paramref name="offset"/>, into a binary file named like the
        /// disk or partition. At most 16 KiB are read, no more than
        /// <paramref name="totalSize"/> when it is given, and at least
        /// <paramref name="minimumSize"/> when it is given.
        /// Nothing is written if the file already exists.
        /// </summary>
        /// <param name="offset">
        /// The offset from which bytes are extracted.
        /// </param>
        /// <param name="totalSize">
        /// The size of the disk or partition, or null if unknown.
        /// </param>
        /// <param name="minimumSize">
        /// The minimum amount of bytes to extract, or null.
        /// </param>
        private static void OutputRaw(ReporterContext context, FileStream diskStream, string type, string fileNamePrefix, long offset, long? totalSize, int? minimumSize, string diskOutputFolder, string fileNameSuffix = null)
        {
            // Builds a name that shows type, optional prefix, size and hex offset, so dumps of
            // different partitions of one disk do not collide.
            var filename = new StringBuilder();

            filename.AppendFormat("Raw {0}", type);
            if (!string.IsNullOrEmpty(fileNamePrefix))
                filename.AppendFormat("-{0}", fileNamePrefix);
            // The lifted comparison is false when totalSize is null, so unknown-size dumps of the
            // whole disk get no parentheses. Unknown-size partition dumps show only the offset.
            if (totalSize >= 0)
                filename.AppendFormat(" ({0} @ {1:X4})", ByteSize.ToString(totalSize.Value), offset);
            else if (type != "disk")
                filename.AppendFormat(" ({0:X4})", offset);
            if (!string.IsNullOrEmpty(fileNameSuffix))
                filename.AppendFormat("-{0}", fileNameSuffix);

            filename.Append(".bin");

            string path = System.IO.Path.Combine(diskOutputFolder, filename.ToString());

            // An existing file is left alone, so running again never overwrites an earlier dump.
            if (File.Exists(path))
                return;

            // 4 * 4096 = 16 KiB is the default cap on a dump.
            int sizeToRead = 4 * 4096;

            if (totalSize.HasValue)
                // Read the smallest size between total size and size limit.
                sizeToRead = (int)Math.Min(sizeToRead, totalSize.Value);
            // The minimum is applied after the cap, so it can raise the read above 16 KiB. A
            // status partition of 20 MiB, for example, reads 0xA00000 bytes.
            if (minimumSize.HasValue)
                sizeToRead = Math.Max(sizeToRead, minimumSize.Value);

            var buffer = new byte[sizeToRead];

            try
            {
                using (var outputStream = new FileStream(path, FileMode.Create))
                {
                    diskStream.Position = offset;

                    // Extract up to <sizeToRead> bytes
                    int bytesRead = diskStream.Read(buffer, 0, buffer.Length);
                    outputStream.Write(buffer, 0, bytesRead);
                }
            }
            catch
            {
                // On any failure the partly written file is removed before the exception is
                // rethrown. The File.Exists check above then will not skip a later attempt.
                File.Delete(path);
                throw;
            }
        }

        /// <summary>
        /// Reads the classic MBR from the first 512 bytes. It always reads 512 bytes, whatever the
        /// sector size, while sector numbers are scaled by bytesPerSector.
        /// </summary>
        private static void OutputPartitions_MBR(ReporterContext context, FileStream diskStream, string diskOutputFolder, uint bytesPerSector)
        {
            var rawHeader = new byte[512];
            diskStream.Position = 0;
            diskStream.Read(rawHeader, 0, rawHeader.Length);

            // The boot signature bytes 0x55, 0xAA at offsets 510 and 511 must be present.
            // Otherwise no Layout-MBR.txt is written.
            if (rawHeader[510] == 0x55 && rawHeader[511] == 0xAA)
            {
                using (var layout = System.IO.File.CreateText(System.IO.Path.Combine(diskOutputFolder, "Layout-MBR.txt")))
                {
                    // The 32-bit disk signature sits at offset 440 and is read little-endian, as
                    // is every MBR field here.
                    var signature = BitConverter.ToUInt32(rawHeader, 440);
                    layout.WriteLine("Disk signature: 0x{0:X08}", signature);

                    for (int i = 0; i < 4; i++)
                    {
                        // Each of the four entries is 16 bytes: boot flag at +0, type at +4, first
                        // sector at +8, and sector count at +12.
                        int baseOffset = 446 + (i * 16); // Partitions are at offset 446, 462, 478, 494
                        byte bootable = rawHeader[baseOffset + 0];
                        uint first = BitConverter.ToUInt32(rawHeader, baseOffset + 8);
                        uint count = BitConverter.ToUInt32(rawHeader, baseOffset + 12);
                        byte type = rawHeader[baseOffset + 4];

                        layout.WriteLine();
                        layout.WriteLine("Partition {0}", i);
                        // Every slot is listed with its type, even an empty one. Only slots with a
                        // nonzero type get offset, size and a dump.
                        layout.WriteLine("\tType: 0x{0:X02} ({1})", type, MbrPartitionTypeToString(type));

                        if (type != 0)
                        {
                            // The cast to long before multiplying keeps the product from wrapping
                            // in 32 bits. For example, sector 2048 with 512-byte sectors gives
                            // offset 1048576 (0x100000).
                            long offset = (long)first * bytesPerSector;
                            long size = (long)count * bytesPerSector;

                            layout.WriteLine("\tOffset: 0x{0:X08} ({1})", offset, ByteSize.ToString(offset));
                            layout.WriteLine("\tSize: 0x{0:X08} ({1})", size, ByteSize.ToString(size));
                            // 0x80 means bootable and 0 means not. Any other byte is reported as
                            // unknown, with its hex value.
                            layout.WriteLine("\tBootable: {0}", (bootable == 0x80) ? "true" : (bootable == 0) ? "false" : string.Format("unknown (0x{0:X28})", bootable));
                            layout.WriteLine("\tFirst sector: 0x{0:X08}", first);
                            layout.WriteLine("\tNumber of sectors: 0x{0:X08}", count);

                            OutputRaw(context, diskStream, "partition", string.Format("MBR {0}", i), offset, size, null, diskOutputFolder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps MBR partition type bytes to readable names for the layout file. Any byte not listed
        /// maps to "(unknown)".
        /// </summary>
        private static string MbrPartitionTypeToString(byte partitionType)
        {
            switch (partitionType)
            {
                case 0x00: return "unused";
                case 0x01: return "FAT12";
                case 0x04: return "FAT16";
                case 0x05: return "Extended";
                case 0x06: return "FAT16B";
                case 0x07: return "NTFS or other file system";
                case 0x0b: return "FAT32";
                case 0x0c: return "FAT32 - LBA";
                case 0x0e: return "FAT16B - LBA";
                case 0x0f: return "Extended - LBA";

                // https://opensource.apple.com/source/CarbonCore/CarbonCore-1228/Disks.subproj/Disks.c.auto.html
                case 0xA8: return "Mac OS X UFS";
                case 0xAB: return "Mac OS X boot";
                case 0xAF: return "Mac OS X HFS/HFS+";

                case 0xEE: return "GPT Protective MBR";
                case 0xEF: return "EFI system partition";
                default: return "(unknown)";
            }
        }

        /// <summary>
        /// Reads the GPT header from LBA 1, which is one sector in from the start of the disk. The
        /// layout is written only when its first eight bytes equal the GPT header signature.
        /// </summary>
        private static void OutputPartitions_GPT(ReporterContext context, FileStream diskStream, string diskPath, string diskOutputFolder, uint bytesPerSector)
        {
            diskStream.Position = bytesPerSector;
            var rawHeader = new byte[bytesPerSector];
            diskStream.Read(rawHeader, 0, rawHeader.Length);

            if (BitConverter.ToUInt64(rawHeader, 0) == 0x5452415020494645L)
            {
                using (var layout = System.IO.File.CreateText(System.IO.Path.Combine(diskOutputFolder, "Layout-GPT.txt")))
                {
                    // The header fields are little-endian at fixed offsets: revision at 8, header
                    // size at 12 and header CRC at 16, followed by the LBA fields.
                    uint revision = BitConverter.ToUInt32(rawHeader, 8);
                    layout.WriteLine("Revision: 0x{0:X08}", revision);

                    uint headerSize = BitConverter.ToUInt32(rawHeader, 12);
                    layout.WriteLine("Header size: 0x{0:X08}", headerSize);

                    uint crc = BitConverter.ToUInt32(rawHeader, 16);
                    layout.WriteLine("CRC: 0x{0:X08}", crc);

                    ulong headerLBA = BitConverter.ToUInt64(rawHeader, 24);
                    layout.WriteLine("Header LBA: {0} (0x{0:X016})", headerLBA);

                    ulong backupLBA = BitConverter.ToUInt64(rawHeader, 32);
                    layout.WriteLine("Backup LBA: {0} (0x{0:X016})", backupLBA);

                    ulong firstUsableBlock = BitConverter.ToUInt64(rawHeader, 40);
                    ulong lastUsableBlock = BitConverter.ToUInt64(rawHeader, 48);
                    // The last usable block is inclusive, hence the + 1; for example, first 34 and
                    // last 1000 with 512-byte sectors give 967 * 512 = 495104 bytes.
                    long partitionableSize = ((long)(lastUsableBlock - firstUsableBlock) + 1) * bytesPerSector;
                    layout.WriteLine("Partitionable size: {0} (0x{1:X016})", ByteSize.ToString(partitionableSize), partitionableSize);

                    var diskIdBytes = new byte[16];
                    Array.Copy(rawHeader, 56, diskIdBytes, 0, 16);
                    // The Guid(byte[]) constructor reads the first three groups little-endian.
                    // This matches the mixed-endian way GPT stores GUIDs, so the printed ID reads
                    // as expected.
                    var diskID = new Guid(diskIdBytes);
                    layout.WriteLine("Disk ID: {0:B}", diskID);

                    // The partition array start LBA sits at offset 72. It is read here as a 32-bit
                    // value and widened to ulong.
                    ulong partitionsStartingLBA = BitConverter.ToUInt32(rawHeader, 72);
                    layout.WriteLine("Partitions starting LBA:  {0} (0x{0:X016})", partitionsStartingLBA);

                    uint numberOfPartitions = BitConverter.ToUInt32(rawHeader, 80);
                    layout.WriteLine("Number of partitions: {0}", numberOfPartitions);

                    uint sizeOfPartitionEntry = BitConverter.ToUInt32(rawHeader, 84);
                    layout.WriteLine("Size of partition entry: {0}", sizeOfPartitionEntry);

                    uint checksum = BitConverter.ToUInt32(rawHeader, 88);
                    layout.WriteLine("Checksum of partition entries: 0x{0:X08}", checksum);

                    // The entry count and entry size come from the header and are cast to int. The
                    // entries are listed in the same Layout-GPT.txt writer, which stays open until
                    // that call returns.
                    OutputGPTPartitions(context, diskStream, diskPath, diskOutputFolder, layout, bytesPerSector, (long)partitionsStartingLBA, (int)numberOfPartitions, (int)sizeOfPartitionEntry);
                }
            }
        }

        private static void OutputGPTPartitions(ReporterContext context, FileStream diskStream, string diskPath, string diskOutputFolder, StreamWriter layout, uint bytesPerSector, long partitionsStartingLBA, int numberOfPartitions, int sizeOfPartitionEntry)
        {
            // Entries shorter than 128 bytes cannot hold the fields read below, so the whole
            // listing is refused.
            if (sizeOfPartitionEntry < GptPartitionEntryMinimumSize)
                throw new InvalidDataException("Invalid GPT partition entry size: " + sizeOfPartitionEntry);

            for (int i = 0; i < numberOfPartitions; i++)
            {
                var rawPartitionEntry = ReadGptPartitionEntry(diskStream, bytesPerSector, partitionsStartingLBA, sizeOfPartitionEntry, i);
                // A null means the entry could not be fully read. The loop stops there instead of
                // reading past the end.
                if (rawPartitionEntry == null)
                    break;

                var typeGUIDBytes = new byte[16];
                Array.Copy(rawPartitionEntry, 0, typeGUIDBytes, 0, 16);
                var partitionType = new Guid(typeGUIDBytes);

                // An all-zero type GUID marks an unused slot, which gets no layout block and no
                // dump.
                if (partitionType == Guid.Empty)
                    continue;

                layout.WriteLine();
                layout.WriteLine("Partition {0}", i);
                layout.WriteLine("\tType: {0:B} ({1})", partitionType, GptPartitionTypeToString(partitionType));

                ulong startLba = BitConverter.ToUInt64(rawPartitionEntry, 32);
                ulong endLba = BitConverter.ToUInt64(rawPartitionEntry, 40);
                long partitionOffset = (long)startLba * bytesPerSector;
                // The end LBA is inclusive; for example, start 2048 and end 4095 give 2048
                // sectors, which is 1048576 bytes with 512-byte sectors.
                long partitionSize = ((long)(endLba - startLba) + 1) * bytesPerSector;

                layout.WriteLine("\tOffset: 0x{0:X} ({1})", partitionOffset, ByteSize.ToString(partitionOffset));
                layout.WriteLine("\tSize: 0x{0:X} ({1})", partitionSize, ByteSize.ToString(partitionSize));

                var partitionIDBytes = new byte[16];
                Array.Copy(rawPartitionEntry, 16, partitionIDBytes, 0, 16);
                var partitionID = new Guid(partitionIDBytes);

                layout.WriteLine("\tPartition ID: {0:B}", partitionID);
                layout.WriteLine("\tFirst LBA: 0x{0:X}", startLba);
                layout.WriteLine("\tLast LBA: 0x{0:X}", endLba);

                ulong attributes = BitConverter.ToUInt64(rawPartitionEntry, 48);
                layout.WriteLine("\tAttributes: 0x{0:X016}", attributes);

                // The name field is 72 bytes of UTF-16, which is 36 characters, and it is cut at
                // the first NUL.
                string partitionName = Encoding.Unicode.GetString(rawPartitionEntry, 56, 72);
                int partitionNameTrueLength = 0;

                while (partitionNameTrueLength < partitionName.Length)
                {
                    if (partitionName[partitionNameTrueLength] == 0)
                        break;

                    partitionNameTrueLength++;
                }

                partitionName = partitionName.Substring(0, partitionNameTrueLength);

                layout.WriteLine("\tName: {0}", partitionName);

                int? minimumSize = null;

                // Guid.Parse accepts the braced form of the constant. For this partition type, the
                // dump is raised to at least 0xA00000 bytes, or the whole partition if smaller.
                if (partitionType == Guid.Parse(_gptPartitionType_SoftRaidStatusPartition))
                    minimumSize = (int) Math.Min(partitionSize, 0xA00000);
                if (partitionType != Guid.Empty)
                    OutputRaw(context, diskStream, "partition", $"GPT {i}", partitionOffset, partitionSize, minimumSize, diskOutputFolder);
                
                // For the type in _gptPartitionType_ApfsContainer, a helper executable is also run
                // over the container at this offset.
                if (partitionType == Guid.Parse(_gptPartitionType_ApfsContainer))
                    OutputApfsVolumeHeaders(diskPath, partitionOffset, diskOutputFolder);
            }
        }

        /// <summary>
        /// Only this many leading bytes of each entry are returned, even when the header declares
        /// larger entries.
        /// </summary>
        private const int GptPartitionEntryMinimumSize = 128;

        /// <summary>
        /// Reads the entry at the given index from the partition array, starting from the sector
        /// boundary at or below it. It returns the first 128 bytes of the entry, or null on a short
        /// read.
        /// </summary>
        private static byte[] ReadGptPartitionEntry(FileStream diskStream, uint bytesPerSector, long partitionsStartingLBA, int sizeOfPartitionEntry, long index)
        {
            // For example, array LBA 2, 512-byte sectors, index 5 and 128-byte entries give 1024 +
            // 640 = 1664. The aligned start is 1536, the offset into the block is 128, and the
            // block read is RoundTo(256, 512) = 512 bytes.
            long entryPosition = partitionsStartingLBA * bytesPerSector + index * sizeOfPartitionEntry;
            long alignedPosition = entryPosition / bytesPerSector * bytesPerSector;
            int entryOffset = (int)(entryPosition - alignedPosition);

            // Reading whole sectors that cover the entry keeps the device read on sector
            // boundaries even when entries straddle them.
            var block = new byte[RoundTo(entryOffset + GptPartitionEntryMinimumSize, bytesPerSector)];
            diskStream.Position = alignedPosition;
            if (diskStream.Read(block, 0, block.Length) < block.Length)
                return null;

            var entry = new byte[GptPartitionEntryMinimumSize];
            Array.Copy(block, entryOffset, entry, 0, entry.Length);
            return entry;
        }

        private const string _gptPartitionType_AppleRaidSlice = "{52414944-0000-11AA-AA11-00306543ECAC}";

        private const string _gptPartitionType_AppleRaidSliceOffline = "{52414944-5F4F-11AA-AA11-00306543ECAC}";

        private const string _gptPartitionType_ApfsContainer = "{7C3457EF-0000-11AA-AA11-00306543ECAC}";

        private const string _gptPartitionType_SoftRaidStatusPartition = "{b6fa30da-92d2-4a9a-96f1-871ec6486200}";

        /// <summary>
        /// Maps a partition type GUID to a display name by comparing its braced, uppercased text.
        /// Case labels must therefore be uppercase to match, which is why the lowercase
        /// status-partition constant is not used as a label.
        /// </summary>
        private static string GptPartitionTypeToString(Guid partitionType)
        {
            switch (partitionType.ToString("B").ToUpper())
            {
                case "{00000000-0000-0000-0000-000000000000}": return "unused";
                case _gptPartitionType_ApfsContainer: return "APFS container partition";
                case "{DE94BBA4-06D1-4D40-A16A-BFD50179D6AC}": return "Microsoft recovery partition";
                case "{5808C8AA-7E8F-42E0-85D2-E1E90434CFB3}": return "Microsoft LDM metadata partition";
                case "{AF9B60A0-1431-4F62-BC68-3311714A69AD}": return "Microsoft LDM data partition";
                case "{E3C9E316-0B5C-4DB8-817D-F92DF00215AE}": return "Microsoft reserved partition";
                case "{024DEE41-33E7-11D3-9D69-0008C781F39F}": return "MBR";
                case "{C12A7328-F81F-11D2-BA4B-00A0C93EC93B}": return "EFI System partition";
                case "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}": return "Windows Basic data partition";

                // https://developer.apple.com/library/content/technotes/tn2166/_index.html
                case "{48465300-0000-11AA-AA11-00306543ECAC}": return "Mac OS X HFS + partition";
                case "{55465300-0000-11AA-AA11-00306543ECAC}": return "Mac OS X UFS";
                case "{6A898CC3-1DD2-11B2-99A6-080020736631}": return "Mac OS X ZFS";
                case _gptPartitionType_AppleRaidSlice: return "Mac OS X Apple RAID partition";
                case _gptPartitionType_AppleRaidSliceOffline: return "Mac OS X Apple RAID partition, offline";
                case "{426F6F74-0000-11AA-AA11-00306543ECAC}": return "Mac OS X Apple Boot partition";
                case "{4C616265-6C00-11AA-AA11-00306543ECAC}": return "Mac OS X Apple Label partition";
                case "{5265636F-7665-11AA-AA11-00306543ECAC}": return "Mac OS X Apple TV Recovery partition";
                case "{53746F72-6167-11AA-AA11-00306543ECAC}": return "Mac OS X Apple Core Storage partition";

                case "{2E313465-19B9-463F-8126-8A7993773801}": return "SoftRAID scratch partition";
                case "{B6FA30DA-92D2-4A9A-96F1-871EC6486200}": return "SoftRAID status partition";
                case "{FA709C7E-65B1-4593-BFD5-E71D61DE9B02}": return "SoftRAID volume slice";

                default: return "unknown";
            }
        }

        /// <summary>
        /// Writes an embedded executable resource to a temp file and runs it, hidden, with the disk
        /// path, the container offset and the output folder. It then blocks until that process
        /// exits.
        /// </summary>
        private static void OutputApfsVolumeHeaders(string diskPath, long containerOffset, string outputFolderPath)
        {
            var me = Assembly.GetExecutingAssembly();
            var name = "Diagnostics.Resources.ApfsCaptureVolumeHeadersInContainer.exe";
            // GetTempFileName creates an empty file. File.Create below overwrites it with the
            // resource bytes.
            var tempFile = Path.GetTempFileName();
            try
            {
                using (var stream = me.GetManifestResourceStream(name))
                using (var file = File.Create(tempFile))
                    stream.CopyTo(file);

                // UseShellExecute must be false for CreateNoWindow to take effect. The paths are
                // quoted in Arguments so spaces survive.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempFile,
                    UseShellExecute = false,
                    Arguments = $"\"{diskPath}\" {containerOffset} \"{outputFolderPath}\"",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
            }
            finally
            {
                // The temp file is deleted in finally, so it is removed whether extraction, start
                // or wait fails.
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Opens the device again, reads the GPT header at LBA 1 and returns the type name of entry
        /// i as " (name)". Non-GPT disks and any error give an empty string, and both are logged.
        /// </summary>
        private static string GetPartitionType(ReporterContext context, ManagementObject disk, int i)
        {
            string diskPath = (string)disk.Properties["DeviceID"].Value;

            try
            {
                using (var file = NativeFile.OpenDevice(diskPath, NativeFile.DeviceAccessFlags.GenericRead))
                using (var diskStream = new FileStream(file.Handle, FileAccess.Read))
                {
                    uint bytesPerSector = (uint)disk.Properties["BytesPerSector"].Value;

                    diskStream.Position = bytesPerSector;
                    var rawHeader = new byte[bytesPerSector];
                    diskStream.Read(rawHeader, 0, rawHeader.Length);

                    if (BitConverter.ToUInt64(rawHeader, 0) == 0x5452415020494645L)
                    {
                        uint numberOfPartitions = BitConverter.ToUInt32(rawHeader, 80);
                        uint sizeOfPartitionEntry = BitConverter.ToUInt32(rawHeader, 84);
                        ulong partitionsStartingLBA = BitConverter.ToUInt32(rawHeader, 72);

                        // Rejects entry sizes below 128, sizes that do not fit an int, and indexes
                        // outside the declared count before any entry is read.
                        if (sizeOfPartitionEntry < GptPartitionEntryMinimumSize || sizeOfPartitionEntry > int.MaxValue || i < 0 || i >= numberOfPartitions)
                            throw new InvalidDataException("Invalid GPT partition entry.");

                        var rawPartitionEntry = ReadGptPartitionEntry(diskStream, bytesPerSector, (long)partitionsStartingLBA, (int)sizeOfPartitionEntry, i);
                        if (rawPartitionEntry == null)
                            throw new InvalidDataException("GPT partition entry could not be read.");

                        byte[] typeGUIDBytes= new byte[16];
                        Array.Copy(rawPartitionEntry, 0, typeGUIDBytes, 0, 16);

                        return $" ({GptPartitionTypeToString(new Guid(typeGUIDBytes))})";
                    }
                    
                    context.Log("Partition Type not recognized.");
                    return "";
                }
            }
            catch (Exception e)
            {
                context.Log("Error processing GPT: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Managed mirror of the native cache information reply. Each bool is marshaled as one byte
        /// through I1, so the field offsets match the native structure rather than the default
        /// 4-byte bool.
        /// </summary>
        private struct DISK_CACHE_INFORMATION
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool ParametersSavable;
            [MarshalAs(UnmanagedType.I1)]
            public bool ReadCacheEnabled;
            [MarshalAs(UnmanagedType.I1)]
            public bool WriteCacheEnabled;
            public DISK_CACHE_RETENTION_PRIORITY ReadRetentionPriority;
            public DISK_CACHE_RETENTION_PRIORITY WriteRetentionPriority;
            public ushort DisablePrefetchTransferLength;
            [MarshalAs(UnmanagedType.I1)]
            public bool PrefetchScalar;
            public DISK_CACHE_INFORMATION_PREFETCH Prefetch;
        }

        /// <summary>
        /// Explicit layout overlays both prefetch forms at offset 0, like a native union.
        /// PrefetchScalar says which view is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DISK_CACHE_INFORMATION_PREFETCH
        {
            [FieldOffset(0)]
            public DISK_CACHE_INFORMATION_PREFETCH_SCALAR ScalarPrefetch;
            [FieldOffset(0)]
            public DISK_CACHE_INFORMATION_PREFETCH_BLOCK BlockPrefetch;
        }

        private struct DISK_CACHE_INFORMATION_PREFETCH_BLOCK
        {
            public ushort Minimum;
            public ushort Maximum;
        }

        private struct DISK_CACHE_INFORMATION_PREFETCH_SCALAR
        {
            public ushort Minimum;
            public ushort Maximum;
            public ushort MaximumBlocks;
        }

        /// <summary>
        /// The members take the values 0, 1 and 2 in declaration order, which are the values stored
        /// in the two retention fields.
        /// </summary>
        private enum DISK_CACHE_RETENTION_PRIORITY
        {
            EqualPriority,
            KeepPrefetchedData,
            KeepReadData
        }

        /// <summary>
        /// Mirror of the native hot-plug reply: a uint size followed by four one-byte flags.
        /// </summary>
        private struct STORAGE_HOTPLUG_INFO
        {
            public uint Size;
            [MarshalAs(UnmanagedType.I1)]
            public bool MediaRemovable;
            [MarshalAs(UnmanagedType.I1)]
            public bool MediaHotplug;
            [MarshalAs(UnmanagedType.I1)]
            public bool DeviceHotplug;
            [MarshalAs(UnmanagedType.I1)]
            public bool WriteCacheEnableOverride;
        }

        /// <summary>
        /// Returns "Enabled" or "Disabled" from the cache information reply. On any failure it logs
        /// and returns an empty string, which then shows blank in the summary.
        /// </summary>
        private static string GetWriteCacheEnabled(ReporterContext context, ManagementObject disk)
        {
            try
            {
                using (var file = NativeFile.OpenDevice((string)disk.Properties["DeviceID"].Value, NativeFile.DeviceAccessFlags.GenericRead))
                {
                    var result = file.DeviceIoControl<DISK_CACHE_INFORMATION>(IOCTL_DISK_GET_CACHE_INFORMATION);
                    return result.WriteCacheEnabled ? "Enabled" : "Disabled";
                }
            }
            catch (Exception e)
            {
                context.Log("Error WriteCache: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// DeviceHotplug set maps to "Quick removal", and clear maps to "Better performance".
        /// </summary>
        private static string GetRemovalPolicy(ManagementObject disk)
        {
            try
            {
                using (var file = NativeFile.OpenDevice((string)disk.Properties["DeviceID"].Value, NativeFile.DeviceAccessFlags.GenericRead))
                {
                    var result = file.DeviceIoControl<STORAGE_HOTPLUG_INFO>(IOCTL_STORAGE_GET_HOTPLUG_INFO);
                    return result.DeviceHotplug ? "Quick removal" : "Better performance";
                }
            }
            catch (Exception e)
            {
                // On failure the exception message itself becomes the removal policy text shown in
                // Summary.txt and in the entity table, and nothing is logged.
                return e.Message;
            }
        }
    }
}
