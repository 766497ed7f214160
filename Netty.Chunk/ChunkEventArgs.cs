/*
 * Carries a Chunk to ChunkServer's TransferStart and TransferSuccess handlers.
 */
using System;

namespace Netty.Chunk
{
	public class ChunkEventArgs: EventArgs
	{		
		/// <summary>分块</summary>
		public Chunk Chunk { get; set; }
		/// <summary>构造函数</summary>
		public ChunkEventArgs(Chunk chunk)
		{
			this.Chunk = chunk;
		}
	}
}
