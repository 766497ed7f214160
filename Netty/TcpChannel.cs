/*
 * Binds one socket to a pair of SocketAsyncEventArgs and runs a continuous receive loop and a
 * one-at-a-time send pipeline through an IPacketProtocol. Assign rebinds the channel to a new
 * socket and posts the first receive. Each completed receive goes to the protocol, whose Complete
 * callback raises ReceiveComplete per message, and then the next receive is posted. SendAsync
 * starts a send or queues the message behind the one in flight; partial writes are resent until
 * the protocol reports the frame done, then the queue is drained. Failures and closes raise the
 * delegate properties and Dispose resets the channel for reuse.
 */
namespace Netty
{
    using System;
    using System.Net.Sockets;
    using System.Collections.Generic;
    using Netty.Buffers;
    using Netty.Delegate;
    using Netty.Protocol;

    /// <summary>
    /// 进行通讯交互的通道对象，可用于数据包收发的分片及组合
    /// </summary>
    public class TcpChannel : IDisposable
    {

        private Socket socket;

        /// <summary>
        /// Non-null while a send is in flight; SendAsync and OnSendComplete change it under the
        /// sendQueue lock.
        /// </summary>
        private object sendMessage;

        /// <summary>
        /// Frames fully sent since the last Dispose, reported through ProcessNotify.
        /// </summary>
        private int curProcessCount;

        /// <summary>
        /// Zero-byte successful receives retried since the last Dispose.
        /// </summary>
        private int revRetryCount;

        /// <summary>
        /// Messages waiting behind the in-flight send, in FIFO order; also the lock object guarding
        /// sendMessage.
        /// </summary>
        private Queue<object> sendQueue = new Queue<object>();

        /// <summary>
        /// 数据发送事件对象
        /// </summary>
        private SocketAsyncEventArgs sendEventArgs;

        /// <summary>
        /// 数据接收事件对象
        /// </summary>
        private SocketAsyncEventArgs receiveEventArgs;

        /// <summary>
        /// 数据收发协议
        /// </summary>
        private IPacketProtocol packetProtocol;

        /// <summary>
        /// 初始化通道
        /// </summary>
        /// <param name="buffer">数据收发区</param>
        public TcpChannel(BufferSlice buffer, IPacketProtocol packetProtocol)
        {
            this.packetProtocol = packetProtocol;
            // The method group resolves to the one-argument OnReceiveComplete overload, the one
            // matching MessageReceiveHandler.
            this.packetProtocol.Complete = this.OnReceiveComplete;

            // 绑定接收数据回调事件
            receiveEventArgs = new SocketAsyncEventArgs();
            // The channel reads into the caller's slice only until Assign swaps in its own copy.
            receiveEventArgs.SetBuffer(buffer.Buffer, buffer.Offset, buffer.Count);
            receiveEventArgs.Completed += OnReceiveComplete;
            // 绑定发送数据完成回调事件
            sendEventArgs = new SocketAsyncEventArgs();
            // No buffer yet: the protocol's SendAsync sets one for each frame.
            sendEventArgs.Completed += OnSendComplete;
        }

        /// <summary>
        /// 通道持有的数据
        /// </summary>
        public object ChannelData { get; set; }

        /// <summary>
        /// 当完成接收到数据时
        /// </summary>
        public ChannelHandler ReceiveComplete { get; set; }

        /// <summary>
        /// 当完成一次发送请求的发送动作时
        /// </summary>
        public ChannelHandler SendComplete { get; set; }

        /// <summary>
        /// 通道处理数据完毕时
        /// </summary>
        public ProcessesCompleteHandler ProcessesComplete { get; set; }

        /// <summary>
        /// 通道处理数据失败时
        /// </summary>
        public ProcessesFailHandler ProcessesFail { get; set; }

        /// <summary>
        /// 进度显示通知  
        /// </summary>
        public ProcessNotifyHandler ProcessNotify { get; set; }

        /// <summary>
        /// 当发送请求失败时
        /// </summary>
        public ChannelHandler SendFailure { get; set; }

        /// <summary>
        /// 通道在接收数据失败时出现异常
        /// </summary>
        public ChannelFailureHandler ReceiveFailure { get; set; }

        /// <summary>
        /// 通道发生异常时
        /// </summary>
        public ChannelFailureHandler ChannelFailure { get; set; }

        /// <summary>
        /// 通道与连接断开时
        /// </summary>
        public ChannelDisconnectHandler ChannelDisconnect { get; set; }

        /// <summary>
        /// 将一个Socket实例赋值到通道中
        /// </summary>
        /// <param name="socket"></param>
        public void Assign(Socket socket)
        {

            // Drops any partial frame and send position left from a previous socket.
            packetProtocol.Clean();

            // 释放原有的发送事件句柄
            if (sendEventArgs != null)
            {
                sendEventArgs.Dispose();
            }
            // 记录当前接收缓冲区
            byte[] recvBuffer = new byte[receiveEventArgs.Buffer.Length];
            // Copies the whole underlying array, not only the slice, into a new array of the same
            // length; the new receive args use it from offset 0.
            Buffer.BlockCopy(receiveEventArgs.Buffer, 0, recvBuffer, 0, recvBuffer.Length);
            // 释放原有的接收事件句柄
            if (receiveEventArgs != null)
            {
                receiveEventArgs.Dispose();
            }

            // 新建发送事件句柄
            sendEventArgs = new SocketAsyncEventArgs();
            sendEventArgs.Completed += OnSendComplete;
            // 新建接收事件句柄
            receiveEventArgs = new SocketAsyncEventArgs();
            receiveEventArgs.SetBuffer(recvBuffer, 0, recvBuffer.Length);
            receiveEventArgs.Completed += OnReceiveComplete;

            // 附加当前Socket为发送句柄
            sendEventArgs.AcceptSocket = socket;
            // 附加当前Socket为接收句柄
            receiveEventArgs.AcceptSocket = socket;

            // 保留当前的Socket实例
            this.socket = socket;

            // 开始执行异步接收操作
            this.ReceiveAsync();
        }

        /// <summary>
        /// 请求异步发送信息
        /// </summary>
        /// <param name="message"></param>
        public void SendAsync(object message)
        {
            // A disconnected channel queues nothing and raises ProcessesFail, then
            // ProcessesComplete with a null packet.
            if (!SocketConnected())
            {
                HandleProcessesFail(this, message);
                HandleProcessesComplete(this, null);
                return;
            }
            lock (sendQueue)
            {
                // Only one send runs at a time; later messages wait here and OnSendComplete
                // dequeues them in FIFO order.
                if (sendMessage != null)
                {
                    sendQueue.Enqueue(message);
                    return;
                }

                // 保留当前发送对象
                sendMessage = message;
            }

            // Called outside the lock, so Prepare and the socket call do not block other threads
            // that are queueing.
            this.SendCurrent();
        }

        /// <summary>
        /// 开始向Socket请求数据
        /// </summary>
        public void ReceiveAsync()
        {
            try
            {
                // 开始异步接收
                bool willRaiseEvent = socket.ReceiveAsync(receiveEventArgs);

                // 如果操作同步完成，将自行处理一次接收过程
                if (!willRaiseEvent)
                {
                    // A synchronous completion does not raise Completed, so it is processed here;
                    // that processing posts the next receive, so a run of synchronous completions
                    // nests calls on this thread.
                    this.OnReceiveComplete(null, receiveEventArgs);
                }
            }
            catch (Exception ex)
            {
                // 停止对当前Socket的所有操作
                this.HandleReceiveFailure(this, ex);
                // HandleChannelFailure also disposes the channel, and HandleDisconnect disposes it
                // again before raising ChannelDisconnect.
                this.HandleChannelFailure(this, ex);
                this.HandleProcessesFail(this, null);
                this.HandleDisconnect(SocketError.ConnectionReset);
            }
        }

        /// <summary>
        /// Socket是否处于连接状态
        /// </summary>
        /// <returns></returns>
        public bool SocketConnected()
        {
            if (socket == null)
            {
                return false;
            }
            bool blocking = socket.Blocking;
            try
            {
                byte[] tmp = new byte[1];
                socket.Blocking = false;
                // A zero-byte non-blocking send probes the connection without sending data:
                // success or WouldBlock count as connected, any other SocketException as not.
                socket.Send(tmp, 0, SocketFlags.None);
                return true;
            }
            catch (SocketException ex)
            {
                if (ex.NativeErrorCode.Equals((int)SocketError.WouldBlock))
                {
                    return true;
                }
                return false;
            }
            finally
            {
                // Restores the caller's blocking mode; exceptions that are not SocketException are
                // not caught and reach the caller.
                socket.Blocking = blocking;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only Shutdown is called here, and the socket field is not cleared.
            if (socket != null)
            {
                try
                {
                    // 控制是否环境是否支持远程断开
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("关闭socket失败！\r\n" + ex.Message + Environment.NewLine + ex.TargetSite + Environment.NewLine + ex.StackTrace + Environment.NewLine);
                }
            }
            if (this.ChannelData != null)
            {
                try
                {
                    // ChannelData is disposed only when it implements IDisposable; an exception
                    // from it is logged and ChannelData is still cleared.
                    IDisposable disposer = ChannelData as IDisposable;
                    if (disposer != null)
                    {
                        disposer.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("释放通道数据失败！\r\n" + ex.Message + Environment.NewLine + ex.TargetSite + Environment.NewLine + ex.StackTrace + Environment.NewLine);
                }
                ChannelData = null;
            }
            curProcessCount = 0;
            revRetryCount = 0;
            // Clearing sendMessage and the queue lets the first SendAsync after reuse start
            // sending at once.
            sendMessage = null;
            if (sendQueue != null && sendQueue.Count > 0)
            {
                sendQueue.Clear();
            }
            if (packetProtocol != null)
            {
                packetProtocol.Clean();
            }
        }

        #region Private Methods-----------

        private void SendCurrent()
        {
            // Prepare frames sendMessage, and the protocol's SendAsync points sendEventArgs at the
            // whole frame.
            this.packetProtocol.Prepare(sendMessage);
            this.packetProtocol.SendAsync(sendEventArgs);

            try
            {
                // 开始异步发送
                bool willRaiseEvent = socket.SendAsync(sendEventArgs);
                // 同步完成则自行处理
                if (!willRaiseEvent)
                {
                    // Handles a synchronous completion inline, because Completed is not raised for
                    // it.
                    this.OnSendComplete(this, sendEventArgs);
                }
            }
            catch (Exception ex)
            {
                // 停止对当前Socket的所有操作
                this.HandleSendFailure(this, sendMessage);
                this.HandleChannelFailure(this, ex);
                this.HandleProcessesFail(this, sendMessage);
                this.HandleDisconnect(SocketError.ConnectionReset);
            }
        }

        /// <summary>
        /// 完成数据接收时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReceiveComplete(object sender, SocketAsyncEventArgs e)
        {
            // A zero-byte successful receive is retried while revRetryCount is at most 3: counts 0
            // through 3 retry, so the fifth such read is treated as a close. Only Dispose resets
            // the counter, so these four retries cover the connection's whole life.
            if (e.BytesTransferred == 0 && e.SocketError == SocketError.Success && revRetryCount <= 3)
            {
                revRetryCount++;
                Console.WriteLine("数据接收失败，重试接收{0}次", revRetryCount);

                this.ReceiveAsync();
                return;
            }
            // 客户端尝试关闭连接
            if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
            {
                // A clean close raises only ChannelDisconnect; a socket error also raises
                // ProcessesFail with a null packet.
                HandleDisconnect(e.SocketError);
                if (SocketError.Success != e.SocketError)
                {
                    HandleProcessesFail(this, null);
                }

                Console.WriteLine("数据接收完成，Code:" + (int)e.SocketError);
                return;
            }

            // 解析收到的数据
            try
            {
                // May raise ReceiveComplete several times, or throw FormatException for a bad
                // length prefix.
                packetProtocol.ProcessReceiveBuffer(e);
            }
            catch (Exception ex)
            {
                Console.WriteLine("数据接收异常：{0}", ex.Message);

                // 停止对当前Socket的所有操作
                this.HandleReceiveFailure(this, ex);
                this.HandleChannelFailure(this, ex);
                this.HandleProcessesFail(this, null);
                this.HandleDisconnect(SocketError.ConnectionReset);

                // Dispose has already run by now, so receiving goes on only if the probe still
                // reports the socket connected.
                if (socket == null || !SocketConnected())
                {
                    return;
                }
            }

            // 继续接收下一个数据包
            this.ReceiveAsync();
        }

        /// <summary>
        /// 数据发送完成时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSendComplete(object sender, SocketAsyncEventArgs e)
        {
            // Error or zero-byte write: ProcessesComplete fires if the protocol has no bytes left,
            // and an error also raises ProcessesFail.
            if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
            {
                if (packetProtocol.GetSendLeft() <= 0)
                {
                    HandleProcessesComplete(this, sendMessage);
                }

                if (SocketError.Success != e.SocketError)
                {
                    HandleProcessesFail(this, sendMessage);
                }
                return;
            }
            // 如果我们没有发送完全部的数据 
            bool messageSendCompleted = packetProtocol.OnSendCompleted(e.BytesTransferred);
            // Example: a 70000-byte frame whose first write takes 65536 bytes leaves sendLeft
            // 4464, so the rest is reposted from offset 65536.
            if (!messageSendCompleted)
            {
                // Points the args at sendBuffer from sendOffset for sendLeft bytes.
                packetProtocol.SendAsync(e);
                // If the socket is gone, this path marks the event as failed and calls back into the
                // handler itself to reach the error branch.
                if (socket == null || !SocketConnected()) { sendEventArgs.SocketError = SocketError.NotConnected; this.OnSendComplete(this, sendEventArgs); return; }

                // e and sendEventArgs are the same object here, because every send path passes
                // sendEventArgs.
                bool willRaiseEvent = socket.SendAsync(sendEventArgs);

                if (!willRaiseEvent)
                {
                    this.OnSendComplete(this, sendEventArgs);
                }
                return;
            }

            // 发送任务完成计数
            curProcessCount++;

            // 通知收发进度
            HandleProcessNotify(-1, curProcessCount);

            // Captured before the queue step overwrites sendMessage, so the completion callbacks
            // name the message just sent.
            object message = sendMessage;

            // 尝试从队列中获取下一个要发送的对象
            bool sendNext;
            lock (sendQueue)
            {
                if (sendQueue.Count > 0)
                {
                    sendMessage = sendQueue.Dequeue();
                }
                else
                {
                    sendMessage = null;
                }
                // Decided under the lock: once sendMessage is null, a SendAsync on another thread
                // may take it and start that send itself.
                sendNext = sendMessage != null;
            }

            // 实施发送下一个数据包
            if (sendNext)
            {
                // Queued messages go out back to back, and SendComplete and ProcessesComplete fire
                // only once the queue is empty, naming the last message. Example: A, B and C
                // queued raise ProcessNotify with 1, 2 and 3 but SendComplete only for C.
                this.SendCurrent();
                return;
            }

            // 通知完成发送过程
            HandleSendComplete(this, message);

            // 通知处理完毕
            HandleProcessesComplete(this, message);
        }

        private void OnReceiveComplete(object message)
        {
            // Reached through the protocol's Complete for each decoded payload.
            HandleReceiveComplete(this, message);
        }

        #endregion

        #region Dispatching Events------

        /// <summary>
        /// 处理断开连接
        /// </summary>
        /// <param name="socketError"></param>
        protected virtual void HandleDisconnect(SocketError socketError)
        {
            try
            {
                // Dispose runs before ChannelDisconnect, so the handler receives an already reset
                // channel, which the server's OnDisconnect pushes back into its pool.
                this.Dispose();
            }
            catch (Exception ex)
            {
                this.HandleChannelFailure(this, ex);
            }
            if (ChannelDisconnect != null)
            {
                ChannelDisconnect(this);
            }
        }

        /// <summary>
        /// 处理接收完成
        /// </summary>
        protected virtual void HandleReceiveComplete(TcpChannel channel, object message)
        {
            if (ReceiveComplete != null)
            {
                ReceiveComplete(channel, message);
            }
        }

        /// <summary>
        /// 处理过程完成
        /// </summary>
        protected virtual void HandleProcessesComplete(TcpChannel channel, object packet)
        {
            if (this.ProcessesComplete != null)
            {
                this.ProcessesComplete(channel, packet);
            }
        }

        /// <summary>
        /// 处理过程失败
        /// </summary>
        protected virtual void HandleProcessesFail(TcpChannel channel, object packet)
        {
            if (this.ProcessesFail != null)
            {
                this.ProcessesFail(channel, packet);
            }
        }

        /// <summary>
        /// 处理进度通知
        /// </summary>
        /// <param name="chunkCount"></param>
        /// <param name="chunkIndex"></param>
        protected virtual void HandleProcessNotify(int chunkCount, int chunkIndex)
        {
            if (ProcessNotify != null)
            {
                ProcessNotify(chunkCount, chunkIndex);
            }
        }


        /// <summary>
        /// 分派在数据接收时发生异常的事件
        /// </summary>
        protected virtual void HandleReceiveFailure(TcpChannel channel, Exception exception)
        {
            if (ReceiveFailure != null)
            {
                ReceiveFailure(channel, exception);
            }
        }

        /// <summary>
        /// 分派在发送数据完成时的事件
        /// </summary>
        protected virtual void HandleSendComplete(TcpChannel channel, object message)
        {
            if (SendComplete != null)
            {
                SendComplete(channel, message);
            }
        }

        protected virtual void HandleSendFailure(TcpChannel channel, object message)
        {
            if (SendFailure != null)
            {
                SendFailure(channel, message);
            }
        }

        /// <summary>
        /// 分派通道在通讯产生一个Socket异常时发生的事件
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="exception"></param>
        protected virtual void HandleChannelFailure(TcpChannel channel, Exception exception)
        {
            if (ChannelFailure != null)
            {
                ChannelFailure(channel, exception);
            }
            try
            {
                // Every channel failure also resets the channel; exceptions from Dispose are
                // swallowed.
                this.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion       
    }
}
