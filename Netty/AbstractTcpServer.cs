namespace Netty
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Collections.Generic;
    using Netty.Buffers;
    using Netty.Configuration;

    using Netty.Protocol;

    /// <summary>
    /// TCP服务端，负责客户端的请求及管理交互通道
    /// </summary>
    public abstract class AbstractTcpServer
    {
        /// <summary>
        /// 服务端监听器
        /// </summary>
        private TcpListener listener;

        /// <summary>
        /// 服务端配置
        /// </summary>
        private TcpServerConfiguration configuration;

        /// <summary>
        /// 客户端交互通道堆栈
        /// </summary>
        private Stack<TcpChannel> channels = new Stack<TcpChannel>();

        /// <summary>
        /// 创建服务端的新实例，并使用指定的配置文件
        /// </summary>
        /// <param name="configuration">配置文件</param>
        public AbstractTcpServer(TcpServerConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// 关闭监听器
        /// </summary>
        public virtual void Stop()
        {
            // Throws if Start was never called, because listener is null. The field is cleared
            // before the listener stops, so the aborted accept does not start another one.
            TcpListener current = listener;
            listener = null;
            current.Stop();
        }

        /// <summary>
        /// 监听
        /// </summary>
        /// <param name="localEP"></param>
        public virtual void Start(IPEndPoint localEP)
        {
            if (listener != null)
            {
                throw new InvalidOperationException("already listening.");
            }

            //初始化缓冲池
            BufferSlicePool pool = new BufferSlicePool(configuration.BufferSize, configuration.MaxConnections);
            //创建交互通道池
            for (int i = 0; i < configuration.MaxConnections; i++)
            {
                // Channels and buffers are created up front; accepting a socket never allocates a
                // new channel.
                TcpChannel channel = new TcpChannel(pool.Pop(),new DefaultPacketProtocol());
                channels.Push(channel);
            }

            listener = new TcpListener(localEP);
            listener.Start(configuration.BackLog);
            // Only one accept is pending at a time; OnAcceptSocket queues the next one.
            listener.BeginAcceptSocket(this.OnAcceptSocket, null);
        }

        /// <summary>
        /// 监听指定的主机和端口
        /// </summary>
        /// <param name="address">-点分十进制IP地址,如192.168.1.2,127.0.0.1表示本机-</param>
        /// <param name="port">端口号</param>
        public void Start(IPAddress address, int port)
        {
            Start(new IPEndPoint(address, port));
        }

        /// <summary>
        /// 监听指定的主机和端口
        /// </summary>
        /// <param name="address">-any代表任意可用主机-</param>
        /// <param name="port">端口</param>
        public void Start(string address, int port)
        {
            // The literal "any" binds every local interface; any other text must parse as an IP
            // address.
            if (address.Equals("any"))
            {
                Start(IPAddress.Any, port);
                return;
            }
            Start(new IPEndPoint(IPAddress.Parse(address), port));
        }

        /// <summary>
        /// 监听指定的主机名和端口
        /// </summary>
        /// <param name="host">域名或ip+端口(如127.0.0.1局域网内有效,www.cnblogs.com:80有效)</param>
        public void Start(string host)
        {
            // Any letter in the text counts as a host name, so hex letters in an IPv6 literal also
            // trigger DNS lookup.
            bool hasDns = HasDns(host);
            IPAddress address = null;
            // Port 80 is used when no ":port" suffix is given.
            int port = 80;
            if (host.IndexOf(":") != -1)
            {
                string[] items = host.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Takes the first resolved address, which may be IPv6 when DNS returns one first.
                address = hasDns ? Dns.GetHostEntry(items[0]).AddressList[0] : IPAddress.Parse(items[0]);
                port = Convert.ToInt32(items[1]);
            }
            else
            {
                address = hasDns ? Dns.GetHostEntry(host).AddressList[0] : IPAddress.Parse(host);
            }
            this.Start(address, port);
        }

        #region Virtual Methods-----------

        protected virtual void OnMonitor(string message) { }

        /// <summary>
        /// 向客户端发送数据完成时
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="packet"></param>
        protected virtual void OnSendComplete(TcpChannel channel, object packet) { }

        /// <summary>
        /// 向客户端发送数据失败时
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="packet"></param>
        protected virtual void OnSendFailure(TcpChannel channel, object packet) { }

        /// <summary>
        /// 完整解析客户端发过来的数据包时
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="packet"></param>
        protected virtual void OnReceived(TcpChannel channel, object packet) { }

        /// <summary>
        /// 数据包解析失败
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="exception"></param>
        protected virtual void OnReceiveFailure(TcpChannel channel, Exception exception) { }

        /// <summary>
        /// 收到客户端的连接时
        /// </summary>
        /// <param name="channel"></param>
        protected virtual void OnConnected(TcpChannel channel)
        {
            Console.WriteLine("连接成功，开始处理数据！\r\n");
        }

        /// <summary>
        /// 客户端关闭时
        /// </summary>
        /// <param name="channel"></param>
        protected virtual void OnDisconnect(TcpChannel channel)
        {
            if (channel != null)
            {
                //清理
                channel.Dispose();

                //回收通道
                lock (channels)
                {
                    // The slot goes back on the stack only after Dispose has run, so a new accept
                    // never pops it while it is still being cleaned.
                    channels.Push(channel);
                }
            }
        }

        /// <summary>
        /// 通道发生异常时
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="exception"></param>
        protected virtual void OnChannelFailure(TcpChannel channel, Exception exception)
        {
            if (exception != null)
            {
                Console.WriteLine(exception.Message + Environment.NewLine + exception.TargetSite + Environment.NewLine + exception.StackTrace);
            }
        }

        #endregion

        #region Private Methods-------------

        /// <summary>
        /// 异步获取socket时
        /// </summary>
        /// <param name="ar"></param>
        private void OnAcceptSocket(IAsyncResult ar)
        {
            try
            {
                //获取客户端socket
                Socket socket = listener.EndAcceptSocket(ar);

                Console.ForegroundColor = ConsoleColor.Blue;
                Console.WriteLine("{0} 请求处理数据.", socket.RemoteEndPoint.ToString());
                Console.ForegroundColor = ConsoleColor.DarkGray;

                TcpChannel channel = null;
                // The accept callback and the disconnect handler both use the stack, so every
                // access takes the lock.
                lock (channels)
                {
                    if (channels.Count > 0)
                    {
                        channel = channels.Pop();
                    }
                }
                if (channel == null)
                {
                    try
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("连接池已满,拒绝连接.");
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        // Shutdown without Close closes the connection gracefully, so the remote
                        // side does not see a reset.
                        socket.Shutdown(SocketShutdown.Both);
                        //用socket.close()方法关闭输入输出流,对方抛出远程主机关闭连接的异常.故用此方法替代.
                    }
                    catch (Exception error)
                    {
                        OnChannelFailure(null, error);
                    }
                    return;
                }

                // 为新连接的客户端生成用户对象
                channel.ChannelData = null;

                // Handlers are set again on every accept because recycled channels keep the
                // previous connection's delegates.
                channel.ReceiveComplete = this.OnReceived;
                channel.ReceiveFailure = this.OnReceiveFailure;
                channel.ChannelDisconnect = this.OnDisconnect;
                channel.SendComplete = this.OnSendComplete;
                channel.SendFailure = this.OnSendFailure;
                channel.ChannelFailure = this.OnChannelFailure;

                // Assign resets protocol state and starts receiving, so the handlers above must be
                // in place first.
                channel.Assign(socket);

                this.OnConnected(channel);
            }
            catch (Exception ex)
            {
                this.OnChannelFailure(null, ex);
            }
            finally
            {
                // Re-armed in finally so one bad client never stops accepting, until Stop has
                // nulled the listener.
                TcpListener current = listener;
                if (current != null)
                {
                    current.BeginAcceptSocket(OnAcceptSocket, null);
                }
            }
        }

        /// <summary>
        /// 是否带有域名
        /// </summary>
        /// <param name="host">地址</param>
        /// <returns></returns>
        private bool HasDns(string host)
        {
            foreach (char chr in host)
            {
                if (Char.IsLetter(chr))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

    }
}
