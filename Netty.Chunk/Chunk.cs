/*
 * Defines the record exchanged by the chunked file transfer and its binary wire format. GetPackage
 * serializes the fields in a fixed order, loading this chunk's slice of the file when no data is
 * set. ParseChunk reads them back in exactly the same order. Any field added or reordered must be
 * changed in both methods together.
 */
using System;
using System.IO;

namespace Netty.Chunk
{
	/// <summary>分块模型</summary>
	public class Chunk
	{
		/// <summary>
		/// 0 marks the header record sent before any data, and 1 marks a data chunk; the client and
		/// server branch on these two values.
		/// </summary>
		public int Flag { get; set; }
		/// <summary>文件名称</summary>
		public string FileName { get; set; }
		/// <summary>文件尺寸</summary>
		public Int64 FileSize { get; set; }
		/// <summary>分块尺寸</summary>
		public Int64 ChunkSize { get; set; }
		/// <summary>分块段数</summary>
		public int ChunkCount { get; set; }
		/// <summary>块索引</summary>
		public int ChunkIndex { get; set; }
		/// <summary>分块数据</summary>
		public byte[] ChunkData { get; set; }

        /// <summary>负责公司</summary>
        public string Company { get; set; }

        /// <summary>手机号码</summary>
        public string Mobile { get; set; }

        /// <summary>版本</summary>
        public string Version { get; set; }

        /// <summary>负责人(手机用户/非手机用户)</summary>
        public string Type { get; set; }

        /// <summary>数据库</summary>
        public string Database { get; set; }

        /// <summary>来源类型(1:固定点供货商, 2:临时供货商)</summary>
        public int SourceType { get; set; }

		public byte[] GetPackage(string fileName)
		{
			// Data already assigned is sent as is; only a null ChunkData triggers a load.
			if (ChunkData == null)
			{
				if (string.IsNullOrEmpty(fileName))
				{
					// A header record has no payload, so it still serializes with a zero-length
					// data block.
					ChunkData = new byte[0];
				}
				else
				{
					// Reads bytes from offset ChunkIndex*ChunkSize, so ChunkIndex and ChunkSize
					// must be set before this call.
					ChunkData = ChunkExtension.FileRead(fileName, ChunkIndex, ChunkSize);
				}
			}
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(ms))
				{
					bw.Write(this.Flag);
					// BinaryWriter writes strings with a length prefix, and nulls become empty
					// strings so the write cannot fail; ParseChunk therefore returns empty
					// strings, never null.
					bw.Write(this.FileName ?? string.Empty);
					bw.Write(this.FileSize);
					bw.Write(this.ChunkSize);
					bw.Write(this.ChunkCount);
					bw.Write(this.ChunkIndex);
					// The explicit length lets ParseChunk know how many bytes to take before the
					// trailing string fields begin.
					bw.Write(this.ChunkData.Length);
					bw.Write(this.ChunkData, 0, ChunkData.Length);
                    bw.Write(this.Company ?? string.Empty);
                    bw.Write(this.Mobile ?? string.Empty);
                    bw.Write(this.Version ?? string.Empty);
                    bw.Write(this.Type ?? string.Empty);
                    bw.Write(this.Database ?? string.Empty);
                    bw.Write(this.SourceType);

					return ms.ToArray();
				}
			}
		}

		public static Chunk ParseChunk(Stream stream)
		{
			Chunk chunk = new Chunk();
			// Disposing the BinaryReader also closes the caller's stream, so the stream cannot be
			// reused after parsing.
			using (BinaryReader br = new BinaryReader(stream))
			{
				chunk.Flag = br.ReadInt32();
				chunk.FileName = br.ReadString();
				chunk.FileSize = br.ReadInt64();
				chunk.ChunkSize = br.ReadInt64();
				chunk.ChunkCount = br.ReadInt32();
				chunk.ChunkIndex = br.ReadInt32();
				var dataLength = br.ReadInt32();
				// ReadBytes may return fewer bytes than requested at end of stream; a truncated
				// packet then fails on the next ReadString.
				chunk.ChunkData = br.ReadBytes(dataLength);
                
                chunk.Company = br.ReadString();
                chunk.Mobile = br.ReadString();
                chunk.Version = br.ReadString();
                chunk.Type = br.ReadString();
                chunk.Database = br.ReadString();
                chunk.SourceType = br.ReadInt32();
			}
			return chunk;
		}
	}
}
