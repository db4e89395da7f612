/*
 * Reads a zip archive entry by entry, from a file path or a byte array, through one SharpZipLib
 * ZipInputStream. ReadNext moves to the next entry and must be called first. The name methods and
 * GetFileBytes then work on that current entry, and Dispose closes the stream.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;


namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// 解压Zip文件的工具
    /// </summary>
    public class ZipTool
    {
        private ZipEntry theEntry = null;
        private ZipInputStream s = null;

        /// <summary>
        /// 开始解压并读取Zip文件中的内容
        /// </summary>
        /// <param name="filePath">Zip文件的路径</param>
        public ZipTool(string filePath)
        {
            s = new ZipInputStream(File.OpenRead(filePath));
        }

        /// <summary>
        /// 开始解压并读取Zip文件的下载二进制
        /// </summary>
        /// <param name="fileBytes">Zip文件的下载二进制</param>
        public ZipTool(byte[] fileBytes)
        {
            MemoryStream ms = new MemoryStream(fileBytes);
            s = new ZipInputStream(ms);
        }

        /// <summary>
        /// 读取Zip文件中的下一个文件对象
        /// </summary>
        /// <returns></returns>
        public bool ReadNext()
        {
            // Returns false once no entries remain, and the current entry is then null.
            return (theEntry = s.GetNextEntry()) != null;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            s.Close();
        }

        public string GetFileName()
        {
            // For an entry named "docs/a.txt" this gives "a.txt", while GetDirectoryName gives
            // "docs".
            return Path.GetFileName(theEntry.Name);
        }

        public string GetDirectoryName()
        {
            return Path.GetDirectoryName(theEntry.Name);
        }

        public byte[] GetFileBytes()
        {
            int size = 2048;
            byte[] data = new byte[2048];
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                // Read returns 0 at the end of the current entry, not the archive, so the loop
                // copies one entry's uncompressed data in 2048-byte chunks.
                size = s.Read(data, 0, data.Length);

                if (size > 0)
                {
                    ms.Write(data, 0, size);
                }
                else
                {
                    break;
                }
            }

            return ms.ToArray();
        }
    }
}
