/*
 * Holds file content as either bytes or text, depending on the constructor used, and converts it
 * implicitly to byte[] or string.
 */
using System;
using System.Text;

namespace DorbeRex.Toolkit.Common
{
    public class FileContent
    {
        private byte[] _binaryContent;
        private string _stringContent;

        public FileContent(byte[] binaryContent)
        {
            _binaryContent = binaryContent;
        }

        public FileContent(string stringContent)
        {
            _stringContent = stringContent;
        }

        /// <summary>
        /// Counts bytes for binary content but UTF-16 chars for text, so 'é' gives Length 1 while
        /// its UTF-8 byte[] has 2 bytes; it is 0 when neither field is set.
        /// </summary>
        public int Length
        {
            get
            {
                if (_binaryContent != null)
                    return _binaryContent.Length;
                if (_stringContent != null)
                    return _stringContent.Length;

                return 0;
            }
        }

        /// <summary>
        /// Binary content is returned as the stored array itself; text is encoded as UTF-8 again on
        /// each conversion.
        /// </summary>
        public static implicit operator byte[](FileContent fileContent)
        {
            if (fileContent == null)
                return null;
            if (fileContent._binaryContent != null)
                return fileContent._binaryContent;
            if (fileContent._stringContent != null)
                return Encoding.UTF8.GetBytes(fileContent._stringContent);
            return null;
        }

        /// <summary>
        /// Binary content is not converted to text, so it throws NotSupportedException; a null
        /// FileContent or one with no content gives null.
        /// </summary>
        public static implicit operator string(FileContent fileContent)
        {
            if (fileContent?._stringContent != null)
                return fileContent._stringContent;
            if (fileContent?._binaryContent != null)
                throw new NotSupportedException("Retrieveing binary file content as string is not supported.");
            return null;
        }
    }
}
