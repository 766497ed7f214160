/*
 * Server side of the resumable chunk upload, writing files under an "upload" folder in the
 * application base directory. A header record (Flag 0) looks up the saved resume index in a .cfg
 * file next to the target and sends it back as 4 bytes. It then raises TransferStart, sizes the
 * target file and opens it as the channel's ChannelData stream. Each data record (Flag 1) stores
 * its index in the .cfg file and is written at its offset. The last chunk removes the .cfg file,
 * disposes the channel and raises TransferSuccess with the full path.
 */
using System;
using Netty.Configuration;
using System.IO;

namespace Netty.Chunk
{
	/// <summary>断点传输服务端</summary>
    public class ChunkServer : AbstractTcpServer
	{
		#region ====属性====

        /// <summary>
        /// Raised with the header chunk after the resume index is sent and before the target file
        /// is prepared.
        /// </summary>
        public EventHandler<ChunkEventArgs> TransferStart { get; set; }

		/// <summary>块传输成功触发事件</summary>
        public EventHandler<ChunkEventArgs> TransferSuccess { get; set; }

		#endregion

		#region ====字段====

		/// <summary>刷脏块尺寸</summary>
		private static readonly long FLUSH_SIZE = 16777216;

		/// <summary>工作目录</summary>
		private readonly string workspace;

		/// <summary>默认构造函数</summary>
        public ChunkServer()
            : base(new TcpServerConfiguration())
		{
			// Relative to the application base directory; GetTempPath creates it on first use.
			workspace = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upload");	
		}

		#endregion

        /// <summary>完成读取</summary>
        /// <param name="channel"></param>
        /// <param name="packet"></param>
		protected override void OnReceived(TcpChannel channel, object packet)
		{
			var data = packet as byte[];
			if (data == null)
			{
				return;
			}

			using (MemoryStream ms = new MemoryStream(data))
			{
				Chunk chunk = Chunk.ParseChunk(ms);
                // Records without a name are dropped silently, with no reply to the client.
                if (chunk == null || string.IsNullOrEmpty(chunk.FileName))
                {
                    return;
                }
                //获取临时路径
                string tempPath = GetTempPath(chunk.FileName);
                // GetTempPath returns null for a name that resolves outside the workspace; such
                // records are ignored.
                if (tempPath == null)
                {
                    return;
                }
                //获取临时路径指定文件其配置文件
                string tempFileCfg = Path.Combine(Path.GetDirectoryName(tempPath), Path.GetFileNameWithoutExtension(tempPath) + ".cfg");

                //若接收标识为0,则表明为文件头块,此时开始初始化文件
                if (chunk.Flag == 0)
                {
                    //压入当前文件块索引至指定客户端对应耦应用域
                    int chunkIndex = this.GetChunkIndex(tempFileCfg);
						// BitConverter uses machine byte order, which matches the client's
						// BitConverter.ToInt32 read when both ends share that order.
						var bytes = BitConverter.GetBytes(chunkIndex);						
						channel.SendAsync(bytes);

					if (TransferStart != null)
					{
						this.TransferStart(this, new ChunkEventArgs(chunk));
					}

                    //计算当前在传输的文件大小
                    this.InitializeFile(tempPath, chunk.FileSize);
					//关闭之前的文件数据流
					var o = channel.ChannelData as IDisposable;
					// A second header on the same channel closes the earlier file stream before
					// the new one replaces it.
					if (o != null)
					{
						o.Dispose();
					}
					// ChannelData holds this stream for every following data chunk of the channel;
					// it is released when the channel is disposed.
					channel.ChannelData = new FileStream(tempPath, FileMode.Open, FileAccess.Write, FileShare.Write);
                }   
				//文件数据区域
				else if (chunk.Flag == 1)
				{
                    //初始化配置文件
                    this.InitCfgFile(tempFileCfg, chunk.ChunkIndex);

                    //流方式写入到应用域的文件中          
                    this.WriteFile(tempFileCfg, chunk, channel);
				}
                
				//完成读取的条件是:数据块读取完毕并且为最后一块
				if (chunk.Flag == 1 && chunk.ChunkIndex + 1 == chunk.ChunkCount)
				{
					// This also runs after WriteFile has already disposed the channel and deleted
					// the .cfg file for the last chunk.
					this.OnChunkComplete(chunk, tempFileCfg, tempPath, channel);
				}
			}
		}

        /// <summary>获取文件临时接收路径</summary>
        /// <param name="fileName">文件名</param>
        /// <returns></returns>
        private string GetTempPath(string fileName)
        {
            if (!Directory.Exists(workspace))
            {
                Directory.CreateDirectory(workspace);
            }

            string basePath = Path.GetFullPath(workspace);
            // Resolving both paths first lets ".." segments in the client's name be compared
            // against the workspace root.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            string prefix = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator stops a sibling folder such as "upload2" from matching
            // "upload".
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

		private int GetChunkIndex(string cfgFile)
		{
			// 初始化断点续传标识
			int chunkIndex = 0;
			if (File.Exists(cfgFile))
			{
				string index = File.ReadAllText(cfgFile);
				// An unreadable number leaves chunkIndex at 0, so the client restarts from the
				// first chunk.
				int.TryParse(index, out chunkIndex);
			}
			return chunkIndex;
		}

        private void InitializeFile(string fileName, long fileSize)
		{
			// 文件不存在,则初始化新文件
			if (!File.Exists(fileName))
			{
				// 刷标记
				long flag = fileSize - FLUSH_SIZE;
				using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				{
					using (BinaryWriter bw = new BinaryWriter(fs))
					{
						// Writes zeros one byte at a time. flag steps down by FLUSH_SIZE so the
						// writer is flushed every 16 MiB; files of 16 MiB or less are only flushed
						// on dispose.
						while (fileSize > 0)
						{
							bw.Write((byte)0);
							fileSize--;

							if (flag > 0 && fileSize == flag)
							{
								bw.Flush();
								flag = fileSize - FLUSH_SIZE;
							}
						}
					}
				}
			}
			else
			{
				// 已有文件(续传或重传)调整为本次的文件尺寸
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Write))
				{
					// An existing file is truncated or extended to the announced size without
					// changing bytes already written.
					fs.SetLength(fileSize);
				}
			}
		}

		private void InitCfgFile(string cfgFile, int chunkIndex)
		{
			// The index is stored before the chunk is written. An interruption between the two
			// steps makes the resume resend this same chunk.
			File.WriteAllText(cfgFile, chunkIndex.ToString());
		}

		private void WriteFile(string cfgFile, Chunk chunk, TcpChannel channel)
		{
			// 文件写入
			ChunkExtension.FileWrite(channel.ChannelData as FileStream, chunk.ChunkIndex, chunk.ChunkSize, chunk.ChunkData.Length, chunk.ChunkData);
		
			// 最后一块,确定写入完成，则删除配置文件
			if (chunk.ChunkIndex == chunk.ChunkCount - 1)
			{
				try
				{
					if (File.Exists(cfgFile))
					{
						File.Delete(cfgFile);
					}
                    // Disposing the channel also releases the FileStream held in ChannelData.
                    channel.Dispose();
				}
				catch (Exception ex)
				{
					this.OnChannelFailure(channel, ex);
				}
			}
		}

        /// <summary>
        /// Virtual, so subclasses can change the cleanup or notification when a file finishes.
        /// </summary>
        protected virtual void OnChunkComplete(Chunk chunk, string cfgFile, string fileName, TcpChannel channel)
        {
            //释放channel及其对应的ChannelData
            try
            {
                // Disposal errors and .cfg deletion errors are swallowed so TransferSuccess still
                // fires.
                channel.Dispose();

                if (File.Exists(cfgFile))
                {
                    //移除配置文件
                    File.Delete(cfgFile);
                }

            }
            catch (Exception)
            {
            }

            if (this.TransferSuccess != null)
            {
                //替换文件名称
                chunk.FileName = fileName;
                // Handlers receive the full server-side path in FileName instead of the client's
                // name.
                this.TransferSuccess(this, new ChunkEventArgs(chunk));
            }
        }
	}
}
