/*
 * Wraps one reusable TcpChannel as a connecting client. The constructor builds the channel with
 * its own 64 KiB receive buffer and the length-prefixed packet protocol, then routes every channel
 * callback it assigns to a virtual On* method. Connect makes a fresh socket, starts an
 * asynchronous connect and blocks on connectEvent until OnConnect binds the socket to the channel
 * and signals, or five minutes pass. SendAsync hands messages to the channel, which reports
 * progress, completion and failures back through those same methods, all of which do nothing
 * unless a subclass overrides them.
 */
namespace Netty
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Netty.Buffers;

    using Netty.Protocol;

    /// <summary>
    /// 表示TCP客户端的抽象类,所有继承此类的客户端都将使用TCP协议
    /// </summary>
    public abstract class AbstractTcpClient
    {
        /// <summary>
        /// 与服务端通信的Socket对象
        /// </summary>
        private Socket socket;
        
        /// <summary>
        /// Created once in the constructor and kept across connects; Assign rebinds it to each new
        /// socket.
        /// </summary>
        private TcpChannel channel;

        /// <summary>
        /// 连接后的事件通知
        /// </summary>
        private AutoResetEvent connectEvent = new AutoResetEvent(false);

        /// <summary>
        /// 初始化客户端实例
        /// </summary>
        public AbstractTcpClient()
        {
            // The 65536-byte array fixes the receive buffer size, and DefaultPacketProtocol
            // rejects any declared message length above it.
            channel = new TcpChannel(new BufferSlice(new byte[65536], 0, 65536),new DefaultPacketProtocol());

            channel.ReceiveComplete = OnReceived;
            channel.ReceiveFailure = OnReceiveFailure;
            channel.SendComplete = OnSendComplete;
            channel.ProcessesComplete = OnProcessesComplete;
            channel.ProcessesFail = OnProcessesFail;
            channel.ProcessNotify = OnProcessNotify;
            channel.SendFailure = OnSendFailure;
            // ChannelFailure is not assigned, so the channel's own failures arrive only through
            // ReceiveFailure, SendFailure and ProcessesFail; OnChannelFailure here is raised by
            // Connect and OnConnect.
            channel.ChannelDisconnect = OnDisconnect;
        }

        /// <summary>
        /// 处理总数，可用于计算处理进度
        /// </summary>
        public int ProcessCount { get; set; }

        /// <summary>
        /// 连接
        /// </summary>
        public virtual bool Connect(IPEndPoint remoteEP)
        {
            // An already connected channel returns at once, so a second Connect does not replace a
            // live socket.
            if (channel.SocketConnected())
            {
                return true;
            }
            try
            {
                EnsureSocket();
                socket.BeginConnect(remoteEP, this.OnConnect, null);

                // FromMinutes(5) is 300000 ms. WaitOne is false only on timeout, and OnConnect
                // signals even when EndConnect throws, so the connected check must still follow.
                bool timeOut = !connectEvent.WaitOne((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (timeOut || !channel.SocketConnected())
                {
                    // A timeout or refused connection closes the socket and reports a failure with
                    // null arguments, because no channel is bound yet.
                    socket.Close();
                    this.OnChannelFailure(null, null);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                this.OnChannelFailure(null, ex);
                return false;
            }
        }

        public bool Connect(IPAddress address, int port)
        {
            return Connect(new IPEndPoint(address, port));
        }

        public bool Connect(string address, int port)
        {
            // IPAddress.Parse runs outside Connect's try block, so a malformed address throws
            // FormatException to the caller instead of returning false.
            return Connect(IPAddress.Parse(address), port);
        }

        public virtual void SendAsync(object message)
        {
            // Raises SendFailure itself, then ProcessesFail and ProcessesComplete with a null
            // packet, the same pair TcpChannel.SendAsync raises for a disconnected channel.
            if (!channel.SocketConnected())
            {
                this.OnSendFailure(channel, message);
                this.OnProcessesFail(channel, message);
                this.OnProcessesComplete(channel, null);
                return;
            }
            channel.SendAsync(message);
        }

        #region Virtual Methods---------------

        protected virtual void OnSendComplete(TcpChannel channel, object packet) { }

        protected virtual void OnProcessesComplete(TcpChannel channel, object packet) { }

        protected virtual void OnProcessesFail(TcpChannel channel, object packet) { }

        /// <summary>
        /// TcpChannel calls this with chunkCount -1 and chunkIndex set to the number of frames
        /// fully sent since the channel was last disposed.
        /// </summary>
        protected virtual void OnProcessNotify(int chunkCount, int chunkIndex) { }

        protected virtual void OnSendFailure(TcpChannel channel, object packet) { }

        protected virtual void OnReceived(TcpChannel channel, object packet) { }

        protected virtual void OnReceiveFailure(TcpChannel channel, Exception exception) { }

        protected virtual void OnConnected(TcpChannel channel) { }

        protected virtual void OnDisconnect(TcpChannel channel) { }

        /// <summary>
        /// 数据交互和处理过程中发生异常，此异常通知作用于客户端整个生命周期
        /// </summary>
        protected virtual void OnChannelFailure(TcpChannel channel, Exception exception) { }

        #endregion

        #region Private Methods--------------

        /// <summary>
        /// 构造和配置socket(64k发送缓冲区,阻塞模式,无延迟)
        /// </summary>
        private void EnsureSocket()
        {
            // InterNetwork limits the client to IPv4 endpoints; NoDelay turns off Nagle coalescing
            // so small packets go out at once.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.SendBufferSize = 65536;
            socket.NoDelay = true;
            socket.Blocking = true;
        }

        /// <summary>
        /// 异步请求与服务器建立连接，当异步请求被完成时调用,初始化本次连接的通道
        /// </summary>
        /// <param name="ar"></param>
        private void OnConnect(IAsyncResult ar)
        {
            try
            {
                // A failed connect makes EndConnect throw, skipping Assign and OnConnected; Assign
                // also posts the first asynchronous receive.
                socket.EndConnect(ar);
                channel.Assign(socket);
                this.OnConnected(channel);
            }
            catch (Exception ex)
            {
                this.OnChannelFailure(null, ex);
            }
            finally
            {
                // Runs in every case, so Connect stops waiting as soon as the attempt finishes,
                // successful or not.
                connectEvent.Set();
            }
        }

        #endregion

    }
}
