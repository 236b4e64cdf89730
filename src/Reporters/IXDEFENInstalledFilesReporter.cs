/*
 * Builds one table of files that belong to the installed software. It covers every file under
 * certain named folders in each Program Files and Common Files location, plus a fixed list of
 * driver files in System32\drivers. Report gathers the base folders, LogInstalledFiles picks the
 * product folders inside each one, and LogFolderContents walks them at every depth. LogItem turns
 * each existing file into a row with its size, UTC times, file version and full path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    [DisplayName("IXDEFEN Installed Files")]
    class IXDEFENInstalledFilesReporter : IReporter
    {
        /// <summary>
        /// The driver files under System32\drivers; ServiceRegistrationReporter reads their
        /// service keys.
        /// </summary>
        internal static readonly string[] DriverNames =
        {
            "MDFSYSNT.SYS", "MDPMGRNT.SYS", "MDRAID.SYS", "MDMOUNT.SYS", "MDDISK.SYS", "MDAPFS.SYS", "MDHFS.SYS", "SOFTRAID.SYS", "SRDISK.SYS", "IXDEFENVirtualDisk.sys"
        };

        public void Report(ReporterContext context)
        {
            var fileModels = new List<IEntityTableModel>();

            IEnumerable<string> programFolderPaths;
            // In a 64-bit process, SpecialFolder yields both the native and the x86 folders. In a
            // 32-bit process on 64-bit Windows, the ProgramFiles folders map to the x86 ones, so
            // the native paths come from the ProgramW6432 and CommonProgramW6432 environment
            // variables instead.
            if (Environment.Is64BitProcess)
            {
                programFolderPaths = new[]
                {
                    System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                };
            }
            else
            {
                programFolderPaths = new[]
                {
                    Environment.GetEnvironmentVariable("CommonProgramW6432"),
                    System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                };
            }

            // Null entries, such as an unset environment variable, are dropped, and identical
            // paths are merged, so no base folder is walked twice.
            programFolderPaths = programFolderPaths.Where(path => path != null).Distinct().ToList();

            foreach (string baseFolderPath in programFolderPaths)
            {
                LogInstalledFiles(fileModels, baseFolderPath);
            }

            // Log driver files
            // Each driver file is checked on its own. A missing one adds no row, because LogItem
            // ignores paths that are not files.
            foreach (string driverName in DriverNames)
            {
                string driverFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                string driverPath = Path.Combine(driverFolder, "drivers", driverName);
                LogItem(fileModels, driverPath);
            }

            context.CreateEntityTableBuilder(fileModels).Build();
        }

        private void LogInstalledFiles(List<IEntityTableModel> models, string baseFolderPath)
        {
            string sollazaFolderPath = Path.Combine(baseFolderPath, "Sollaza");
            if (Directory.Exists(sollazaFolderPath))
            {
                LogFolderContents(models, sollazaFolderPath);
            }

            string softRAIDFolderPath = Path.Combine(baseFolderPath, "SoftRAID");
            if (Directory.Exists(softRAIDFolderPath))
            {
                LogFolderContents(models, softRAIDFolderPath);
            }

            foreach (string ixdefenSubfolderPath in Directory.EnumerateDirectories(baseFolderPath, "IXDEFEN "))
            {
                LogFolderContents(models, ixdefenSubfolderPath);
            }
        }

        private void LogFolderContents(List<IEntityTableModel> models, string folderPath)
        {
            // AllDirectories returns folders as well as files at every depth; LogItem keeps only
            // files, so folders add no row.
            var paths = Directory.GetFileSystemEntries(folderPath, "*", SearchOption.AllDirectories);
            foreach (var itemPath in paths)
            {
                LogItem(models, itemPath);
            }
        }

        private static void LogItem(List<IEntityTableModel> models, string fullPath)
        {
            if (File.Exists(fullPath))
            {
                var fileInfo = new FileInfo(fullPath);
                // The displayed name is the text after the last backslash.
                var itemName = fullPath.Split('\\').Last();
                var length = fileInfo.Length.ToString();
                // Both times are UTC, formatted with the current culture's default DateTime
                // format.
                var creationTime = fileInfo.CreationTimeUtc.ToString();
                var lastWriteTime = fileInfo.LastWriteTimeUtc.ToString();
                var versionInfo = FileVersionInfo.GetVersionInfo(fullPath);
                // A file with no version resource gets an empty version string.
                var fileVersion = versionInfo?.FileVersion ?? "";
                // The full path is stored as well, so files with the same name in different
                // folders stay distinguishable.
                models.Add(new IXDEFENInstalledFileModel(itemName, length, creationTime, lastWriteTime, fileVersion, fullPath));
            }
        }
    }
}
