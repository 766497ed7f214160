/*
 * Holds listener and pool settings with defaults of 300 backlog, 300 connections, 64 KiB per
 * connection and 60000 for SocketTimeOut; AbstractTcpServer sizes its buffer and channel pools
 * from BufferSize and MaxConnections.
 */
namespace Netty.Configuration
{
    public class TcpServerConfiguration
    {
        public TcpServerConfiguration()
        {
            this.BackLog = 300;
            this.BufferSize = 65536;
            this.MaxConnections = 300;
            this.SocketTimeOut = 60000;
        }

        /// <summary>
	    /// 每个连接对应的数据缓冲区.
        /// </summary>
        public int BufferSize { get; set; }

        /// <summary>
        /// 最大连接数量
        /// </summary>
        public int MaxConnections { get; set; }

        public int BackLog { get; set; }

        public int SocketTimeOut { get; set; }
    }
}
