/*
 * Static helpers for the chunked transfer: reading one chunk from a file, writing one at its
 * offset, counting chunks and hashing a file.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Netty.Chunk
{
	/// <summary>块扩展</summary>
	public class ChunkExtension
    {
        public static byte[] FileRead(string path, int index, long size)
        {
            byte[] buffers = null;
            // This is the end offset of the chunk. For example, with index 2 and size 4096 it is
            // 12288; if the file is 10000 bytes long, the buffer is trimmed to 10000-8192=1808
            // bytes.
            long bufsize = index * size + size;
            using (FileStream fs = File.OpenRead(path))
            {
                if (bufsize > fs.Length)
                {
                    buffers = new byte[fs.Length - (index * size)];
                }
                else
                {
                    buffers = new byte[size];
                }

                fs.Seek(index * size, SeekOrigin.Begin);
                // A single Read call is made and its return value is not checked, so the buffer is
                // assumed to be filled.
                fs.Read(buffers, 0, buffers.Length);
            }
            return buffers;
        }

        public static void FileWrite(Stream stream, int index, long chunkSize, int receiveChunkSize, byte[] data)
        {
            // A null stream, for example a channel that never received a header, makes the write a
            // no-op.
            if (stream != null)
            {
                // The offset comes from the index, so chunks may arrive in any order or be written
                // again.
                stream.Seek(index * chunkSize, SeekOrigin.Begin);
                stream.Write(data, 0, receiveChunkSize);
                stream.Flush();
            }
        }

		/// <summary>生成分块总数</summary>
		public static int GetChunkCount(long fileSize, long chunkSize)
		{
			int chunkCount = 0;
			// Rounds up so a partial final chunk is counted. Convert.ToInt32 throws if the result
			// exceeds int range.
			if (fileSize % chunkSize > 0)
			{
				chunkCount = Convert.ToInt32(fileSize / chunkSize) + 1;
			}
			else
			{
				chunkCount = Convert.ToInt32(fileSize / chunkSize);
			}
			return chunkCount;
		}

        public static string ComputeMd5(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);

                    for (int i = 0; i < retVal.Length; i++)
                    {
                        // Lowercase hex, two characters per byte, giving 32 characters for MD5.
                        sb.Append(retVal[i].ToString("x2"));
                    }
                }
            }
            catch (Exception)
            { }

            // Returns an empty string when the file cannot be opened or hashed.
            return sb.ToString();
        }
	}
}
