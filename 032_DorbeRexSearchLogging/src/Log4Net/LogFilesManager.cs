/*
 * Helpers for rolled log files: they choose which old files to delete, and they set Windows file
 * compression or extra attributes on a file. GetFilesToDelete filters the given files either by a
 * regex on the file name or by a length test against the base name. It then returns the leading
 * entries so that only the last maxDatesToKeep candidates survive, relying on the caller to pass
 * files oldest first. Compression goes through a direct DeviceIoControl call on an open file
 * handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DorbeRex.Search.Logging.Log4Net
{
    public static class LogFilesManager
    {
        #region Private variables
        private static int FSCTL_SET_COMPRESSION = 0x9C040; // defined in winioctl.h
        /// <summary>
        /// Passed by ref as the input buffer, so it has to be a variable rather than a const; its
        /// size, 2, matches nInBufferSize in Compress.
        /// </summary>
        private static short COMPRESSION_FORMAT_DEFAULT = 1; // defined in winnt.h
        #endregion

        #region Native Functions
        #region DeviceIoControl
        /// <summary>
        /// Win32 DeviceIoControl returns nonzero on success and zero on failure; Compress picks its
        /// result from that.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "DeviceIoControl")]
        private static extern int DeviceIoControl(
            IntPtr hDevice,
            int dwIoControlCode,
            ref short lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            ref int lpBytesReturned,
            IntPtr lpOverlapped);
        #endregion
        #endregion

        #region Public static methods
        /// <summary>
        /// Returns full paths to delete, in the order of files, so the oldest go first when files
        /// is sorted by age.
        /// </summary>
        public static List<string> GetFilesToDelete(FileInfo[] files, string baseFileName, Regex dateRegex, int maxDatesToKeep)
        {
            var filesWithDatesString = new List<string>();
            foreach (FileInfo f in files)
            {
                // Without a regex, a file is a candidate when its full path is longer than the
                // base name minus its extension.
                if (dateRegex == null)
                {
                    if (GetDateStringFromFilename(f.FullName, baseFileName))
                    {
                        filesWithDatesString.Add(f.FullName);
                    }
                }
                else
                {
                    if (GetDateStringFromFilename(f.FullName, dateRegex))
                    {
                        filesWithDatesString.Add(f.FullName);
                    }
                }
            }

            var filesToDelete = new List<string>();
            int dates = 0;
            // Worked example: 10 candidates with maxDatesToKeep 3 give removeIndex 6, so indices 0
            // to 6 (7 files) are returned and the last 3 are kept. With 3 or fewer candidates
            // removeIndex is negative and nothing is returned; maxDatesToKeep 0 returns every
            // candidate.
            int removeIndex = filesWithDatesString.Count - maxDatesToKeep - 1;
            foreach (string f in filesWithDatesString)
            {
                // dates counts files, not distinct dates, so every file counts toward the limit.
                if (dates > removeIndex)
                    break;

                filesToDelete.Add(f);
                dates++;
            }

            return filesToDelete;
        }

        #endregion

        #region Private static methods

        private static bool GetDateStringFromFilename(string fileName, Regex dateRegex)
        {
            // Only the file name is matched, not its directory; the regex may match anywhere in
            // the name unless it is anchored.
            var match = dateRegex.Match(Path.GetFileName(fileName));
            return match.Success;
        }

        private static bool GetDateStringFromFilename(string fileName, string baseFileName)
        {
            // Example: baseFileName C:\logs\app.log has the extension .log (4), so filenameLenght
            // is 11. Any full path longer than 11 characters counts as a candidate, including
            // C:\logs\app.log itself (15).
            int extensionCount = Path.GetExtension(baseFileName)?.Length ?? 0;
            int filenameLenght = baseFileName.Substring(0, baseFileName.Length - extensionCount).Length;

            return filenameLenght < fileName.Length;
        }

        /// <summary>
        /// Compresses the file.
        /// In Windows, this function compresses the specified file.
        /// Use this function to compress files that are not on a compressed volume.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>Number of bytes returned by the control call if successful, 0 otherwise</returns>
        public static int Compress(string filename)
        {
            // Stays 0 when opening or the control call fails; exceptions are swallowed by the
            // empty catch.
            int returnValue = 0;
            System.IO.FileStream fileToCompress = null;
            try
            {
                // Opened read/write with FileShare.Read; if another process already holds the file
                // open for writing, the open throws and Compress returns 0.
                fileToCompress = System.IO.File.Open(
                    filename,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.Read);
                int bytes = 0;
                // A nonzero result from DeviceIoControl yields the byte count it reported; zero
                // yields 0.
                returnValue =
                    DeviceIoControl(
                        fileToCompress.Handle,
                        FSCTL_SET_COMPRESSION,
                        ref COMPRESSION_FORMAT_DEFAULT,
                        2,
                        IntPtr.Zero,
                        0,
                        ref bytes,
                        IntPtr.Zero) == 0 ? 0 : bytes;
            }
            catch
            {
            }
            finally
            {
                // Closed on every path, which releases the handle even after a failed control
                // call.
                if (fileToCompress != null)
                    fileToCompress.Close();
            }
            return returnValue;
        }


        /// <summary>
        /// Applies each flag set in mask to the file; Compressed goes through Compress rather than
        /// File.SetAttributes.
        /// </summary>
        public static void SetFileAttributes(FileAttributes mask, string filename)
        {
            // Attributes are read once, before any change. A missing file throws here, unlike
            // Compress, which swallows its errors.
            FileAttributes fa = System.IO.File.GetAttributes(filename);

            if ((mask & FileAttributes.Compressed) == FileAttributes.Compressed)
                Compress(filename);
            if ((mask & FileAttributes.Archive) == FileAttributes.Archive)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.Archive);
            if ((mask & FileAttributes.Hidden) == FileAttributes.Hidden)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.Hidden);
            if ((mask & FileAttributes.Normal) == FileAttributes.Normal)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.Normal);
            if ((mask & FileAttributes.NotContentIndexed) == FileAttributes.NotContentIndexed)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.NotContentIndexed);
            if ((mask & FileAttributes.Offline) == FileAttributes.Offline)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.Offline);
            if ((mask & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.ReadOnly);
            if ((mask & FileAttributes.System) == FileAttributes.System)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.System);
            if ((mask & FileAttributes.Temporary) == FileAttributes.Temporary)
                System.IO.File.SetAttributes(filename, fa | FileAttributes.Temporary);
        }

        #endregion
    }
}
