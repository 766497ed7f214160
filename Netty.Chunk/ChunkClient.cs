/*
 * Client that uploads one file as a sequence of fixed-size chunks and can resume a partial upload.
 * Send starts a background thread running OnSendChunk, which connects, sends a header record and
 * then blocks on sendEvent. OnReceived reads the server's reply as a resume index and signals
 * sendEvent, after which the data chunks from that index onward are sent. OnProcessesComplete
 * watches for the last chunk and sets lastChunkSent. OnDisconnect reads that flag to decide
 * whether to raise SendComplete. The queues, the event and the flag are shared between the sending
 * thread and the callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Netty.Delegate;

namespace Netty.Chunk
{
	/// <summary>断点续传客户端</summary>
	public class ChunkClient : AbstractTcpClient
    {
		#region ====属性====

        /// <summary>异步回调委托</summary>
        public EventHandler SendComplete { get; set; }

        /// <summary>
        /// Raised when a completion packet cannot be parsed or carries the last data chunk; while
        /// set, the base handling is skipped.
        /// </summary>
        public EventHandler NotifyComplete { get; set; }

        /// <summary>
        /// While set, it replaces the base failure handling.
        /// </summary>
        public EventHandler NotifyFail { get; set; }

        /// <summary>
        /// Receives the chunk count and the current index; a negative count is replaced by
        /// ProcessCount.
        /// </summary>
        public ProcessNotifyHandler ProcessNotify { get; set; }

        #endregion

        #region ====字段====

        /// <summary>固定的分块尺寸</summary>
		private static readonly long CHUNK_SIZE = 4096;

        /// <summary>续点传输队列</summary>
		private Queue<int> lastChunkIndex = new Queue<int>();

        /// <summary>队列</summary>
        private Queue<UserToken> queue = new Queue<UserToken>();

        /// <summary>文件传送计数器</summary>
        private AutoResetEvent sendEvent = new AutoResetEvent(false);

        /// <summary>最后一块已发出, 断开时方为发送完成</summary>
        private bool lastChunkSent;
        
        #endregion

        #region 公共方法
        /// <summary>发送</summary>
        public void Send(UserToken token)
        {
            // Each call starts its own background thread, so the callers do not block for the
            // connection or the five-minute wait.
            Thread thread = new Thread(OnSendChunk);
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start(token);
        }
        #endregion        

        #region OnReceived
        protected override void OnReceived(TcpChannel channel, object packet)
        {
			try
			{
				byte[] data = packet as byte[];
                // The server answers a header with a 4-byte resume index. A null or short packet
                // throws here and is reported as a channel failure.
                int index = BitConverter.ToInt32(data, 0);

                lock (lastChunkIndex)
                {
                    lastChunkIndex.Enqueue(index);
                }
			}
			catch (Exception ex)
			{
				base.OnChannelFailure(channel, ex);
			}
			finally
			{
                // The event is set even after a failure so the sender never waits the full five
                // minutes; with nothing queued, GetLastChunkIndex then restarts at 0.
                sendEvent.Set(); 
			}
        }
        #endregion

        #region OnDisconnect
        protected override void OnDisconnect(TcpChannel channel)
        {
            string fileName = null;
            // Tokens are queued in OnSendChunk, so each disconnect takes the oldest pending
            // token's file name.
            lock (queue)
            {
                if (queue.Count > 0)
                {
                    fileName = queue.Dequeue().FileName;
                }
            }

            // 未发完最后一块的断开(连接失败、超时、中断)不算发送完成, 文件留待续传
            if (SendComplete != null && lastChunkSent)
            {
                // The file name string is passed as the sender argument, and it is null when the
                // queue was empty.
                SendComplete(fileName, EventArgs.Empty);
            }
        }
        #endregion

		protected override void OnProcessesComplete(TcpChannel channel, object packet)
		{
			// 通知
			byte[] data = packet as byte[];
            int flag = -1;
            Chunk chunk = null;
			// At least 4 bytes are required before parsing is tried; anything shorter keeps flag
			// at -1.
			if (data != null && data.Length >= 4)
			{
				using (MemoryStream ms = new MemoryStream(data))
				{
					using (BinaryReader br = new BinaryReader(ms))
					{
						try
						{
							chunk = Chunk.ParseChunk(ms);
							if (chunk != null)
							{
								flag = chunk.Flag;
							}
						}
						catch (Exception)
						{
							flag = -1;
						}
					}
				}
			}

			// The OR keeps the flag set once the last chunk is seen. Short-circuiting means chunk
			// is only touched when flag is 1, which requires a successful parse. For example, with
			// ChunkCount 3 the chunk with index 2 sets it.
			lastChunkSent |= flag == 1 && chunk.ChunkIndex + 1 == chunk.ChunkCount;
			if (NotifyComplete != null)
			{
				// An unparseable packet (flag -1) is also treated as completion.
				if (flag == -1 || flag == 1 && chunk.ChunkIndex + 1 == chunk.ChunkCount)
				{
					NotifyComplete(this, EventArgs.Empty);
					return;
				}
			}
			base.OnProcessesComplete(channel, packet);
		}
        
        protected override void OnProcessesFail(TcpChannel channel, object packet)
		{
			if (NotifyFail != null)
			{
				NotifyFail(this, EventArgs.Empty);
				return;
			}

            base.OnProcessesFail(channel, packet);
		}

        protected override void OnProcessNotify(int chunkCount, int chunkIndex)
        {
            if (ProcessNotify != null)
            {
                if (chunkCount < 0)
                {
                    // OnProcessNotify can be called with a negative count, which stands for the
                    // total set in OnSendChunk.
                    chunkCount = ProcessCount;
                }
                this.ProcessNotify(chunkCount, chunkIndex);
                return;
            }
            base.OnProcessNotify(chunkCount, chunkIndex);
        }

		#region 发送文件流
		/// <summary>发生文件流</summary>
		private void OnSendChunk(object state)
		{
            UserToken userToken = state as UserToken;
			lock (queue)
			{
				queue.Enqueue(userToken);
			}			
			// The token is already queued, so the failure path still calls OnDisconnect to dequeue
			// it. lastChunkSent is false at that point, so SendComplete is not raised.
			if (!base.Connect(userToken.IPAddress, userToken.Port))
			{
				this.OnProcessesFail(null, null);
				this.OnDisconnect(null);
				return;
			}

			// 块数
			FileInfo fi = new FileInfo(userToken.FileName);
            // The count is the ceiling of length/4096; for example, 10000 bytes gives 3 chunks and
            // an empty file gives 0.
            var chunkCount = ChunkExtension.GetChunkCount(fi.Length, ChunkClient.CHUNK_SIZE);
			this.ProcessCount = chunkCount;

			// 先发送文件头
			this.SendAck(fi.Name, fi.Length, chunkCount);

			// 等待五分钟
			if (!sendEvent.WaitOne((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
			{
				// A timeout means no resume index was received, so the upload is abandoned without
				// sending data.
				this.OnProcessesFail(null, null);
				this.OnSendFailure(null, null);
				this.OnDisconnect(null);
				return;
			}

			 //读取断点续传的索引
			int lastChunkIndex = this.GetLastChunkIndex();

			// 发送文件分块
			for (int i = lastChunkIndex; i < chunkCount; i++)
			{ 
				// Each chunk carries the full file metadata plus the token's fields; only the
				// index changes from one iteration to the next.
				Chunk chunk = new Chunk();
				chunk.Flag = 1;
				chunk.FileName = fi.Name;
				chunk.FileSize = fi.Length;
				chunk.ChunkSize = CHUNK_SIZE;
				chunk.ChunkCount = chunkCount;
				chunk.ChunkIndex = i;
                chunk.Company = userToken.Company;
                chunk.Mobile = userToken.Mobile;
                chunk.Version = userToken.Version;
                chunk.Type = userToken.Type;
                chunk.Database = userToken.Database;
                chunk.SourceType = userToken.SourceType;

				// ChunkData is still null here, so GetPackage reads this chunk's bytes from disk.
				var data = chunk.GetPackage(fi.FullName);
				try
				{					
                    // Chunks are queued back to back; the loop does not wait for a per-chunk
                    // reply.
                    this.SendAsync(data);
				}
				catch (Exception)
				{
					this.OnProcessesFail(null, null);
					this.OnSendFailure(null, data);
					this.OnDisconnect(null);
					return;
				}
			}
		}

        /// <summary>获取上一块传送索引,用于续传</summary>
        /// <returns></returns>
        private int GetLastChunkIndex()
        {
            // Falls back to 0, which resends the whole file, when the server's reply was not
            // queued.
            int lastIndex = 0;
            lock (lastChunkIndex)
            {
                if (lastChunkIndex.Count > 0)
                {
                    lastIndex = lastChunkIndex.Dequeue();
                }
            }
            return lastIndex;
        }

		/// <summary>发送文件头分块</summary>
		/// <param name="fileName">文件名</param>
		/// <param name="fileSize">文件尺寸</param>
		/// <param name="chunkCount">块计数</param>
		private void SendAck(string fileName, long fileSize, int chunkCount)
		{
			Chunk chunk = new Chunk();
			// Flag 0 with a null path gives a header record with empty data. It carries the name,
			// size and count that the server uses to size the target file.
			chunk.Flag = 0;
			chunk.FileName = fileName;
			chunk.FileSize = fileSize;
			chunk.ChunkSize = CHUNK_SIZE;
			chunk.ChunkCount = chunkCount;
			chunk.ChunkIndex = 0;

			var data = chunk.GetPackage(null);
			try
			{
				base.SendAsync(data);
			}
			catch (Exception ex)
			{
				// A send failure here is only reported; the caller still waits on sendEvent
				// afterwards.
				this.OnChannelFailure(null, ex);
			}
		}
        #endregion.
    }
}
