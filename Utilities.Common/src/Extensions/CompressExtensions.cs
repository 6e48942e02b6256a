/*
 * Turns a string into Base64 text holding a 4-byte original length followed by the GZip-compressed
 * UTF-8 bytes, and back again; Unzip expects exactly the layout Zip produces.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace Utilities.Common.Extensions
{
    public static class CompressExtensions
    {
        public static string Zip(this string text)
        {
            byte[] originalData = Encoding.UTF8.GetBytes(text);

            MemoryStream stream = new MemoryStream();

            // leaveOpen is true so the memory stream survives disposal, which flushes the GZip
            // footer before the data is read back.
            using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Compress, true))
            {
                gZipStream.Write(originalData, 0, originalData.Length);
            }

            stream.Position = 0;
            byte[] compressData = new byte[stream.Length];

            stream.Read(compressData, 0, compressData.Length);

            byte[] Data = new byte[compressData.Length + 4];

            Buffer.BlockCopy(compressData, 0, Data, 4, compressData.Length);

            // The prefix is the UTF-8 byte count, not the character count, in BitConverter's
            // machine byte order; e.g. "é" gives 2.
            Buffer.BlockCopy(BitConverter.GetBytes(originalData.Length), 0, Data, 0, 4);

            return Convert.ToBase64String(Data);
        }

        public static string Unzip(this string compressedText)
        {
            byte[] gZipBuffer = Convert.FromBase64String(compressedText);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);

                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                byte[] buffer = new byte[dataLength];

                memoryStream.Position = 0;

                using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;

                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (offset < buffer.Length && (read = gZipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

    }

}
